#nullable disable
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace TimeTracking.Helpers
{
    /// <summary>
    /// powehla do przekazywanie eventow miedzy componentami
    /// </summary>
    public class AppStateEventHelper
    {
        /// <summary>
        /// Injected logger is used only to record network status transitions.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<AppStateEventHelper> _logger;

        public AppStateEventHelper(Microsoft.Extensions.Logging.ILogger<AppStateEventHelper> logger)
        {
            _logger = logger;
            // Self-subscriptions keep IsUserLogin in step with the login events, so IsUserLogin is
            // set before any handler added later runs.
            OnUserLogIn += AppStateEventHelper_OnUserLogIn;
            OnUserLogOut += AppStateEventHelper_OnUserLogOut;
        }

        private void AppStateEventHelper_OnUserLogOut() { IsUserLogin = false; }

        private void AppStateEventHelper_OnUserLogIn() { IsUserLogin = true; }

        #region NetworkAvailability

        public bool IsNetworkAvailable { get; private set; } = true;

        #endregion

        #region WorkBreaks

        /// <summary>
        /// Cache przerw pracownika do lokalnego sprawdzania podczas operacji na karcie.
        /// </summary>
        public List<Model.DB.UserWorkBreak> CachedWorkBreaks { get; private set; } = new();

        /// <summary>
        /// Cache wszystkich przerw wszystkich pracowników (userId -> breaks).
        /// </summary>
        public Dictionary<int, List<Model.DB.UserWorkBreak>> AllUsersBreaksCache { get; private set; } = new();

        public event Action? OnWorkBreaksSynced;

        /// <summary>
        /// Aktualizuje cache przerw wszystkich pracowników.
        /// </summary>
        public void UpdateAllUsersBreaksCache(Dictionary<int, List<Model.DB.UserWorkBreak>> breaksCache)
        {
            // A null argument becomes an empty dictionary, so TryGetValue lookups never hit a null
            // cache.
            AllUsersBreaksCache = breaksCache ?? new Dictionary<int, List<Model.DB.UserWorkBreak>>();
            OnWorkBreaksSynced?.Invoke();
        }

        /// <summary>
        /// Ładuje przerwy dla danego pracownika do CachedWorkBreaks (używane przez IsUserInBreakNow).
        /// </summary>
        public void LoadUserBreaksFromCache(int userId)
        {
            // The list from the dictionary is shared, not copied; a user without an entry gets an
            // empty list, so no stale breaks stay from the previous user.
            if (AllUsersBreaksCache.TryGetValue(userId, out var breaks))
                CachedWorkBreaks = breaks;
            else
                CachedWorkBreaks = new List<Model.DB.UserWorkBreak>();
        }

        /// <summary>
        /// Sprawdza czy aktualny czas mieści się w przerwie pracownika.
        /// </summary>
        /// <param name="userId">Opcjonalne ID użytkownika. Jeśli null, używa aktualnie zalogowanego</param>
        /// <returns>Tuple: (isInBreak, breakEndTime)</returns>
        public (bool IsInBreak, TimeOnly? BreakEndTime) IsUserInBreakNow(int? userId = null)
        {
            // Użyj przekazanego userId lub zalogowanego użytkownika
            int effectiveUserId = userId ?? User?.UserId ?? 0;

            // No explicit id and no logged-in user (or UserId 0) means nobody to check, so no
            // break.
            if (effectiveUserId == 0)
            {
                return (false, null);
            }

            // Jeśli podano userId, sprawdź czy mamy cache dla tego użytkownika
            List<Model.DB.UserWorkBreak>? breaksToCheck = null;
            // An explicit userId with no entry in the all-users cache has no breaks; only a call
            // without userId uses CachedWorkBreaks.
            if (userId.HasValue)
            {
                AllUsersBreaksCache.TryGetValue(userId.Value, out breaksToCheck);
            }
            else
            {
                // Użyj standardowego cache dla zalogowanego użytkownika
                breaksToCheck = CachedWorkBreaks;
            }

            if (breaksToCheck == null || !breaksToCheck.Any())
            {
                return (false, null);
            }

            var now = DateTime.Now;
            var currentTime = TimeOnly.FromDateTime(now);

            // Konwertujemy DayOfWeek z .NET (0=Sunday) na format używany w tabeli (1=Monday...7=Sunday)
            var dayOfWeek = (int)now.DayOfWeek;
            // Example: Sunday is 0 in .NET and becomes 7; Monday stays 1.
            var currentDayOfWeek = dayOfWeek == 0 ? 7 : dayOfWeek;

            foreach (var workBreak in breaksToCheck)
            {
                // Sprawdź czy przerwa ma aktywny dzień (10 = każdy dzień, 0/brak = dni robocze pon-pt)
                var breakDay = workBreak.Day ?? 0;
                // Day 10 matches every day, null or 0 matches Monday to Friday (1..5), any other
                // value must equal today's number.
                if (breakDay != 10)
                {
                    if (breakDay == 0)
                    {
                        if (currentDayOfWeek < 1 || currentDayOfWeek > 5)
                        {
                            continue;
                        }
                    }
                    else if (breakDay != currentDayOfWeek)
                    {
                        continue;
                    }
                }

                // Sprawdź zakres dat
                if (workBreak.Start.HasValue && workBreak.Start.Value > now)
                {
                    continue;
                }

                // Start and End bound the dates the break is valid for; an unset bound is open.
                if (workBreak.End.HasValue && workBreak.End.Value < now)
                {
                    continue;
                }

                // Parsuj czas przerwy i oblicz koniec
                if (TimeOnly.TryParse(workBreak.BreakStartTime, out var breakStartTime))
                {
                    // TimeAmount jest w sekundach, konwertujemy na minuty
                    if (workBreak.TimeAmount != null && workBreak.TimeAmount > 0)
                    {
                        // TimeAmount is in seconds; 900 gives 15 minutes, so a 10:00 start ends at
                        // 10:15. TimeOnly wraps past midnight, so a break crossing midnight ends
                        // before it starts and never matches.
                        var breakEndTime = breakStartTime.AddMinutes(workBreak.TimeAmount.Value / 60.0);

                        // Sprawdź czy aktualny czas mieści się w przerwie
                        // currentTime >= breakStartTime && currentTime < breakEndTime
                        if (currentTime >= breakStartTime && currentTime < breakEndTime)
                        {
                            // Returns the first matching break; the end is exclusive, so at
                            // exactly the end time the user is no longer in a break.
                            return (true, breakEndTime);
                        }
                    }
                }
            }

            return (false, null);
        }

        #endregion

        #region Notifications

        public bool IsAnyNotification { get; private set; }
        public event Action? OnNotificationCountChanged;

        /// <summary>
        /// set notification state - send event
        /// </summary>
        /// <param name="isAnyNotificationExist"></param>
        public void SetIsAnyNotificationState(bool isAnyNotificationExist)
        {
            IsAnyNotification = isAnyNotificationExist;
            NotifyIsAnyNotificationStateChanged();
        }

        /// <summary>
        /// powiadom wszystkich o zmianie stanu powiadomien, np. pojawil sie nowy unread powiadomienie
        /// </summary>
        private void NotifyIsAnyNotificationStateChanged()
        {
            OnNotificationCountChanged?.Invoke();
        }

        /// <summary>
        /// Event fired when network availability changes
        /// </summary>
        public event Action? OnNetworkAvailabilityChanged;

        /// <summary>
        /// Set network availability state - called by HttpErrorLoggingHandler
        /// </summary>
        /// <param name="isNetworkAvailable">true if network is available, false otherwise</param>
        public void SetNetworkAvailabilityState(bool isNetworkAvailable)
        {
            // Repeated calls with the same state are ignored, so the log and event fire only on
            // real transitions.
            if (IsNetworkAvailable == isNetworkAvailable) return;

            var oldStatus = IsNetworkAvailable ? "ON" : "OFF";
            var newStatus = isNetworkAvailable ? "ON" : "OFF";

            this.IsNetworkAvailable = isNetworkAvailable;
            _logger.LogInformation("Network status changed: {PreviousStatus} -> {NewStatus}", oldStatus, newStatus);
            OnNetworkAvailabilityChanged?.Invoke();            
        }

        #endregion

        #region UserLogin

        #region UserLogin

        public bool IsUserLogin { get; private set; }
        public string UserLogin { get; set; }
        public Model.UserProfile User { get; set; }

        #endregion

        #region UserLogout

        public event Action? OnUserLogOut;

        /// <summary>
        /// powiadom wszystkich o zmianie stanu zalogowania uzytkownika np. wylogowanie
        /// </summary>
        public void NotifyIsUserLoggedOut()
        {
            // Login data is cleared before the event, so handlers already see no user.
            this.UserLogin = null;
            this.User = null;
            OnUserLogOut?.Invoke();
        }

        #endregion

        #region UserLogin

        public event Action? OnUserLogIn;

        public void NotifyIsUserLogIn(string login)
        {
            this.UserLogin = login;
            OnUserLogIn?.Invoke();
        }
        /// <summary>
        /// Unlike the string overload, this sets IsUserLogin before raising the event; user must
        /// not be null, because FullName is read.
        /// </summary>
        public void NotifyIsUserLogIn(Model.UserProfile user)
        {
            this.User = user;
            UserLogin = user.FullName;
            IsUserLogin = true;
            OnUserLogIn?.Invoke();
        }

        #endregion

        #endregion

        #region LoaderShow/Hide

        public event Action OnLoaderShow;
        public void ShowLoader()
        {
            OnLoaderShow?.Invoke();
        }

        public event Action OnLoaderHide;
        public void HideLoader()
        {
            OnLoaderHide?.Invoke();
        }

        #endregion

        #region WorkTimeCounting

        public event Action? OnIsWorkTimeCountingChanged;
        public bool IsWorkTimeCounting { get; private set; }

        /// <summary>
        /// Without ForceToNotify, listeners hear only actual changes; with it, they are told even
        /// when the state is unchanged.
        /// </summary>
        public void SetIsWorkTimeCountingState(bool isWorkTimeCounting, bool ForceToNotify = false)
        {
            if (IsWorkTimeCounting != isWorkTimeCounting)
            {
                IsWorkTimeCounting = isWorkTimeCounting;
                NotifyIsWorkTimeCountingStateChanged();
            }
            else if (ForceToNotify)
            {
                NotifyIsWorkTimeCountingStateChanged();
            }
        }

        /// <summary>
        /// powiadom wszystkich o zmianie isWorkTimeCounting
        /// </summary>
        private void NotifyIsWorkTimeCountingStateChanged()
        {
            OnIsWorkTimeCountingChanged?.Invoke();
        }

        #endregion

        #region OnWorkTimeChanged

        public event Action OnWorkTimeChanged;

        public void NotifyOnWorkTimeChanged()
        {
            OnWorkTimeChanged?.Invoke();
        }

        #endregion

        #region WorkTimeCountingChangedOnBackend

        public event Action OnWorkTimeCountingChangedOnBackend;

        public void NotifyOnWorkTimeCountingChangedOnBackend()
        {
            OnWorkTimeCountingChangedOnBackend?.Invoke();
        }

        #endregion

        #region AllStopped

        public event Action OnAllStoppedAndSyncToAppUpdate;
        public void NotifyAllStoppedAndSync()
        {
            OnAllStoppedAndSyncToAppUpdate?.Invoke();
        }


        #endregion

        #region ServerTimeRefresh

        public Model.ServerDateTime ServerTime { get; set; }

        public void UpdateServerTime(Model.ServerDateTime _serverTime)
        {

        }

        #endregion

        #region TerminalId

        public string TerminalId { get; set; }
        internal void SetTerminalId(string terminalId)
        {
            // A null terminalId throws here, unlike SetTerminalPass, which keeps null.
            TerminalId = terminalId.Trim();
        }

        #endregion

        #region TerminalPass

        public string TerminalPass { get; private set; }
        internal void SetTerminalPass(string terminalPass)
        {
            TerminalPass = terminalPass?.Trim();
        }
       
        #endregion
    }
}
