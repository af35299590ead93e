/*
 * The four levels a message can carry, from Info to Critical.
 */
namespace Sellevan.Notifications.Engine.Messages
{
    public enum MessageLevel { Info, Notice, Warning, Critical }
}
