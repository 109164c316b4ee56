// Stand-in for the Windows toast platform (Windows.UI.Notifications), which exists only on Windows.
// It keeps real state: a toast shown through a notifier stays in its app's history until it is
// hidden, removed, expired, cleared or acted on. PressButton, ClickInActionCenter and Dismiss act
// as the user would.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.Data.Xml.Dom;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.UI.Notifications
{
    public enum NotificationSetting
    {
        Enabled,
        DisabledForApplication,
        DisabledForUser,
        DisabledByGroupPolicy,
        DisabledByManifest,
    }

    public enum ToastDismissalReason
    {
        UserCanceled,
        ApplicationHidden,
        TimedOut,
    }

    public sealed class ToastActivatedEventArgs
    {
        internal ToastActivatedEventArgs(string arguments, ValueSet userInput)
        {
            Arguments = arguments;
            UserInput = userInput ?? new ValueSet();
        }

        public string Arguments { get; }

        public ValueSet UserInput { get; }
    }

    public sealed class ToastDismissedEventArgs
    {
        internal ToastDismissedEventArgs(ToastDismissalReason reason)
        {
            Reason = reason;
        }

        public ToastDismissalReason Reason { get; }
    }

    public sealed class ToastFailedEventArgs
    {
        public Exception ErrorCode { get; internal set; }
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }

        public string Tag { get; set; }

        public string Group { get; set; }

        public bool SuppressPopup { get; set; }

        public DateTimeOffset? ExpirationTime { get; set; }

        public event TypedEventHandler<ToastNotification, object> Activated;

        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;

        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        /// <summary>The app whose history holds this toast, once shown.</summary>
        internal string AppId { get; set; }

        /// <summary>The user presses the button at index, with these inputs chosen.</summary>
        public void PressButton(int index, ValueSet userInput = null)
        {
            var action = Content.Root.Descendants("action").ElementAt(index);
            Activate(action.Attribute("arguments")?.Value, userInput);
        }

        /// <summary>The user clicks the toast later in the action centre.</summary>
        public void ClickInActionCenter(ValueSet userInput = null)
        {
            ToastNotificationManager.History.Take(this);
            ToastNotificationManagerCompat.Activate(Content.Root?.Attribute("launch")?.Value, userInput);
        }

        /// <summary>The user dismisses the toast, which leaves the action centre too.</summary>
        public void Dismiss()
        {
            ToastNotificationManager.History.Take(this);
            Dismissed?.Invoke(this, new ToastDismissedEventArgs(ToastDismissalReason.UserCanceled));
        }

        internal void RaiseDismissed(ToastDismissalReason reason)
        {
            Dismissed?.Invoke(this, new ToastDismissedEventArgs(reason));
        }

        internal void RaiseFailed(Exception error)
        {
            Failed?.Invoke(this, new ToastFailedEventArgs { ErrorCode = error });
        }

        private void Activate(string arguments, ValueSet userInput)
        {
            ToastNotificationManager.History.Take(this);
            Activated?.Invoke(this, new ToastActivatedEventArgs(arguments, userInput));
        }
    }

    public sealed class ToastNotifier
    {
        private readonly string appId;

        internal ToastNotifier(string appId)
        {
            this.appId = appId;
        }

        public NotificationSetting Setting => NotificationSetting.Enabled;

        /// <summary>
        /// Puts the toast in the app's history, in place of one with the same tag and group. A
        /// toast whose XML has no binding fails to show.
        /// </summary>
        public void Show(ToastNotification notification)
        {
            if (notification.Content.Root?.Element("visual")?.Element("binding") == null)
            {
                notification.RaiseFailed(new ArgumentException("The toast has no visual binding."));
                return;
            }
            notification.AppId = appId;
            ToastNotificationManager.History.Add(appId, notification);
        }

        /// <summary>Takes the toast off the screen and out of the action centre.</summary>
        public void Hide(ToastNotification notification)
        {
            if (ToastNotificationManager.History.Take(notification))
                notification.RaiseDismissed(ToastDismissalReason.ApplicationHidden);
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotificationHistory History { get; } = new ToastNotificationHistory();

        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier(applicationId);
        }
    }

    public sealed class ToastNotificationHistory
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, List<ToastNotification>> toasts = new Dictionary<string, List<ToastNotification>>();

        /// <summary>The app's toasts still in the action centre, expired ones left out.</summary>
        public IReadOnlyList<ToastNotification> GetHistory(string applicationId)
        {
            lock (sync)
                return Of(applicationId).Where(t => t.ExpirationTime == null || t.ExpirationTime > DateTimeOffset.UtcNow).ToList();
        }

        public void Remove(string tag, string group, string applicationId)
        {
            lock (sync)
                Of(applicationId).RemoveAll(t => t.Tag == tag && t.Group == group);
        }

        public void Clear(string applicationId)
        {
            lock (sync)
                Of(applicationId).Clear();
        }

        internal void Add(string applicationId, ToastNotification notification)
        {
            lock (sync)
            {
                var list = Of(applicationId);
                list.RemoveAll(t => t.Tag == notification.Tag && t.Group == notification.Group);
                list.Add(notification);
            }
        }

        internal bool Take(ToastNotification notification)
        {
            lock (sync)
                return notification.AppId != null && Of(notification.AppId).Remove(notification);
        }

        private List<ToastNotification> Of(string applicationId)
        {
            if (!toasts.TryGetValue(applicationId ?? "", out var list))
                toasts[applicationId ?? ""] = list = new List<ToastNotification>();
            return list;
        }
    }
}
