/*
 * Builds the XML panel definition from an InboxPanelModel: a tile, three layouts (message list,
 * open message, settings) and the confirmation alerts. Build appends every fragment in a fixed
 * order to one StringBuilder, and each layout helper places its controls between a paired Open and
 * Close call. Only the message list is written from the model. Whatever changes with the open
 * message appears as {name} placeholders taken from Bindings, and the buttons send strings from
 * Commands, so the two sides must use the same names. Text taken from messages goes through Escape
 * before it enters the markup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Sellevan.Notifications.Engine.Messages;

namespace Sellevan.Notifications.Engine.Inbox
{
    /// <summary>
    /// The inbox panel definition, built from the store's state.
    /// </summary>
    public static class InboxPanel
    {
        /// <summary>The layouts, so the driver can show them.</summary>
        public const string InboxPage = "InboxPage";
        public const string MessagePage = "MessagePage";
        public const string SettingsPage = "SettingsPage";

        /// <summary>The action buttons available on the open-message page.</summary>
        public const int ActionSlots = 3;

        /* The names shared between the panel and the driver. */
        public static class Bindings
        {
            /// <summary>
            /// Each name appears in the markup inside braces, for example {inboxStatus}, and the
            /// panel replaces it with the value supplied under that name.
            /// </summary>
            public const string Status = "inboxStatus";
            public const string TileIcon = "tileIcon";
            public const string OpenSubject = "openSubject";
            public const string OpenBody = "openBody";
            public const string OpenMeta = "openMeta";
            public const string OpenProtected = "openProtected";
            public const string OpenClearable = "openClearable";
            public const string OpenCleared = "openCleared";
            public const string ClearCode = "clearCode";
            public const string ClearCodeError = "clearCodeError";
            public const string ClearCodeErrorShown = "clearCodeErrorShown";
            public const string SortByLevel = "sortByLevel";

            /// <summary>
            /// Slots are numbered from 1 to ActionSlots, so ActLabel(2) gives "act2Label". Each
            /// slot has a Direct flag and an Ask flag, one for each of its two buttons.
            /// </summary>
            public static string ActLabel(int slot) { return "act" + slot + "Label"; }
            public static string ActConfirm(int slot) { return "act" + slot + "Confirm"; }
            public static string ActDirect(int slot) { return "act" + slot + "Direct"; }
            public static string ActAsk(int slot) { return "act" + slot + "Ask"; }
        }

        /// <summary>The commands the panel sends.</summary>
        public static class Commands
        {
            /// <summary>
            /// Open(42) gives "open42", with the id formatted in the invariant culture. RunAct(3)
            /// gives "runAct3".
            /// </summary>
            public const string OpenPrefix = "open";   /* open<id> */
            public const string RunActPrefix = "runAct"; /* runAct1 .. runAct3 */
            public const string ClearOpen = "clearOpen";
            public const string MarkAllRead = "markAllRead";
            public const string ClearAll = "clearAll";

            public static string Open(int id) { return OpenPrefix + id.ToString(CultureInfo.InvariantCulture); }
            public static string RunAct(int slot) { return RunActPrefix + slot; }
        }

        /* A message id appears as an attribute; collecting them by XML would be heavier than a pattern. */
        private static readonly Regex IdAttribute = new Regex(" id=\"(?<id>[^\"]+)\"");

        /// <summary>The panel definition for the current state.</summary>
        public static string Build(InboxPanelModel model)
        {
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.AppendLine("<uidefinition>");
            xml.AppendLine("  <version ver=\"1.0\" />");
            // The tile takes its icon and status from bindings, and pressing it shows InboxPage.
            // XmlBool writes the flags as "#true" or "#false".
            xml.AppendLine("  <tile icon=\"{" + Bindings.TileIcon + "}\" status=\"{" + Bindings.Status + "}\""
                + " showinhomepage=\"" + XmlBool(model.ShowOnHomePage) + "\" showinroompage=\"" + XmlBool(model.ShowOnRoomPage)
                + "\" navigation=\"show:" + InboxPage + "\" />");
            xml.AppendLine("  <layouts>");
            // The order of the layouts here is their order in the output. Each helper must close
            // the layout it opens, or the XML is left unbalanced.
            List(xml, model);
            MessageDetail(xml);
            Settings(xml);
            xml.AppendLine("  </layouts>");
            xml.AppendLine("  <alerts>");
            xml.AppendLine("    <confirmation id=\"confirmClearAll\" messagelabel=\"Clear every message except protected ones?\""
                + " cancelbuttonlabel=\"Cancel\" proceedbuttonlabel=\"Clear\" proceedaction=\"command:" + Commands.ClearAll + "\" />");
            // Each slot gets a confirmation whose text is the action's Confirm binding and whose
            // proceed button carries the action's label. Proceeding sends the same runAct command
            // as the slot's direct button.
            for (int slot = 1; slot <= ActionSlots; slot += 1)
            {
                xml.AppendLine("    <confirmation id=\"confirmAct" + slot + "\" messagelabel=\"{" + Bindings.ActConfirm(slot) + "}\""
                    + " cancelbuttonlabel=\"Cancel\" proceedbuttonlabel=\"{" + Bindings.ActLabel(slot) + "}\""
                    + " proceedaction=\"command:" + Commands.RunAct(slot) + "\" />");
            }
            xml.AppendLine("  </alerts>");
            xml.AppendLine("</uidefinition>");
            return xml.ToString();
        }

        private static void List(StringBuilder xml, InboxPanelModel model)
        {
            Open(xml, InboxPage, "Messages", true);
            // The licence and "off" notices sit above the list and do not replace it, so messages
            // are still listed underneath.
            if (!model.Licensed)
            {
                xml.AppendLine("        <textdisplay id=\"licenceText\" title=\"Not licensed\""
                    + " line1label=\"Enter a licence key in the driver configuration. Nothing is sent until then.\" />");
            }
            else if (!model.NotificationsEnabled)
            {
                xml.AppendLine("        <textdisplay id=\"offText\" title=\"Notifications are off\""
                    + " line1label=\"Nothing is sent or added here until they are turned on again.\" />");
            }
            // Order returns a new list, so sorting never reorders the store's own list.
            IList<InboxMessage> ordered = Order(model);
            if (ordered.Count == 0)
            {
                xml.AppendLine("        <textdisplay id=\"noMessages\" title=\"No messages\" line1label=\"New messages appear here.\" />");
            }
            else
            {
                // For 3 messages with 1 unread the subheader reads "3 messages, 1 unread". For a
                // single read message it reads "1 message".
                int unread = ordered.Count(m => !m.Read);
                xml.AppendLine("        <subheader id=\"shMessages\" label=\"" + Escape(Plural(ordered.Count, "message")
                    + (unread > 0 ? ", " + unread + " unread" : "")) + "\" />");
                foreach (InboxMessage row in ordered)
                {
                    // The control id is "row" plus the message id, which the store keeps unique.
                    // The button sends open<id> and shows MessagePage in the same press.
                    xml.AppendLine("        <button id=\"row" + row.Id + "\" icon=\"" + RowIcon(row)
                        + "\" label=\"" + Escape(RowLabel(row)) + "\""
                        + " action=\"command:" + Commands.Open(row.Id) + "\" navigation=\"show:" + MessagePage + "\" />");
                }
                xml.AppendLine("        <subheader id=\"shTools\" label=\"Inbox\" />");
                // "Mark all read" appears only when it would change something.
                if (unread > 0)
                {
                    xml.AppendLine("        <button id=\"markAllReadButton\" icon=\"#icCheckmark\" label=\"Mark all read\""
                        + " action=\"command:" + Commands.MarkAllRead + "\" />");
                }
                // ClearAll keeps protected messages, so the button is offered only when at least
                // one message can be removed. It opens the confirmation alert instead of sending
                // the command directly.
                if (ordered.Any(m => !m.Protected))
                {
                    xml.AppendLine("        <button id=\"clearAllButton\" icon=\"#icTrash\" label=\"Clear all\""
                        + " navigation=\"showalert:confirmClearAll\" />");
                }
            }
            // The Settings button is written in every case, even when there are no messages.
            xml.AppendLine("        <button id=\"openSettings\" icon=\"#icFineTuneRegular\" label=\"Settings\""
                + " navigation=\"show:" + SettingsPage + "\" />");
            Close(xml);
        }

        private static void MessageDetail(StringBuilder xml)
        {
            // This page uses no model data. Its subject, body, buttons and visibility all come
            // from bindings set for whichever message is open.
            Open(xml, MessagePage, "Message", false);
            xml.AppendLine("        <textdisplay id=\"msgText\" title=\"{" + Bindings.OpenSubject + "}\""
                + " line1label=\"{" + Bindings.OpenBody + "}\" line2label=\"{" + Bindings.OpenMeta + "}\" />");
            // Each slot has two buttons with the same label. The driver's Direct or Ask flag
            // decides which one is visible: one runs the action at once, the other opens
            // confirmAct<slot>.
            for (int slot = 1; slot <= ActionSlots; slot += 1)
            {
                xml.AppendLine("        <button id=\"act" + slot + "\" icon=\"#icPlay\" label=\"{" + Bindings.ActLabel(slot) + "}\""
                    + " visible=\"{" + Bindings.ActDirect(slot) + "}\" action=\"command:" + Commands.RunAct(slot) + "\" />");
                xml.AppendLine("        <button id=\"act" + slot + "ask\" icon=\"#icPlay\" label=\"{" + Bindings.ActLabel(slot) + "}\""
                    + " visible=\"{" + Bindings.ActAsk(slot) + "}\" navigation=\"showalert:confirmAct" + slot + "\" />");
            }
            // Clearing sends clearOpen and goes back to the list in the same press.
            xml.AppendLine("        <button id=\"clearOpenButton\" icon=\"#icTrash\" label=\"Clear this message\""
                + " visible=\"{" + Bindings.OpenClearable + "}\" action=\"command:" + Commands.ClearOpen + "\" navigation=\"back\" />");
            // The code entry is shown only for a protected message. Input is obscured and limited
            // to digits.
            xml.AppendLine("        <textentry id=\"clearCodeEntry\" label=\"Code to clear this message\""
                + " value=\"{" + Bindings.ClearCode + "}\" errortext=\"{" + Bindings.ClearCodeError + "}\""
                + " obscureinput=\"#true\" numericinputonly=\"#true\" visible=\"{" + Bindings.OpenProtected + "}\" />");
            xml.AppendLine("        <textdisplay id=\"clearCodeMessage\" title=\"{" + Bindings.ClearCodeError + "}\""
                + " visible=\"{" + Bindings.ClearCodeErrorShown + "}\" />");
            xml.AppendLine("        <button id=\"backAfterClear\" icon=\"#icCheckmark\" label=\"Back to messages\""
                + " visible=\"{" + Bindings.OpenCleared + "}\" navigation=\"back\" />");
            Close(xml);
        }

        private static void Settings(StringBuilder xml)
        {
            Open(xml, SettingsPage, "Settings", false);
            xml.AppendLine("        <checkbox id=\"sortByLevelBox\" label=\"Most important first\""
                + " secondarylabel=\"Otherwise the newest message is at the top\" value=\"{" + Bindings.SortByLevel + "}\" />");
            Close(xml);
        }

        /// <summary>Messages in the order they are shown.</summary>
        public static IList<InboxMessage> Order(InboxPanelModel model)
        {
            // A null message list is treated as empty. Without sorting, rows keep the store's
            // order, which InboxStore keeps newest first.
            IList<InboxMessage> messages = model.Messages ?? new List<InboxMessage>();
            if (!model.SortByLevel)
            {
                return messages.ToList();
            }
            /* Importance first, then the newer within a level. */
            return messages
                .OrderByDescending(m => LevelRank(m.Level))
                .ThenByDescending(m => m.Time)
                .ThenByDescending(m => m.Id)
                .ToList();
        }

        /// <summary>The label of one row.</summary>
        public static string RowLabel(InboxMessage row)
        {
            // A blank subject falls back to the first line of the body, limited to 60 characters.
            string subject = string.IsNullOrWhiteSpace(row.Subject) ? FirstLine(row.Body) : row.Subject.Trim();
            // Unread rows start with a bullet. An unread "Door open" received today at 14:05 reads
            // "• Door open   14:05".
            return (row.Read ? "" : "• ") + subject + "   " + When(row.Time);
        }

        /// <summary>The secondary line of the open message.</summary>
        public static string Meta(InboxMessage message)
        {
            // A null or empty level is shown as "info". The first letter is capitalised, so
            // "warning" becomes "Warning, " followed by the day, date and time.
            string level = string.IsNullOrEmpty(message.Level) ? "info" : message.Level;
            return char.ToUpperInvariant(level[0]) + level.Substring(1) + ", "
                + message.Time.ToString("ddd d MMM HH:mm", CultureInfo.InvariantCulture)
                + (message.Protected ? ". Protected: clearing it needs the code." : "");
        }

        /// <summary>A row's icon, which flags protected messages.</summary>
        public static string RowIcon(InboxMessage row)
        {
            // The protected check comes first, so a protected message shows the lock icon whatever
            // its level.
            if (row.Protected)
            {
                return "#icLocksOn";
            }
            switch (row.Level)
            {
                case "critical": return "#icGenericSecurity";
                case "warning": return "#icAlertRegular";
                case "notice": return "#icStarOn";
                default: return "#icInfo";
            }
        }

        /// <summary>The tile icon: the highest-level unread message wins.</summary>
        public static string TileIcon(MessageLevel? highestUnread)
        {
            // No unread message gives the checkmark icon. Any level other than Critical or Warning
            // gives the info icon.
            if (highestUnread == MessageLevel.Critical) return "#icGenericSecurity";
            if (highestUnread == MessageLevel.Warning) return "#icAlertRegular";
            return highestUnread == null ? "#icCheckmark" : "#icInfo";
        }

        /// <summary>Ids that appear more than once, which must not happen.</summary>
        public static IList<string> DuplicateIds(string xml)
        {
            // Collects every value matched by the id pattern and returns each value found more
            // than once, listing it only once.
            return IdAttribute.Matches(xml).Cast<Match>().Select(m => m.Groups["id"].Value)
                .GroupBy(id => id).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        }

        private static string When(DateTime time)
        {
            // A time from today shows only "HH:mm". A date after the day exactly seven days ago
            // shows "ddd HH:mm", and a date on that day or earlier shows "d MMM". The comparison
            // uses local time.
            DateTime today = DateTime.Now.Date;
            if (time.Date == today)
            {
                return time.ToString("HH:mm", CultureInfo.InvariantCulture);
            }
            return time.Date > today.AddDays(-7)
                ? time.ToString("ddd HH:mm", CultureInfo.InvariantCulture)
                : time.ToString("d MMM", CultureInfo.InvariantCulture);
        }

        private static string FirstLine(string text)
        {
            text = (text ?? string.Empty).Trim();
            // The text is trimmed and cut at the first CR or LF. A line over 60 characters keeps
            // 57 of them plus "...", which makes 60. Null gives an empty string.
            int breakPosition = text.IndexOfAny(new[] { '\r', '\n' });
            string line = breakPosition < 0 ? text : text.Substring(0, breakPosition);
            return line.Length <= 60 ? line : line.Substring(0, 57) + "...";
        }

        private static string Plural(int count, string word)
        {
            // Plural(1, "message") gives "1 message". Plural(0, "message") gives "0 messages".
            return count + " " + word + (count == 1 ? "" : "s");
        }

        private static int LevelRank(string level)
        {
            MessageLevel parsed;
            // A level that is null or fails to parse gets rank 0.
            return MessageLevels.TryParse(level, out parsed) ? (int)parsed : 0;
        }

        private static string XmlBool(bool value)
        {
            return value ? "#true" : "#false";
        }

        private static void Open(StringBuilder xml, string id, string title, bool isDefault)
        {
            // The title is escaped and the id is written as given, so ids must contain only
            // characters that are safe in an XML attribute.
            xml.AppendLine("    <layout id=\"" + id + "\" title=\"" + Escape(title) + "\" isdefaultlayout=\"" + XmlBool(isDefault) + "\">");
            xml.AppendLine("      <controls>");
        }

        private static void Close(StringBuilder xml)
        {
            xml.AppendLine("      </controls>");
            xml.AppendLine("    </layout>");
        }

        /// <summary>Make text safe inside XML and inside labels that are expanded by the panel.</summary>
        public static string Escape(string value)
        {
            // Null or empty input gives an empty string, so callers can pass optional fields
            // straight in.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            StringBuilder result = new StringBuilder(value.Length + 16);
            foreach (char letter in value)
            {
                switch (letter)
                {
                   /* { and } open and close the panel's expressions, so they are swapped for parentheses. */
                    case '{': result.Append('('); break;
                    case '}': result.Append(')'); break;
                    // These five characters become XML entities, so the text cannot end an
                    // attribute value or start a tag.
                    case '&': result.Append("&amp;"); break;
                    case '<': result.Append("&lt;"); break;
                    case '>': result.Append("&gt;"); break;
                    case '"': result.Append("&quot;"); break;
                    case '\'': result.Append("&apos;"); break;
                    // Tab and line breaks become spaces, because every label is written as a
                    // single attribute.
                    case '\t':
                    case '\n':
                    case '\r':
                        result.Append(' ');
                        break;
                    default:
                        // Any other control character below a space is dropped.
                        if (letter >= ' ' || letter == '\x0085')
                        {
                            result.Append(letter);
                        }
                        break;
                }
            }
            return result.ToString();
        }
    }
}
