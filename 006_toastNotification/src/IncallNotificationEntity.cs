/*
 * Groups the fields of one incoming-call notification as settable properties: caller details, a
 * call-state value, and the strings for its buttons, quick replies, tip and title.
 */
namespace toastNotification
{
    public class IncallNotificationEntity
    {
        public string id { get; set; }
        public string callerDisplayName { get; set; }   //呼叫人显示的名字
        public string number { get; set; }  //号码
        public string location { get; set; }    //归属地
        public string photo { get; set; }   //联系人头像
        public callState callState { get; set; }    //通话状态
        /// <summary>
        /// The whole quick-reply list is held in a single string, not in a collection.
        /// </summary>
        public string sms_reply_list { get; set; }  //快捷回复的话术列表
        public string callTip { get; set; }  //是否显示中文的通知状态提示
        public string hangUptxt { get; set; }  //挂断按钮状态，接通，挂断
        public string smsReply { get; set; }  //发送短信按钮状态
        public string titleName { get; set; }  //标题名称
    }
}
