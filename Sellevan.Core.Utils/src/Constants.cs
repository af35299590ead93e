using System;
using System.Security.Cryptography;

namespace Sellevan.Core.Utils
{
    public static class Constants
    {
        // The real keys are the licence server's secrets and are not in these sources. Each key is
        // drawn at random when the process starts, so no hash or key made outside the running
        // process passes the licence client's hash checks.
        public static readonly string SecretKey1 = RandomKey();
        public static readonly string SecretKey2 = RandomKey();
        public static readonly string SecretKey3 = RandomKey();

        private static string RandomKey()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }
    }
}
