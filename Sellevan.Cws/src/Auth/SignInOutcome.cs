namespace Sellevan.Cws.Auth
{
    /// <summary>The result of a sign-in attempt.</summary>
    public enum SignInOutcome
    {
        /// <summary>Credentials verified.</summary>
        SignedIn,

        /// <summary>The request was malformed.</summary>
        BadRequest,

        /// <summary>The credentials were rejected.</summary>
        Invalid,

        /// <summary>The caller is not allowed to sign in.</summary>
        NotAllowed,

        /// <summary>The request arrived over plain HTTP.</summary>
        HttpsRequired,

        /// <summary>The account is throttled.</summary>
        Locked,

        /// <summary>Sign-in is busy.</summary>
        Busy,

        /// <summary>Sign-in is unavailable.</summary>
        Unavailable
    }
}
