namespace Sellevan.Notifications.Engine.Delivery
{
    /// <summary>
    /// The kinds of outward destination.
    /// </summary>
    public enum ChannelKind { Email, Pushover, Webhook, Ntfy }
}
