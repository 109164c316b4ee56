namespace toastNotification
{
    /// <summary>
    /// A one-time code from the phone, shown as a toast with a copy button.
    /// </summary>
    public class VerificationCodeNotificationEntity
    {
        public string verification_code { get; set; }   //验证码
        public string verificationCodeNew { get; set; }  //标题文本
        public string sms_content { get; set; }  //短信内容
        public string copyVerificationCode { get; set; }  //复制按钮文本
        public bool isNotificationDetails { get; set; } = true;  //是否显示短信内容
    }

    /// <summary>
    /// A system notification with action buttons and an optional timeout in seconds.
    /// </summary>
    public class NotificationSystemEntity
    {
        public string Key { get; set; }
        public string Tag { get; set; }
        public string Title { get; set; }
        public string Subheading { get; set; }
        public string Content { get; set; }
        public string SmallIconByteStr { get; set; }
        public string timeout { get; set; }
        public System.Collections.Generic.List<NotificationSystemActionItem> ActionsItems { get; set; }
    }

    public class NotificationSystemActionItem
    {
        public string Label { get; set; }
        public string ActionCode { get; set; }
    }

    /// <summary>
    /// The phone's call state, as Android's CALL_STATE_* numbers.
    /// </summary>
    public enum callState
    {
        IDLE = 0,
        RINGING = 1,
        OFFHOOK = 2,
    }
}
