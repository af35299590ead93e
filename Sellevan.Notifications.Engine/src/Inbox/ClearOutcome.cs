namespace Sellevan.Notifications.Engine.Inbox
{
    public enum ClearOutcome
    {
        /// <summary>
        /// The message was removed.
        /// </summary>
        Cleared,
        /// <summary>No message with that id.</summary>
        NotFound,
        /// <summary>The message is protected and no code was given.</summary>
        NeedsCode,
        /// <summary>The code given was not the installer's protected code.</summary>
        WrongCode,
        /// <summary>The message is protected and the installer has not set a code.</summary>
        NoCodeSet,
    }
}
