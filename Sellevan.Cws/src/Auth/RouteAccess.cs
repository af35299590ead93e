namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// Declares who may invoke an HTTP handler.
    /// </summary>
    public enum RouteAccess
    {
        /// <summary>Requires a valid session.</summary>
        Session,

        /// <summary>Requires a valid token.</summary>
        Token,

        /// <summary>Loopback caller only.</summary>
        Loopback,

        /// <summary>Allowed even from a non-loopback caller.</summary>
        Public
    }
}
