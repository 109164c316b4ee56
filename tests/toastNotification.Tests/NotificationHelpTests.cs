/*
 * Shows toasts of the four notification types through NotificationHelp, then checks both the toast
 * history under the app id and the JSON events passed to the registered callback. Each type has
 * its own JSON builder. A toast's tag is its key (for the code type, the code itself) and its
 * group is the type number. Callbacks is static and cleared by the constructor, so each test sees
 * only its own events. The history is cleared only by DeleteToast, so each test uses keys of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;
using Windows.Foundation.Collections;
using Windows.UI.Notifications;
using Xunit;

namespace toastNotification.Tests
{
    public class NotificationHelpTests
    {
        const string AppId = "com.zenridor.devicespace";
        static readonly List<JObject> Callbacks = new List<JObject>();
        /// <summary>
        /// Callback payloads arrive as UTF-8 JSON bytes and are parsed here, so tests can read
        /// fields by name.
        /// </summary>
        static readonly NotificationHelp.EventCallback OnCallback = data => Callbacks.Add(JObject.Parse(Encoding.UTF8.GetString(data)));

        public NotificationHelpTests()
        {
            NotificationHelp.RegisterCallback(OnCallback);
            // Clearing after registration removes events left by earlier tests before this test
            // starts.
            Callbacks.Clear();
        }

        static string App(string key, string content = "hello") =>
            "{\"key\":\"" + key + "\",\"pkgName\":\"com.chat\",\"contractedChild\":{\"contractedContent\":\"" + content +
            "\",\"contractedTitle\":\"Ann\"},\"headerView\":{\"labelExt\":\"Chat\"}}";

        /// <summary>
        /// sms_reply_list is itself a JSON array encoded inside a string, and its entries are the
        /// reply texts a button press can send back.
        /// </summary>
        static string Call(string id) =>
            "{\"id\":\"" + id + "\",\"titleName\":\"Ann\",\"location\":\"Paris\",\"callState\":1,\"callTip\":\"Incoming call\"," +
            "\"sms_reply_list\":\"[\\\"Call you later\\\",\\\"On my way\\\"]\",\"hangUptxt\":\"Hang up\",\"smsReply\":\"Reply\"}";

        static string Code(string code) =>
            "{\"verification_code\":\"" + code + "\",\"verificationCodeNew\":\"Code " + code + "\",\"sms_content\":\"Your code\",\"copyVerificationCode\":\"Copy\"}";

        /// <summary>
        /// The system type carries a timeout and two action buttons; EachTypeIsShownUnderItsKey
        /// checks that its toast gets an expiration time.
        /// </summary>
        static string System(string key) =>
            "{\"Key\":\"" + key + "\",\"Tag\":\"sys\",\"Title\":\"Battery\",\"Subheading\":\"Phone\",\"Content\":\"Low\",\"timeout\":\"60\"," +
            "\"ActionsItems\":[{\"Label\":\"Ignore\",\"ActionCode\":\"ignore\"},{\"Label\":\"Settings\",\"ActionCode\":\"settings\"}]}";

        static string Show(int type, string json, bool silent = false)
        {
            // The toast functions take a pointer to a UTF-16 string, as native code would pass
            // one; the buffer is freed in finally once the call returns.
            IntPtr ptr = Marshal.StringToHGlobalUni(json);
            try
            {
                return silent ? NotificationHelp.ShowSilentToast(type, ptr) : NotificationHelp.ShowToast(type, ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        static ToastNotification[] Shown(string tag) =>
            ToastNotificationManager.History.GetHistory(AppId).Where(t => t.Tag == tag).ToArray();

        [Fact]
        public void EachTypeIsShownUnderItsKey()
        {
            var cases = new[] { (0, App("all-0"), "all-0"), (1, Call("all-1"), "all-1"), (2, Code("4711"), "4711"), (3, System("all-3"), "all-3") };
            foreach (var (type, json, key) in cases)
            {
                // A silent toast returns the same success text and is stored with SuppressPopup
                // set. Its XML carries the key and the type, with & escaped as &amp;.
                Assert.Equal("ShowToast success", Show(type, json, silent: true));
                var toast = Assert.Single(Shown(key));
                Assert.Equal(type.ToString(), toast.Group);
                Assert.True(toast.SuppressPopup);
                Assert.Contains("key=" + key + "&amp;notificationType=" + type, toast.Content.GetXml());
            }
            // The code type is keyed by the code, and its text shows the verificationCodeNew
            // value.
            Assert.Contains("Code 4711", Shown("4711")[0].Content.GetXml());
            Assert.NotNull(Shown("all-3")[0].ExpirationTime);
        }

        [Fact]
        public void ARepeatedKeyReplacesTheEarlierToast()
        {
            Show(0, App("rep", "first text"));
            // Both toasts use the same key, so the second replaces the first instead of adding
            // another.
            Show(0, App("rep", "second text"));

            string xml = Assert.Single(Shown("rep")).Content.GetXml();
            Assert.Contains("second text", xml);
            Assert.DoesNotContain("first text", xml);
        }

        [Fact]
        public void AButtonPressWithTheChosenReplyReachesTheCallback()
        {
            Show(1, Call("call-7"));

            // Pressing the second button with a chosen reply gives a msgReply event carrying the
            // reply text, and removes the toast from the history.
            Shown("call-7")[0].PressButton(1, new ValueSet { { "msgReply", "On my way" } });

            var callback = Assert.Single(Callbacks);
            Assert.Equal("msgReply", (string)callback["ActionType"]);
            Assert.Equal("call-7", (string)callback["key"]);
            Assert.Equal(1, (int)callback["NotificationType"]);
            Assert.Equal("On my way", (string)callback["msg"]);
            // silent is false because this toast was shown through ShowToast.
            Assert.False((bool)callback["silent"]);
            Assert.Empty(Shown("call-7"));
        }

        [Fact]
        public void AClickInTheActionCentreReachesTheCallback()
        {
            Show(0, App("later"), silent: true);

            // A silent toast clicked later in the action centre still reports click, with silent
            // true.
            Shown("later")[0].ClickInActionCenter();

            var callback = Assert.Single(Callbacks);
            Assert.Equal("click", (string)callback["ActionType"]);
            Assert.Equal("later", (string)callback["key"]);
            Assert.Equal(0, (int)callback["NotificationType"]);
            Assert.True((bool)callback["silent"]);
        }

        [Fact]
        public void ADismissalByTheUserIsReportedAsClose()
        {
            Show(3, System("sys-close"));

            // A dismissal by the user is reported as close, with the key and type of the toast.
            Shown("sys-close")[0].Dismiss();

            var callback = Assert.Single(Callbacks);
            Assert.Equal("close", (string)callback["ActionType"]);
            Assert.Equal("sys-close", (string)callback["key"]);
            Assert.Equal(3, (int)callback["NotificationType"]);
        }

        [Fact]
        public void DeleteToastRemovesOneKeyOrAll()
        {
            Show(0, App("del-1"));
            Show(0, App("del-2"));

            NotificationHelp.DeleteToast("del-1");
            Assert.Empty(Shown("del-1"));
            Assert.Single(Shown("del-2"));

            // An empty key removes every toast of the app, and deleting raises no callback events.
            NotificationHelp.DeleteToast("");
            Assert.Empty(ToastNotificationManager.History.GetHistory(AppId));
            Assert.Empty(Callbacks);
        }

        [Fact]
        public void BadJsonAnswersWithTheErrorString()
        {
            // Malformed JSON, or a call toast that lacks its fields, returns a string starting
            // with ShowToast error: instead of throwing.
            Assert.StartsWith("ShowToast error:", Show(0, "{not json"));
            Assert.StartsWith("ShowToast error:", Show(1, "{\"id\":\"x\",\"sms_reply_list\":\"[]\"}"));
        }
    }
}
