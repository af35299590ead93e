using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// Signs and reads the cookie that stands for a signed-in person.
    /// </summary>
    /// <remarks>
    /// The payload is only SIGNED here, not encrypted - so it must not carry anything a browser should not
    /// be able to read back out of its own storage.
    /// </remarks>
    public class SessionToken
    {
        private const string Version = "v1";

        private readonly byte[] _key;

        public SessionToken(byte[] key)
        {
            // Shorter keys are refused so every cookie's HMAC uses at least 256 bits of key.
            if (key == null || key.Length < 32)
            {
                throw new ArgumentException("The session key must be at least 32 bytes.");
            }

            _key = key;
        }

        /// <summary>The cookie value for these claims.</summary>
        public string Sign(SessionClaims claims)
        {
            var payload = new Payload
            {
                User = claims.User,
                Access = claims.Access,
                IssuedAt = ToUnix(claims.IssuedAt),
                LastSeen = ToUnix(claims.LastSeen)
            };

            // The token is "v1.<payload>.<mac>", and the MAC covers the version and payload
            // together.
            var body = Version + "." + Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));

            return body + "." + Base64Url(Mac(body));
        }

        /// <summary>
        /// The claims in a cookie value, or <c>null</c> when it is absent, malformed, or not signed with
        /// this module's key.
        /// </summary>
        public SessionClaims Read(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            var parts = token.Split('.');

            // A different version prefix is refused outright, so changing the format invalidates
            // older cookies.
            if (parts.Length != 3 || parts[0] != Version)
            {
                return null;
            }

            byte[] signature, payload;

            try
            {
                signature = FromBase64Url(parts[2]);
                payload = FromBase64Url(parts[1]);
            }
            catch (FormatException)
            {
                return null;
            }

            // The signature is checked before the payload is parsed, so unsigned JSON is never
            // deserialized.
            if (!FixedTimeEquals(signature, Mac(parts[0] + "." + parts[1])))
            {
                return null;
            }

            try
            {
                var data = JsonConvert.DeserializeObject<Payload>(Encoding.UTF8.GetString(payload));

                // A valid signature with no user name still gives no session.
                if (data == null || string.IsNullOrEmpty(data.User))
                {
                    return null;
                }

                return new SessionClaims(data.User, data.Access, FromUnix(data.IssuedAt), FromUnix(data.LastSeen));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private byte[] Mac(string body)
        {
            using (var hmac = new HMACSHA256(_key))
            {
                // The body is base64url and version text, so ASCII encoding loses nothing.
                return hmac.ComputeHash(Encoding.ASCII.GetBytes(body));
            }
        }

        // Compares without stopping at the first byte that differs, so that the time a rejection takes
        // says nothing about how close a forged signature came.
        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            // Length differences return early; only content comparison is constant time, and the
            // MAC length is fixed anyway.
            if (a.Length != b.Length)
            {
                return false;
            }

            var diff = 0;

            for (var i = 0; i < a.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }

            return diff == 0;
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            var normal = text.Replace('-', '+').Replace('_', '/');

            // Base64url drops padding; a remainder of 2 or 3 gets "==" or "=", and a remainder of
            // 1 can never be valid and throws.
            switch (normal.Length % 4)
            {
                case 2:

                    normal += "==";
                    break;

                case 3:

                    normal += "=";
                    break;
            }

            return Convert.FromBase64String(normal);
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static long ToUnix(DateTime time)
        {
            // Whole seconds only, so a claim read back may be up to a second earlier than the one
            // signed.
            return (long)(time.ToUniversalTime() - Epoch).TotalSeconds;
        }

        private static DateTime FromUnix(long seconds)
        {
            return Epoch.AddSeconds(seconds);
        }

        private class Payload
        {
            [JsonProperty("u")]
            public string User { get; set; }

            [JsonProperty("a")]
            public string Access { get; set; }

            [JsonProperty("iat")]
            public long IssuedAt { get; set; }

            [JsonProperty("lst")]
            public long LastSeen { get; set; }
        }
    }
}
