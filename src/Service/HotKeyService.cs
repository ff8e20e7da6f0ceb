/*
 * Registers global Electron keyboard shortcuts: one toggles the main window between minimized and
 * restored, and, when card simulation is turned on in configuration, others feed test card UIDs to
 * the card reader. The simulation settings are read once in the constructor. The shortcut handlers
 * share _currentTestCardIndex, which marks the test card that a scan uses. All shortcuts are
 * unregistered when the app is about to quit.
 */
using ElectronNET.API;
using Microsoft.Extensions.Configuration;
using TimeTracking.Services;

namespace TimeTracking.Service
{
    public class HotKeyService
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<HotKeyService> _logger;
        private readonly ICardReader _cardReader;
        /// <summary>
        /// The test card list is assigned only in the constructor and never changed afterwards,
        /// which keeps every index check below valid.
        /// </summary>
        private List<string> _testCardUIDs;
        private int _currentTestCardIndex = 0;
        private bool _isCardSimulationEnabled;

        public HotKeyService(
            IConfiguration configuration,
            ILogger<HotKeyService> logger,
            ICardReader cardReader)
        {
            _configuration = configuration;
            _logger = logger;
            _cardReader = cardReader;

            // Загрузка конфигурации
            _isCardSimulationEnabled = _configuration.GetValue<bool>("CardSimulation:EnableCardSimulation", false);
            _testCardUIDs = _configuration.GetSection("CardSimulation:TestCardUIDs").Get<List<string>>() ?? new List<string>();

            _logger.LogInformation($"Card simulation enabled: {_isCardSimulationEnabled}");
            _logger.LogInformation($"Test cards loaded: {_testCardUIDs.Count}");
        }

        public void RegisterHotKeys()
        {
            // Outside Electron there is no GlobalShortcut API, so the method logs a warning and
            // returns without registering anything.
            if(!HybridSupport.IsElectronActive)
            {
                _logger.LogWarning("Electron is not active - hotkeys not registered");
                return;
            }

            try
            {
                // Основные горячие клавиши
                Electron.GlobalShortcut.Register("CommandOrControl+Alt+K", async () =>
                {
                    // Startup.Window is the application's main window; the shortcut restores it
                    // when minimized and minimizes it otherwise.
                    bool isMinimized = await Startup.Window.IsMinimizedAsync();

                    if (isMinimized)
                    {
                        Startup.Window.Restore();
                    }
                    else
                    {
                        Startup.Window.Minimize();
                    }
                });

                _logger.LogInformation("✅ Main hotkeys registered (Ctrl+Alt+K)");

                // Регистрация горячих клавиш для симуляции карт (только если включено)
                if (_isCardSimulationEnabled && _testCardUIDs.Any())
                {
                    RegisterCardSimulationHotkeys();
                }

                // Очистка при выходе
                Electron.App.WillQuit += (QuitEventArgs arg) =>
                {
                    return Task.Run(() =>
                    {
                        _logger.LogInformation("Unregistering all hotkeys...");
                        Electron.GlobalShortcut.UnregisterAll();
                    });
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error registering hotkeys");
            }
        }

        private void RegisterCardSimulationHotkeys()
        {
            try
            {
                // Горячая клавиша для симуляции чтения карты
                Electron.GlobalShortcut.Register("CommandOrControl+Shift+C", () =>
                {
                    SimulateCardScan();
                });

                // Горячая клавиша для переключения между тестовыми картами
                Electron.GlobalShortcut.Register("CommandOrControl+Shift+N", () =>
                {
                    SimulateNextCard();
                });

                // Горячие клавиши для быстрого выбора определенных карт
                int maxCards = Math.Min(_testCardUIDs.Count, 9);
                for (int i = 1; i <= maxCards; i++)
                {
                    // A C# for loop shares one variable across all iterations, so each lambda
                    // captures its own copy here; capturing i directly would give every shortcut
                    // the value maxCards+1.
                    int cardIndex = i - 1;
                    Electron.GlobalShortcut.Register($"CommandOrControl+Shift+{i}", () =>
                    {
                        SimulateSpecificCard(cardIndex);
                    });
                }

                // Логирование зарегистрированных горячих клавиш
                _logger.LogInformation("🧪 [CARD SIMULATION ENABLED] Hotkeys registered:");
                _logger.LogInformation("   Ctrl+Shift+C - Scan current card");
                _logger.LogInformation("   Ctrl+Shift+N - Next card");
                _logger.LogInformation($"   Ctrl+Shift+1-{maxCards} - Specific card");

                // Логирование тестовых карт
                for (int i = 0; i < _testCardUIDs.Count; i++)
                {
                    _logger.LogInformation($"   Card #{i + 1}: {_testCardUIDs[i]}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error registering card simulation hotkeys");
            }
        }

        #region Card Simulation Methods

        /// <summary>
        /// Симуляция сканирования текущей тестовой карты
        /// </summary>
        private void SimulateCardScan()
        {
            if (!_isCardSimulationEnabled)
            {
                _logger.LogWarning("⚠️ Card simulation is disabled in configuration");
                return;
            }

            if (_cardReader == null)
            {
                _logger.LogWarning("⚠️ CardReader is not available");
                return;
            }

            if (!_testCardUIDs.Any())
            {
                _logger.LogWarning("⚠️ No test cards configured");
                return;
            }

            string currentCardUID = _testCardUIDs[_currentTestCardIndex];
            _logger.LogInformation($"🧪 [SIMULATION] Scanning card #{_currentTestCardIndex + 1}: {currentCardUID}");

            _cardReader.SimulateCardRead(currentCardUID);
        }

        /// <summary>
        /// Переключение на следующую тестовую карту
        /// </summary>
        private void SimulateNextCard()
        {
            if (!_isCardSimulationEnabled)
            {
                _logger.LogWarning("⚠️ Card simulation is disabled in configuration");
                return;
            }

            if (!_testCardUIDs.Any())
            {
                _logger.LogWarning("⚠️ No test cards configured");
                return;
            }

            // The index wraps around: with 3 cards, index 2 becomes (2+1)%3 = 0, back to the first
            // card.
            _currentTestCardIndex = (_currentTestCardIndex + 1) % _testCardUIDs.Count;
            _logger.LogInformation($"🔄 Switched to card #{_currentTestCardIndex + 1}");

            // Автоматически сканируем новую карту
            SimulateCardScan();
        }

        /// <summary>
        /// Симуляция сканирования конкретной карты по индексу
        /// </summary>
        private void SimulateSpecificCard(int cardIndex)
        {
            if (!_isCardSimulationEnabled)
            {
                _logger.LogWarning("⚠️ Card simulation is disabled in configuration");
                return;
            }

            // The hotkey loop only passes indices 0 to 8 below the list count, but the check also
            // protects any other caller.
            if (cardIndex < 0 || cardIndex >= _testCardUIDs.Count)
            {
                _logger.LogWarning($"⚠️ Invalid card index: {cardIndex}");
                return;
            }

            // The chosen card also becomes the current one, so a later Ctrl+Shift+C or
            // Ctrl+Shift+N continues from it.
            _currentTestCardIndex = cardIndex;
            SimulateCardScan();
        }

        #endregion
    }
}
