/*
 * Shows Windows toast notifications of four kinds from JSON passed in by pointer, keeps each shown
 * toast in a per-kind dictionary, and reports user and system events back through one registered
 * byte-array callback. ShowToast reads the JSON, removes any toast already shown under the same
 * key, builds the content with launch and button arguments of the form
 * action=...&key=...&notificationType=..., caches the toast under its key and shows it. The
 * activation, dismissal and failure handlers read those arguments, or the toast's Tag and Group,
 * send a serialized CallbackParam to the callback and drop the key from the dictionaries.
 * DeleteToast and DeleteToastExt remove toasts from the notification history by key, or clear the
 * history. All state is static and shared: the dictionaries, the callback and the silent flag of
 * the last show call.
 */
using log4net;
using Microsoft.Toolkit.Uwp.Notifications;
using Mono.Web;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Notifications;

namespace toastNotification
{
    /// <summary>
    /// Every member is static, and the field initializers and static constructor run once, before
    /// the first call into the type.
    /// </summary>
    public class NotificationHelp
    {

        /// <summary>
        /// Must stay declared before jsonData: static field initializers run in textual order, so a
        /// later declaration would still be null when File.ReadAllText uses it.
        /// </summary>
        private static Encoding gbkEncoding = Encoding.GetEncoding("GB2312");
        /// <summary>
        /// Resolved next to the loaded assembly via GetDllDirectory, not against the process
        /// working directory.
        /// </summary>
        static string jsonFilePath = Path.Combine(GetDllDirectory(), "commonnotification.json");
        /// <summary>
        /// Read once during type initialization; if the file is missing or unreadable, the
        /// exception surfaces as a TypeInitializationException and no member of the class can be
        /// used.
        /// </summary>
        private static string jsonData = File.ReadAllText(jsonFilePath, gbkEncoding);
        /// <summary>
        /// One dictionary per notification kind, each mapping a notification key to its shown
        /// toast; this one holds type 0, keyed by NotificationEntity.key. An entry stays until the
        /// toast is activated, fails, is closed by the user, or is deleted.
        /// </summary>
        private static Dictionary<string, ToastNotification> notifications = new Dictionary<string, ToastNotification>();
        /// <summary>
        /// Type 2 toasts, keyed by the verification code itself, so showing the same code again
        /// replaces the earlier toast.
        /// </summary>
        private static Dictionary<string, ToastNotification> verificationCodeNotifications = new Dictionary<string, ToastNotification>();
        /// <summary>
        /// Type 1 toasts, keyed by IncallNotificationEntity.id.
        /// </summary>
        private static Dictionary<string, ToastNotification> InCalluiNotifications = new Dictionary<string, ToastNotification>();
        /// <summary>
        /// Type 3 toasts, keyed by NotificationSystemEntity.Key. The handlers search the four
        /// dictionaries in the order declared here and remove the key only from the first one that
        /// contains it.
        /// </summary>
        private static Dictionary<string, ToastNotification> SystemNotifications = new Dictionary<string, ToastNotification>();
        /// <summary>
        /// Fixed logo for verification-code toasts; the other kinds use the file returned by
        /// ImageHelper.GetImageToast.
        /// </summary>
        private static string imagePath = Path.Combine(GetDllDirectory(), "images", "Message.png");
        /// <summary>
        /// Passed to every CreateToastNotifier and History call, so showing, removing, clearing and
        /// the enabled check all address the same application's toasts.
        /// </summary>
        private static string appId = "com.zenridor.devicespace";

        /// <summary>
        /// Single receiver for all events; RegisterCallback overwrites it, and while it is null,
        /// events are logged and dropped.
        /// </summary>
        private static EventCallback eventCallback;
        /// <summary>
        /// Receives the UTF-8 bytes of a JSON-serialized CallbackParam, as produced by
        /// ObjectToBytes.
        /// </summary>
        public delegate void EventCallback(byte[] data);

        private static readonly ILog log = LogManager.GetLogger(typeof(NotificationHelp));

        /// <summary>
        /// Configures log4net from the application's XML configuration before subscribing, so the
        /// handlers' log calls go to the configured appenders.
        /// </summary>
        static NotificationHelp()
        {
            log4net.Config.XmlConfigurator.Configure();
            InitNotification();
        }


        /// <summary>
        /// 初始化任务栏按钮回调
        /// </summary>
        private static void InitNotification()
        {
            // Handles activations delivered through the compat layer, which hands over the toast's
            // argument string; each toast shown here also gets its own Activated handler.
            ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;
        }

        /// <summary>
        /// Reports a compat-layer activation: parses the argument string, sends a CallbackParam
        /// with an empty msg, then forgets the key. An exception at any step is only logged; if it
        /// comes before the callback, nothing is sent and the key stays cached.
        /// </summary>
        private static void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
        {
            try
            {
                // Names absent from the string come back as null; a null key makes the ContainsKey
                // calls below throw, which the catch logs.
                NameValueCollection actions = HttpUtility.ParseQueryString(e.Argument);
                string action = actions["action"];
                string key = actions["key"];
                // The arguments are a query string built by ShowToast, such as
                // "action=click&key=abc&notificationType=0". A missing or non-numeric
                // notificationType makes int.Parse throw, which the catch below only logs.
                int notifyType = int.Parse(actions["notificationType"]);

                CallbackParam callbackParam = new CallbackParam();
                callbackParam.ActionType = action;
                callbackParam.key = key;
                callbackParam.NotificationType = notifyType;
                callbackParam.msg = "";
                // This is the flag from the most recent ShowToast or ShowSilentToast call, not a
                // value stored with this toast.
                callbackParam.silent = isCurrentSilent;

                log.Info($" ToastNotificationManagerCompat_OnActivated eventCallback callbackParam:{JsonConvert.SerializeObject(callbackParam)} ");

                if (eventCallback != null)
                {
                    log.Info("eventCallback is not null and do callback");
                    // The delegate runs synchronously on the thread raising the event; an
                    // exception it throws is caught below and logged.
                    eventCallback?.Invoke(ObjectToBytes(callbackParam));

                }
                else
                {
                    log.Info($"eventCallback is null and not callback");
                }




                // Forgets the key only after it has been reported; the branches are exclusive, so
                // only the first dictionary holding the key is changed.
                if (notifications.ContainsKey(key))//移除掉缓存的通知
                {
                    notifications.Remove(key);
                }
                else if (verificationCodeNotifications.ContainsKey(key))//移除掉缓存的通知
                {
                    verificationCodeNotifications.Remove(key);
                }
                else if (InCalluiNotifications.ContainsKey(key))//移除掉缓存的通知
                {
                    InCalluiNotifications.Remove(key);
                }
                else if (SystemNotifications.ContainsKey(key))//移除掉缓存的通知
                {
                    SystemNotifications.Remove(key);
                }
            }
            catch (Exception ex)
            {

                log.Info($"eventCallback error:{ex.Message}");
            }
        }

        /// <summary>
        /// Set by the two public show wrappers before each show and copied into every
        /// CallbackParam; the three-argument ShowToast leaves it unchanged.
        /// </summary>
        private static bool isCurrentSilent = false;

        /// <summary>
        /// Replaces any earlier callback; the static field keeps the delegate referenced so the
        /// handlers can still call it later. Always returns the same success text.
        /// </summary>
        public static string RegisterCallback(EventCallback _eventCallback)
        {
            eventCallback = _eventCallback;
            GC.KeepAlive(eventCallback);
            log.Info($"RegisterCallback success");
            return "RegisterCallback success";
        }

        /// <summary>
        /// 显示通知
        /// </summary>
        /// <param name="notificationType"> int  通知类型 0 普通通知，1 edit box测试</param>
        /// <param name="ptr">通知内容，统一编码格式 json</param>
        /// <returns></returns>
        public static string ShowToast(int notificationType, IntPtr ptr)
        {
            isCurrentSilent = false;
            // Passes 0 for isSilentToast, so the toast pops up normally.
            return ShowToast(notificationType, 0, ptr);
        }

        /// <summary>
        /// Same as ShowToast, but the toast goes straight to the notification center without a
        /// popup, and later callbacks carry silent = true.
        /// </summary>
        public static string ShowSilentToast(int notificationType, IntPtr ptr)
        {
            isCurrentSilent = true;
            return ShowToast(notificationType, 1, ptr);
        }




        /// <summary>
        /// 显示通知
        /// </summary>
        /// <param name="notificationType">int 通知类型 0 普通通知，1 edit box测试</param>
        /// <param name="ptr">通知内容，统一编码格式 json</param>
        /// <returns></returns>
        public static string ShowToast(int notificationType, int isSilentToast, IntPtr ptr)
        {
            try
            {
                log.Info($"ShowToast start ");

                Console.WriteLine("ShowToast start");
                string result = "ShowToast success";
                // Reads UTF-16 characters up to the first null terminator, so the caller must pass
                // a null-terminated wide string; a zero pointer gives null, which makes the
                // deserialization below throw into the catch.
                string jsonStr = Marshal.PtrToStringUni(ptr);
                Console.WriteLine("Data received, length: " + jsonStr?.Length);
                log.Info($"ShowToast Data received, length:{jsonStr?.Length} ");

                if (notificationType == 0)
                {
                    log.Info($"ShowToast Common  notification");
                    NotificationEntity notificationEntity = JsonConvert.DeserializeObject<NotificationEntity>(jsonStr);
                    // Dictionary.Add below throws on a duplicate key, so a toast already shown
                    // under this key is first removed from history and from the dictionary, and
                    // the new toast replaces it.
                    if (notifications.ContainsKey(notificationEntity.key))//存在通知，先删除
                    {
                        log.Info($"notification key:{notificationEntity.key} is already exists ,notifications length:${notifications.Count} ");
                        DeleteToastExt(notificationEntity.key);
                    }
                    string fileName = string.Empty;
                    // Prefers the large icon, cached under package name plus contracted title, and
                    // otherwise falls back to the header's small icon, cached under the package
                    // name alone.
                    if (!string.IsNullOrEmpty(notificationEntity.contractedChild.largeIconByteStr))
                    {
                        fileName = ImageHelper.GetImageToast(notificationEntity.contractedChild.largeIconByteStr, notificationEntity.pkgName + notificationEntity.contractedChild.contractedTitle);
                    }
                    else
                    {
                        fileName = ImageHelper.GetImageToast(notificationEntity.headerView.smallIconByteStr, notificationEntity.pkgName);
                    }

                    // A body click returns the Launch string; for key "abc" that is
                    // "action=click&key=abc&notificationType=0". The Reminder scenario keeps the
                    // toast on screen until the user acts on it.
                    ToastContent toastContent = new ToastContent()
                    {
                        ActivationType = ToastActivationType.Foreground,
                        Launch = $"action=click&key={notificationEntity.key}&notificationType=0",
                        Scenario = ToastScenario.Reminder,
                        Visual = new ToastVisual
                        {
                            BindingGeneric = new ToastBindingGeneric()
                            {
                                Children =
                                {
                        new AdaptiveText()
                        {
                            // The first line is the header label; the second shows the contracted
                            // content only when isNotificationDetails is true, and is otherwise
                            // empty.
                            Text = notificationEntity.headerView.labelExt                        },

                        new AdaptiveText()
                        {
                            Text = notificationEntity.isNotificationDetails ? notificationEntity.contractedChild.contractedContent : ""
                        }
                                },
                                AppLogoOverride = new ToastGenericAppLogo
                                {
                                    Source = fileName
                                }
                            }
                        }
                    };

                    // Display
                    var toast = new ToastNotification(toastContent.GetXml());
                    if (isSilentToast == 1)
                    {
                        toast.SuppressPopup = true;
                    }
                    // Group holds the notification type as text: the failure and dismissal
                    // handlers turn it back into NotificationType with int.Parse, and the delete
                    // methods pass it to History.Remove.
                    toast.Group = "0";
                    // Cached before Show, so the key is already present when any event for this
                    // toast arrives.
                    notifications.Add(notificationEntity.key, toast);

                    toast.Activated += ToastNotif_Activated;
                    toast.Dismissed += ToastNotif_Dismissed;
                    toast.Failed += ToastNotif_Failed;
                    // The Tag carries the key, so the handlers can find the cached entry and
                    // History.Remove(key, group, appId) can address this toast.
                    toast.Tag = notificationEntity.key;

                    // A notifier is created per call for appId; Show displays the toast only after
                    // all handlers are attached.
                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);

                    log.Info($"ShowToast Common  notification end");
                }
                else if (notificationType == 1)
                {
                    log.Info($"ShowToast InCallui  notification start");
                    IncallNotificationEntity incallNotificationEntity = JsonConvert.DeserializeObject<IncallNotificationEntity>(jsonStr);
                    // Same replace-before-add rule as type 0, keyed by id.
                    if (InCalluiNotifications.ContainsKey(incallNotificationEntity.id))//存在通知，先删除
                    {
                        log.Info($"InCalluiNotifications key:{incallNotificationEntity.id} is already exists ,InCalluiNotifications length:${InCalluiNotifications.Count} ");
                        DeleteToastExt(incallNotificationEntity.id);
                    }
                    // The photo is cached under the id and used as the logo.
                    string fileName = ImageHelper.GetImageToast(incallNotificationEntity.photo, incallNotificationEntity.id);
                    // sms_reply_list is itself a JSON string array nested in the JSON; an empty
                    // array makes smsReplys[0] throw, so the call ends in the error return without
                    // showing or caching anything.
                    var smsReplys = JsonConvert.DeserializeObject<string[]>(incallNotificationEntity.sms_reply_list);

                    // 创建选择框
                    ToastSelectionBox toastTextBox = new ToastSelectionBox("msgReply")
                    {
                        DefaultSelectionBoxItemId = smsReplys[0],
                    };
                    foreach (var reply in smsReplys)
                    {
                        // Each reply text is both the item id and its label, so the value read
                        // back under "msgReply" in ToastNotif_Activated is the reply text itself.
                        toastTextBox.Items.Add(new ToastSelectionBoxItem(reply, reply));
                    }

                    ToastContent toastContent = new ToastContent()
                    {
                        Launch = $"action=click&key={incallNotificationEntity.id}&notificationType=1",
                        Visual = new ToastVisual
                        {
                            BindingGeneric = new ToastBindingGeneric()
                            {
                                Children =
                                {
                                    new AdaptiveText()
                                    {
                                        Text = incallNotificationEntity.titleName
                                    },
                                    new AdaptiveText()
                                    {
                                        Text =incallNotificationEntity.location
                                    },
                                    new AdaptiveText()
                                    {
                                        Text = incallNotificationEntity.callTip
                                    }
                                },
                                AppLogoOverride = new ToastGenericAppLogo
                                {
                                    Source = fileName,
                                }
                            }
                        },
                        Actions = new ToastActionsCustom()
                        {
                            Inputs =
                            {
                                toastTextBox
                            },
                            Buttons =
                            {
                                //挂断按钮
                                new ToastButton(incallNotificationEntity.hangUptxt,$"action=hangUp&key={incallNotificationEntity.id}&notificationType=1")
                                {
                                    // A button reports its own argument string instead of the
                                    // Launch string; hang up on id 42 yields
                                    // "action=hangUp&key=42&notificationType=1".
                                    ActivationType= ToastActivationType.Background
                                },
                                //短信回复按钮
                                new ToastButton(incallNotificationEntity.smsReply,$"action=msgReply&key={incallNotificationEntity.id}&notificationType=1")
                                {
                                    ActivationType= ToastActivationType.Background,
                                }

                            }
                        },
                        Scenario = ToastScenario.Reminder
                    };

                    // Display
                    var toast = new ToastNotification(toastContent.GetXml());
                    if (isSilentToast == 1)
                    {
                        toast.SuppressPopup = true;
                    }
                    // Group "1" lets the handlers report NotificationType 1.
                    toast.Group = "1";

                    toast.Activated += ToastNotif_Activated;
                    toast.Dismissed += ToastNotif_Dismissed;
                    toast.Failed += ToastNotif_Failed;
                    toast.Tag = incallNotificationEntity.id;
                    InCalluiNotifications.Add(incallNotificationEntity.id, toast);

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);
                    log.Info($"ShowToast InCallui  notification end");
                }
                else if (notificationType == 2)
                {
                    log.Info($"ShowToast VerificationCode start");
                    VerificationCodeNotificationEntity verificationCodeNotificationEntity = JsonConvert.DeserializeObject<VerificationCodeNotificationEntity>(jsonStr);

                    // Keyed by the code itself, so a repeated code replaces the toast already
                    // shown.
                    if (verificationCodeNotifications.ContainsKey(verificationCodeNotificationEntity.verification_code))//存在通知，先删除
                    {
                        log.Info($"verification code notification is already exists ,notifications length:${notifications.Count} ");
                        DeleteToastExt(verificationCodeNotificationEntity.verification_code);
                    }

                    ToastContent toastContent = new ToastContent()
                    {
                        Visual = new ToastVisual
                        {
                            BindingGeneric = new ToastBindingGeneric()
                            {
                                Children =
                        {
                            new AdaptiveText()
                            {
                                // The title line is verificationCodeNew; the message body appears
                                // only when isNotificationDetails is true.
                                Text =verificationCodeNotificationEntity.verificationCodeNew
                            },

                            new AdaptiveText()
                            {
                                Text = verificationCodeNotificationEntity.isNotificationDetails ? verificationCodeNotificationEntity.sms_content : ""
                            }

                        },
                                AppLogoOverride = new ToastGenericAppLogo
                                {
                                    Source = imagePath
                                }
                            }
                        },
                        Actions = new ToastActionsCustom()
                        {
                            Buttons =
                        {
                        new ToastButton(verificationCodeNotificationEntity.copyVerificationCode,$"action=CopyVerificationCode&key={verificationCodeNotificationEntity.verification_code}&notificationType=2")
                        {
                         // The copy button sends action=CopyVerificationCode with the code as key;
                         // this class only forwards that action through the callback.
                         ActivationType= ToastActivationType.Background
                        }
                        }
                        },
                        Launch = $"action=click&key={verificationCodeNotificationEntity.verification_code}&notificationType=2",
                        Scenario = ToastScenario.Default,
                        Duration = ToastDuration.Short
                    };

                    // Display
                    var toast = new ToastNotification(toastContent.GetXml());

                    if (isSilentToast == 1)
                    {
                        toast.SuppressPopup = true;
                    }

                    toast.Group = "2";
                    verificationCodeNotifications.Add(verificationCodeNotificationEntity.verification_code, toast);
                    toast.Tag = verificationCodeNotificationEntity.verification_code;

                    toast.Activated += ToastNotif_Activated;
                    toast.Dismissed += ToastNotif_Dismissed;
                    toast.Failed += ToastNotif_Failed;

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);

                    // A popup toast is hidden after 3000 ms on a pool thread. Hiding raises
                    // Dismissed with ApplicationHidden, which ToastNotif_Dismissed ignores, so no
                    // close callback is sent and the code stays in verificationCodeNotifications
                    // until it is deleted or shown again. Silent toasts are not hidden.
                    if (isSilentToast != 1)
                    {
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(3000);
                            if (notifier != null)
                            {
                                notifier.Hide(toast);
                            }
                        });
                    }

                    log.Info($"ShowToast InCallui  VerificationCode end");
                }
                else if (notificationType == 3)
                {
                    log.Info($"ShowToast System  notification");
                    NotificationSystemEntity notificationSystemEntity = JsonConvert.DeserializeObject<NotificationSystemEntity>(jsonStr);
                    // Same replace-before-add rule, keyed by Key.
                    if (SystemNotifications.ContainsKey(notificationSystemEntity.Key))//存在通知，先删除
                    {
                        log.Info($"notification key:{notificationSystemEntity.Key} is already exists ,notifications length:${notifications.Count} ");
                        DeleteToastExt(notificationSystemEntity.Key);
                    }
                    string fileName = string.Empty;
                    // The icon is cached under the entity's Tag; with no icon data, no file is
                    // prepared.
                    if (!string.IsNullOrEmpty(notificationSystemEntity.SmallIconByteStr))
                    {
                        fileName = ImageHelper.GetImageToast(notificationSystemEntity.SmallIconByteStr, notificationSystemEntity.Tag);
                    }

                    // 创建按钮动作
                    ToastActionsCustom toastActions = new ToastActionsCustom();

                    // Adds one background button per action item, each reporting its ActionCode as
                    // the action, with this toast's key and type 3; with no items, the actions
                    // block has no buttons.
                    if (notificationSystemEntity.ActionsItems != null && notificationSystemEntity.ActionsItems.Count > 0)
                    {
                        foreach (var actionItem in notificationSystemEntity.ActionsItems)
                        {
                            var button = new ToastButton(actionItem.Label, $"action={actionItem.ActionCode}&key={notificationSystemEntity.Key}&notificationType=3")
                            {
                                ActivationType = ToastActivationType.Background
                            };
                            toastActions.Buttons.Add(button);
                        }
                    }


                    ToastContent toastContent = new ToastContent()
                    {
                        ActivationType = ToastActivationType.Foreground,
                        Launch = $"action=click&key={notificationSystemEntity.Key}&notificationType=3",
                        Scenario = ToastScenario.Reminder,
                        Visual = new ToastVisual
                        {
                            BindingGeneric = new ToastBindingGeneric()
                            {
                                Children =
                                {
                                    new AdaptiveText()
                                    {
                                        // Three lines: title, subheading and content.
                                        Text = notificationSystemEntity.Title
                                    },

                                    new AdaptiveText()
                                    {
                                        Text = notificationSystemEntity.Subheading
                                    },

                                    // 通知内容
                                    new AdaptiveText()
                                    {
                                        Text = notificationSystemEntity.Content
                                    }
                                },
                                AppLogoOverride = new ToastGenericAppLogo
                                {
                                    Source = fileName
                                }
                            }
                        },
                        // 设置按钮
                        Actions = toastActions
                    };

                    // Display
                    var toast = new ToastNotification(toastContent.GetXml());

                    // Group "3" is reported back as NotificationType 3.
                    toast.Group = "3";

                    // Cached before the timeout is parsed, so a bad timeout does not keep the key
                    // out of the dictionary.
                    SystemNotifications.Add(notificationSystemEntity.Key, toast);
                    // timeout counts seconds from now, after which the system removes the toast;
                    // "30" sets ExpirationTime to the current UTC time plus 30 seconds. A
                    // non-numeric value is logged, and the toast is shown without an expiry.
                    if (!string.IsNullOrEmpty(notificationSystemEntity.timeout))
                    {
                        try
                        {
                            toast.ExpirationTime = DateTimeOffset.UtcNow.AddSeconds(int.Parse(notificationSystemEntity.timeout));
                        }
                        catch (Exception ex)
                        {
                            log.Error($"timeout error:{ex.Message}");
                        }

                    }

                    if (isSilentToast == 1)
                    {
                        toast.SuppressPopup = true;
                    }

                    toast.Activated += ToastNotif_Activated;
                    toast.Dismissed += ToastNotif_Dismissed;
                    toast.Failed += ToastNotif_Failed;
                    toast.Tag = notificationSystemEntity.Key;

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);

                    log.Info($"ShowToast Common  notification end");

                }
                Console.WriteLine("ShowToast end");
                log.Info($"ShowToast end ");
                return result;
            }
            catch (Exception e)
            {
                // Every exception raised while parsing, building or showing ends here and is
                // returned as text, so callers check the returned string.
                Console.WriteLine("ShowToast error" + e.Message);
                log.Error($"ShowToast error:{e.Message} ");
                return "ShowToast error:" + e.Message;
            }
        }


        /// <summary>
        /// 显示失败回调
        /// </summary>
        private static void ToastNotif_Failed(ToastNotification sender, ToastFailedEventArgs args)
        {
            // Runs when the system cannot show a toast: drops its Tag from the first dictionary
            // holding it and reports action "failed" with the type parsed from Group. There is no
            // try block here, so an exception from the callback propagates out of this handler.
            Console.WriteLine($"ToastNotif_Failed reson:{args.ErrorCode}");

            log.Info($"ToastNotif_Failed reson:{args.ErrorCode} ");

            if (notifications.ContainsKey(sender.Tag))//存在通知
            {
                notifications.Remove(sender.Tag);
            }
            else if (verificationCodeNotifications.ContainsKey(sender.Tag))
            {
                verificationCodeNotifications.Remove(sender.Tag);
            }
            else if (InCalluiNotifications.ContainsKey(sender.Tag))
            {
                InCalluiNotifications.Remove(sender.Tag);
            }
            else if (SystemNotifications.ContainsKey(sender.Tag))//存在通知
            {
                SystemNotifications.Remove(sender.Tag);
            }

            CallbackParam callbackParam = new CallbackParam();
            callbackParam.ActionType = "failed";
            callbackParam.key = sender.Tag;
            // ShowToast sets Group to a value from "0" to "3", so the parse yields the
            // notification type.
            callbackParam.NotificationType = int.Parse(sender.Group);
            callbackParam.msg = "";
            callbackParam.silent = isCurrentSilent;
            if (eventCallback != null)
            {
                log.Info("eventCallback is not null and do callback");
                eventCallback?.Invoke(ObjectToBytes(callbackParam));
            }
            else
            {
                log.Info($"eventCallback is  null and not callback");
            }
        }



        /// <summary>
        /// 通知关闭（dissmiss）事件回调
        /// </summary>
        private static void ToastNotif_Dismissed(ToastNotification sender, ToastDismissedEventArgs args)//通知关闭（dissmiss）事件回调
        {
            try
            {
                Console.WriteLine("ToastNotif_Dismissed ...." + args.Reason.ToString());

                // A timed-out toast is neither reported nor removed from the cache.
                if (args.Reason == ToastDismissalReason.TimedOut)//计时结束。 通知 Timeout
                {
                    return;
                }
                // A user close is reported only when no toast with the same Tag remains in this
                // app's history. Other reasons, such as ApplicationHidden after Hide, fall through
                // without any action.
                if (args.Reason == ToastDismissalReason.UserCanceled)
                {
                    //检索历史的 toast notifications
                    IEnumerable<ToastNotification> toNotifications = ToastNotificationManager.History.GetHistory(appId);
                    // Tags are compared as strings; a match means the toast is still listed, so
                    // the handler returns without a callback or a cache change.
                    foreach (var item in toNotifications)
                    {
                        if (item.Tag == sender.Tag)
                        {
                            return;
                        }
                    }

                    CallbackParam callbackParam = new CallbackParam();
                    callbackParam.ActionType = "close";
                    callbackParam.key = sender.Tag;
                    callbackParam.NotificationType = int.Parse(sender.Group);
                    callbackParam.msg = "";
                    callbackParam.silent = isCurrentSilent;

                    log.Info($"ToastNotif_Dismissed eventCallback callbackParam:{JsonConvert.SerializeObject(callbackParam)} ");

                    if (eventCallback != null)
                    {
                        log.Info("eventCallback is not null and do callback");
                        eventCallback?.Invoke(ObjectToBytes(callbackParam));

                    }
                    else
                    {
                        log.Info($"eventCallback is  null and not callback");
                    }

                    if (notifications.ContainsKey(sender.Tag))//移除掉缓存的通知
                    {
                        notifications.Remove(sender.Tag);
                    }
                    else if (verificationCodeNotifications.ContainsKey(sender.Tag))//移除掉缓存的通知
                    {
                        verificationCodeNotifications.Remove(sender.Tag);
                    }
                    else if (InCalluiNotifications.ContainsKey(sender.Tag))//移除掉缓存的通知
                    {
                        InCalluiNotifications.Remove(sender.Tag);
                    }
                    else if (SystemNotifications.ContainsKey(sender.Tag))//移除掉缓存的通知
                    {
                        SystemNotifications.Remove(sender.Tag);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Info($"eventCallback error:{ex.Message}");
            }
        }



        /// <summary>
        /// Handles body clicks and button presses on toasts shown by ShowToast: parses the argument
        /// string, reads the reply selection if present, reports a CallbackParam and forgets the
        /// key. An exception at any step is logged; if it comes before the callback, nothing is
        /// sent and the key stays cached.
        /// </summary>
        private static void ToastNotif_Activated(ToastNotification sender, object args)
        {
            try
            {
                // Other argument types are ignored without a callback.
                var toastArgs = args as ToastActivatedEventArgs;
                if (toastArgs == null)
                    return;

                // For example, "action=msgReply&key=42&notificationType=1" gives action
                // "msgReply", key "42" and type 1.
                NameValueCollection actions = HttpUtility.ParseQueryString(toastArgs.Arguments);
                string action = actions["action"];
                string key = actions["key"];
                int notifyType = int.Parse(actions["notificationType"]);

                // UserInput holds input values by input id; the only input ShowToast creates is
                // the type 1 selection box, whose id is "msgReply".
                var textBoxValue = toastArgs.UserInput;
                string msg = string.Empty;
                if (textBoxValue != null && textBoxValue.Count > 0)
                {
                    // If the set has entries but no "msgReply", GetValue throws, and the catch
                    // logs it without sending a callback.
                    msg = GetValue<string>(textBoxValue, "msgReply");
                }
                CallbackParam callbackParam = new CallbackParam();
                callbackParam.ActionType = action;
                callbackParam.key = key;
                callbackParam.NotificationType = notifyType;
                callbackParam.msg = msg;
                callbackParam.silent = isCurrentSilent;

                log.Info($"ToastNotif_Activated eventCallback callbackParam:{JsonConvert.SerializeObject(callbackParam)} ");

                if (eventCallback != null)
                {
                    log.Info("eventCallback is not null and do callback");
                    eventCallback?.Invoke(ObjectToBytes(callbackParam));

                }
                else
                {
                    log.Info($"eventCallback is null and not callback");
                }




                if (notifications.ContainsKey(key))//移除掉缓存的通知
                {
                    notifications.Remove(key);
                }
                else if (verificationCodeNotifications.ContainsKey(key))//移除掉缓存的通知
                {
                    verificationCodeNotifications.Remove(key);
                }
                else if (InCalluiNotifications.ContainsKey(key))//移除掉缓存的通知
                {
                    InCalluiNotifications.Remove(key);
                }
                else if (SystemNotifications.ContainsKey(key))//移除掉缓存的通知
                {
                    SystemNotifications.Remove(key);
                }

            }
            catch (Exception ex)
            {

                log.Info($"eventCallback error:{ex.Message}");
            }
        }

        /// <summary>
        /// Looks up key and casts the stored object to T; a missing key throws
        /// KeyNotFoundException, and a value of another type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        private static T GetValue<T>(ValueSet valueSet, string key)
        {
            if (valueSet.TryGetValue(key, out var value))
            {
                return (T)value;
            }
            else
            {
                throw new KeyNotFoundException($"Key '{key}' not found in the ValueSet.");
            }
        }





        /// <summary>
        /// 删除通知  针对通知标题维护的list等 
        /// </summary>
        /// <param name="key"> key 通知的key值</param>
        /// <returns></returns>
        public static string DeleteToast(string key)
        {
            try
            {
                // A null or empty key clears this app's whole notification history but empties
                // only the type 0 and type 2 dictionaries; the type 1 and type 3 dictionaries keep
                // their entries.
                if (string.IsNullOrEmpty(key))
                { 
                    DeleteAll();
                    notifications.Clear();
                    verificationCodeNotifications.Clear();
                }
                else if (notifications.ContainsKey(key))//存在通知
                {
                    // The cached toast supplies the Group that History.Remove needs along with the
                    // tag; the key is forgotten only after the removal call returns, so a throwing
                    // removal leaves it cached.
                    ToastNotification toast;
                    notifications.TryGetValue(key, out toast);

                    ToastNotificationManager.History.Remove(key, toast.Group, appId);
                    notifications.Remove(key);
                }
                else if (verificationCodeNotifications.ContainsKey(key))//存在通知
                {
                    ToastNotification toast;
                    verificationCodeNotifications.TryGetValue(key, out toast);

                    ToastNotificationManager.History.Remove(key, toast.Group, appId);

                    verificationCodeNotifications.Remove(key);
                }
                else if (InCalluiNotifications.ContainsKey(key))//存在通知
                {
                    ToastNotification toast;
                    InCalluiNotifications.TryGetValue(key, out toast);

                    ToastNotificationManager.History.Remove(key, toast.Group, appId);

                    InCalluiNotifications.Remove(key);
                }
                else if (SystemNotifications.ContainsKey(key))//存在通知
                {
                    ToastNotification toast;
                    SystemNotifications.TryGetValue(key, out toast);

                    ToastNotificationManager.History.Remove(key, toast.Group, appId);

                    SystemNotifications.Remove(key);
                }
            }
            catch (Exception ex)
            {
                log.Info($"DeleteToast error:{ex.Message}");
            }
            // Returns an empty string in every case: key found or not, error logged or not.
            return "";
        }

        /// <summary>
        /// Opens the system notification settings page; the ms-settings URI needs UseShellExecute
        /// so the shell resolves it instead of treating it as an executable path.
        /// </summary>
        public static string OpenNotificationPreferences()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "ms-settings:notifications",
                    UseShellExecute = true
                });
                return "open success";
            }
            catch (Exception ex)
            {


                Console.WriteLine("Error opening notification settings: " + ex.Message);
                log.Info("Error opening notification settings: " + ex.Message);
                return "open error";
            }
        }

        /// <summary>
        /// True only when the notifier for appId reports Enabled; any other setting, or an
        /// exception while creating the notifier, gives false.
        /// </summary>
        public static bool IsNotificationEnabled()
        {
            try
            {
                return ToastNotificationManager.CreateToastNotifier(appId).Setting == NotificationSetting.Enabled;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 关闭通知，不再从队列中删除元素，并放在队列中 执行。
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string DeleteToastExt(string key)
        {
            try
            {
                // Same steps and results as DeleteToast; ShowToast calls this one to clear a key
                // before showing a replacement.
                if (string.IsNullOrEmpty(key))
                {
                    DeleteAll();
                    notifications.Clear();
                    verificationCodeNotifications.Clear();
                }
                else if (notifications.ContainsKey(key))//存在通知
                {
                    ToastNotification toast;
                    notifications.TryGetValue(key, out toast);

                    ToastNotificationManager.History.Remove(key, toast.Group, appId);
                    notifications.Remove(key);
                }
                else if (verificationCodeNotifications.ContainsKey(key))//存在通知
                {
                    ToastNotification toast;
                    verificationCodeNotifications.TryGetValue(key, out toast);

                    ToastNotificationManager.History.Remove(key, toast.Group, appId);

                    verificationCodeNotifications.Remove(key);
                }
                else if (InCalluiNotifications.ContainsKey(key))//存在通知
                {
                    ToastNotification toast;
                    InCalluiNotifications.TryGetValue(key, out toast);

                    ToastNotificationManager.History.Remove(key, toast.Group, appId);

                    InCalluiNotifications.Remove(key);
                }
                else if (SystemNotifications.ContainsKey(key))//存在通知
                {
                    ToastNotification toast;
                    SystemNotifications.TryGetValue(key, out toast);

                    ToastNotificationManager.History.Remove(key, toast.Group, appId);

                    SystemNotifications.Remove(key);
                }
            }
            catch (Exception ex)
            {
                log.Info($"DeleteToast error:{ex.Message}");
            }
            return "";
        }



        /// <summary>
        /// Clears every toast of appId from history; callers empty their own dictionaries
        /// afterwards.
        /// </summary>
        private static void DeleteAll()
        {
            ToastNotificationManager.History.Clear(appId);
        }


        /// <summary>
        /// 对象转换byte数组
        /// </summary>
        /// <param name="obj">对象</param>
        /// <returns>byte数组</returns>
        private static byte[] ObjectToBytes(object obj)
        {
            // Serializes with Json.NET default settings and encodes as UTF-8, producing the byte
            // array that every EventCallback receives.
            string jsonStr = JsonConvert.SerializeObject(obj);
            return Encoding.UTF8.GetBytes(jsonStr);
        }

        /// <summary>
        /// Directory of the file this assembly was loaded from; the JSON file and the images folder
        /// are looked up there.
        /// </summary>
        public static string GetDllDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
