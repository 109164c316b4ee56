/*
 * Defines a tree of property-only classes for one notification, rooted at NotificationEntity. It
 * holds a header, a collapsed view with progress, an expanded view with actions and several style
 * states (big picture, big text, inbox, messaging), and group data. Property names are camelCase,
 * so a Newtonsoft.Json mapping matches them to keys of the same spelling. Pictures are carried as
 * strings, except the message drawable, which is a list of bytes.
 */
using log4net.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Policy;

namespace toastNotification
{
    public class Progress
    {
        public string indeterminate { get; set; }
        public int max { get; set; }
        /// <summary>
        /// Progress holds the numbers max and value, while indeterminate stays a string rather than
        /// a bool.
        /// </summary>
        public int value { get; set; }
    }

    public class ContractedChild
    {
        public string contractedContent { get; set; }
        public string contractedTitle { get; set; }
        public string largeIconByteStr { get; set; }
        public Progress progress { get; set; }
    }
    public class BigPictureStyleState
    {
        public string bigLargeIconByteStr { get; set; }
        public string bigPictureByteStr { get; set; }
        public string expandedSummaryText { get; set; }
        public string expandedTitle { get; set; }
    }
    public class BigTextStyleState
    {
        public string bitText { get; set; }
        public string expandedSummaryText { get; set; }
        public string expandedTitle { get; set; }
    }
    public class InboxStyleState
    {
        public string expandedSummaryText { get; set; }
        public string expandedTitle { get; set; }
        public List<string> inboxLines { get; set; }
    }
    public class Person
    {
        public string iconByteStr { get; set; }
        public string name { get; set; }
    }
    public class MessagingStyleState
    {
        public string conversationTitle { get; set; }
        /// <summary>
        /// Both lists use IcdfMessage, and each IcdfMessage pairs one Person with a list of message
        /// texts and drawables.
        /// </summary>
        public List<IcdfMessage> historicMessages { get; set; }
        public List<IcdfMessage> messages { get; set; }
        public Person person { get; set; }
    }
    public class IcdfMessage
    {
        public List<IcdfMessagingMessage> messagingMessage { get; set; }
        public Person person { get; set; }
    }
    public class IcdfMessagingMessage
    {
        public string text { get; set; }
        /// <summary>
        /// As a List&lt;byte&gt; and not a byte[], Newtonsoft.Json writes this as a JSON array of
        /// numbers rather than a base64 string.
        /// </summary>
        public List<byte> drawable { get; set; }
    }
    public class ExpandedChild
    {
        public BigPictureStyleState bigPictureStyleState { get; set; }
        public BigTextStyleState bigTextStyleState { get; set; }
        public List<IcdfActionsItem> icdfActions { get; set; }
        public InboxStyleState inboxStyleState { get; set; }
        public MessagingStyleState messagingStyleState { get; set; }
        /// <summary>
        /// The class does not tie notificationStyle to the style-state properties, so any number of
        /// them may be set or null together.
        /// </summary>
        public string notificationStyle { get; set; }
        public List<string> replyContent { get; set; }
    }
    public class IcdfActionsItem
    {
        public int actionId { get; set; }
        public string iconByteStr { get; set; }
        public string label { get; set; }
        public string notificationKey { get; set; }
        public bool smartReply { get; set; }
    }
    public class GroupLine
    {
        public string text { get; set; }
        public string title { get; set; }
    }
    public class GroupState
    {
        public string childrenInGroup { get; set; }
        public GroupLine groupLine { get; set; }
        public string groupName { get; set; }
        public string groupSummary { get; set; }
    }
    public class HeaderView
    {
        public string headerText { get; set; }
        public string headerTextSecondary { get; set; }
        public string label { get; set; }
        public string showWhen { get; set; }
        public string smallIconByteStr { get; set; }
        /// <summary>
        /// whenTime is a long number, while showWhen is kept as a string.
        /// </summary>
        public long whenTime { get; set; }
        public string labelExt { get; set; }
    }
    public class NotificationEntity
    {

        public ContractedChild contractedChild { get; set; }
        public ExpandedChild expandedChild { get; set; }
        public GroupState groupState { get; set; }
        public HeaderView headerView { get; set; }
        public string isCustomContent { get; set; }
        public string isVerification { get; set; }
        public string key { get; set; }
        public bool onGoing { get; set; }
        public bool pinned { get; set; }
        public string pkgName { get; set; }
        public bool isNotificationDetails { get; set; }
        /// <summary>
        /// Being private, this constructor bars new NotificationEntity() outside the class.
        /// Newtonsoft.Json's default constructor handling still falls back to it, so deserialized
        /// objects start with isNotificationDetails true unless the input sets it.
        /// </summary>
        private NotificationEntity()
        {
            this.isNotificationDetails = true;
        }
    }
}
