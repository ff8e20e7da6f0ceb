/*
 * Returns, after a fixed 500 ms delay, the same static notification list shared by every instance
 * of the service.
 */
using TimeTracking.Model;

namespace TimeTracking.Services
{
    public class NotificationService
    {
        private static readonly List<Notification> staticList = new List<Notification>();

        public async Task<List<Notification>> GetNotificationsAsync()
        {
            await Task.Delay(500).ConfigureAwait(false);
            return staticList;
        }
    }
}
