/*
 * Repairs a deserialised NotificationSettings in place so that other code can walk it without null
 * checks. Missing sub-objects and lists get fresh defaults, null list entries are dropped, and a
 * blank email provider becomes SMTP, while values such as counts, ports and inbox size are left as
 * they are.
 */
using System.Collections.Generic;
namespace Sellevan.Notifications.Engine.Settings
{
    public static class SettingsNormaliser
    {
        /// <summary>
        /// Returns the same instance it was given, already mutated, so running it twice changes
        /// nothing further. When settings is null, a new default instance is returned instead and
        /// the caller's own reference stays null.
        /// </summary>
        public static NotificationSettings Normalise(NotificationSettings settings)
        {
            if (settings == null)
            {
                return new NotificationSettings();
            }
            if (settings.Smtp == null)
            {
                settings.Smtp = new SmtpSettings();
            }
            if (settings.SendGrid == null)
            {
                settings.SendGrid = new SendGridSettings();
            }
            if (settings.Pushover == null)
            {
                settings.Pushover = new PushoverSettings();
            }
            if (settings.Inbox == null)
            {
                settings.Inbox = new InboxSettings();
            }
            if (string.IsNullOrWhiteSpace(settings.EmailProvider))
            {
                settings.EmailProvider = NotificationSettings.EmailBySmtp;
            }
            if (settings.Recipients == null)
            {
                settings.Recipients = new List<Recipient>();
            }
            if (settings.Endpoints == null)
            {
                settings.Endpoints = new List<Endpoint>();
            }
            if (settings.Templates == null)
            {
                settings.Templates = new List<Template>();
            }
            // Null entries are removed before the loops below, which dereference every item.
            settings.Recipients.RemoveAll(r => r == null);
            settings.Endpoints.RemoveAll(e => e == null);
            settings.Templates.RemoveAll(t => t == null);
            foreach (Recipient recipient in settings.Recipients)
            {
                if (recipient.QuietHours == null)
                {
                    recipient.QuietHours = new QuietHours();
                }
            }
            foreach (Endpoint endpoint in settings.Endpoints)
            {
                if (endpoint.QuietHours == null)
                {
                    endpoint.QuietHours = new QuietHours();
                }
                if (endpoint.Headers == null)
                {
                    endpoint.Headers = new List<Header>();
                }
                // Dropped per endpoint so that header lookups by name, as in MergeSecrets, can
                // read each header's Name.
                endpoint.Headers.RemoveAll(h => h == null);
            }
            foreach (Template template in settings.Templates)
            {
                if (template.RecipientIds == null)
                {
                    template.RecipientIds = new List<string>();
                }
                if (template.EndpointIds == null)
                {
                    template.EndpointIds = new List<string>();
                }
                if (template.Actions == null)
                {
                    template.Actions = new List<TemplateAction>();
                }
                // Null actions are removed so that code copying or reading actions, such as Copy,
                // can access each action's fields.
                template.Actions.RemoveAll(a => a == null);
            }
            return settings;
        }
    }
}
