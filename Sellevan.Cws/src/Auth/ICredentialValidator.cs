namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// Verifies a claimed account/password.
    /// </summary>
    public interface ICredentialValidator
    {
        /// <summary>Validate <paramref name="user"/>/<paramref name="password"/>.</summary>
        CredentialCheck Validate(string user, string password);
    }
}
