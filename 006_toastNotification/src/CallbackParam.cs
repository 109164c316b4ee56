/*
 * Carries a callback's key, notification type, action type, message text and silent flag as
 * settable properties.
 */
namespace toastNotification
{
    public class CallbackParam
    {
        public string key { get; set; }
        public int NotificationType { get; set; }
        public string ActionType { get; set; }
        public string msg { get; set; }
        public bool silent { get; set; }
    }
}
