/*
 * Console demo of NotificationHelp. It registers a callback, then shows four toasts from JSON:
 * type 0 a chat message, 1 a ringing call, 2 a verification code and 3 a system notice with a
 * 30-second timeout. Next it finds the shown toasts in the app's history by tag, presses the
 * call's reply button with a chosen text and dismisses the system notice. Last it deletes the chat
 * toast, prints the tags still in history and opens the notification center.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using toastNotification;
using Windows.Foundation.Collections;
using Windows.UI.Notifications;

namespace Examples
{
    /// <summary>
    /// A host showing the phone's notifications as toasts; the stand-in platform lets it act as the user.
    /// </summary>
    static class ToastExample
    {
        /// <summary>
        /// Held in a static field so the delegate stays reachable; the callback's bytes are decoded
        /// as UTF-8.
        /// </summary>
        static readonly NotificationHelp.EventCallback OnToast = data =>
            Console.WriteLine("host: callback " + Encoding.UTF8.GetString(data));

        static void Show(int type, string json)
        {
            // The JSON is passed as a UTF-16 string in unmanaged memory and freed as soon as
            // ShowToast returns.
            IntPtr ptr = Marshal.StringToHGlobalUni(json);
            Console.WriteLine("host: ShowToast(" + type + ") -> " + NotificationHelp.ShowToast(type, ptr));
            Marshal.FreeHGlobal(ptr);
        }

        /// <summary>
        /// First throws when no toast in the app's history has this tag.
        /// </summary>
        static ToastNotification Toast(string tag) =>
            ToastNotificationManager.History.GetHistory("com.zenridor.devicespace").First(t => t.Tag == tag);

        public static void Run()
        {
            Console.WriteLine("host: " + NotificationHelp.RegisterCallback(OnToast));
            Console.WriteLine("host: IsNotificationEnabled " + NotificationHelp.IsNotificationEnabled());
            Show(0, "{\"key\":\"msg-1\",\"pkgName\":\"com.chat\",\"contractedChild\":{\"contractedContent\":\"See you at 8\",\"contractedTitle\":\"Ann\"},\"headerView\":{\"labelExt\":\"Chat\"}}");
            // sms_reply_list is a JSON array encoded inside a string, hence the doubled escaping.
            Show(1, "{\"id\":\"call-1\",\"titleName\":\"Ann\",\"location\":\"Paris\",\"callState\":1,\"callTip\":\"Incoming call\",\"sms_reply_list\":\"[\\\"Call you later\\\",\\\"On my way\\\"]\",\"hangUptxt\":\"Hang up\",\"smsReply\":\"Reply\"}");
            Show(2, "{\"verification_code\":\"4711\",\"verificationCodeNew\":\"Code 4711\",\"sms_content\":\"Your code is 4711\",\"copyVerificationCode\":\"Copy\"}");
            Show(3, "{\"Key\":\"sys-1\",\"Title\":\"Battery low\",\"Subheading\":\"Phone\",\"Content\":\"15% left\",\"timeout\":\"30\",\"ActionsItems\":[{\"Label\":\"Ignore\",\"ActionCode\":\"ignore\"}]}");

            Console.WriteLine("user: replies \"On my way\" to the call");
            // Presses the button at index 1 with msgReply set to the reply text. This removes the
            // toast from history and raises its Activated event.
            Toast("call-1").PressButton(1, new ValueSet { { "msgReply", "On my way" } });
            Console.WriteLine("user: dismisses the system notification");
            // Removes the toast from history and raises Dismissed with UserCanceled.
            Toast("sys-1").Dismiss();
            Console.WriteLine("host: DeleteToast(msg-1)");
            NotificationHelp.DeleteToast("msg-1");
            // Run after the press, the dismissal and the delete, so it shows only the tags that
            // are still shown.
            Console.WriteLine("host: toasts left: " + string.Join(", ", ToastNotificationManager.History.GetHistory("com.zenridor.devicespace").Select(t => t.Tag)));
            Console.WriteLine("host: OpenNotificationCenter -> " + NotificationCenterHelper.OpenNotificationCenter());
        }
    }
}
