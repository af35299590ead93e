using System.Collections.Generic;

namespace Sellevan.Notifications.Engine.Inbox
{
    /// <summary>
    /// What the inbox panel is drawn from. Plain strings throughout, because the panel
    /// renders into script output and anything that needs encoding is encoded there.
    /// </summary>
    public sealed class InboxPanelModel
    {
        /// <summary>
        /// False when the license does not cover the notification feature, in which case
        /// the panel says so rather than listing anything.
        /// </summary>
        public bool Licensed { get; set; } = true;

        /// <summary>
        /// False when notifications have been turned off on this screen alone. The panel then
        /// says the notifications are disabled rather than pretending the inbox is empty, so
        /// a silent screen is not misread as one that merely has no alerts to show.
        /// </summary>
        public bool NotificationsEnabled { get; set; } = true;

        /// <summary>Panel visibility configured in Settings.</summary>
        public bool ShowOnHomePage { get; set; } = true;
        /// <summary>
        /// Each page's visibility is set separately, and both default to shown.
        /// </summary>
        public bool ShowOnRoomPage { get; set; } = true;

        /// <summary>
        /// False by default, which leaves the messages in list order.
        /// </summary>
        public bool SortByLevel { get; set; }

        public IList<InboxMessage> Messages { get; set; } = new List<InboxMessage>();
    }
}
