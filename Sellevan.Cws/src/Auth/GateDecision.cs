namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// The outcome of an access check on a request.
    /// </summary>
    public enum GateDecision
    {
        /// <summary>
        /// Zero value, so an unset or default decision reads as Allow.
        /// </summary>
        Allow,
        SignInRequired,
        Forbidden,
        CrossOrigin
    }
}
