using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Delivery
{
    /// <summary>Sends an email, and nothing else about one.</summary>
    public interface IMailTransport
    {
        /// <summary>
        /// Failures are reported only as exceptions, because the method returns nothing.
        /// </summary>
        void Send(SmtpSettings smtp, OutgoingEmail email);
    }
}
