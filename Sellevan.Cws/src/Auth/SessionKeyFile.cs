using System.IO;
using System.Security.Cryptography;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// The HMAC key behind the session cookies, held as a 32-byte file rather than in memory.
    /// </summary>
    /// <remarks>
    /// Held in a file so that it survives a restart, which would otherwise sign everyone out.
    ///
    /// <para>
    /// Removing the key is a way to invalidate every session at once.
    /// </para>
    /// </remarks>
    public static class SessionKeyFile
    {
        public const int KeyLength = 32;

        public static byte[] LoadOrCreate(string path)
        {
            // A bare file name has no folder part, and no folder is created for it.
            var folder = Path.GetDirectoryName(path);

            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Up to 20 attempts 50 ms apart, about a second, before giving up on reading the key.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                var existing = TryRead(path);

                if (existing != null)
                {
                    return existing;
                }

                if (!File.Exists(path))
                {
                    var fresh = new byte[KeyLength];

                    using (var rng = new RNGCryptoServiceProvider())
                    {
                        rng.GetBytes(fresh);
                    }

                    // A create that fails because the file exists means another process wrote the key
                    // first, so both sign and check against the same one.
                    try
                    {
                        // CreateNew fails if the file already exists, so two processes racing here
                        // end up with a single key.
                        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                        {
                            stream.Write(fresh, 0, fresh.Length);
                        }

                        return fresh;
                    }
                    catch (IOException)
                    {
                        // Another process won the race - read theirs on the next attempt.
                    }
                }

                // A key that exists but cannot be read right now may be being written - wait, and read it.
                System.Threading.Thread.Sleep(50);
            }

            // Tried for a while and never read: write a fresh key over it.
            var memory = new byte[KeyLength];

            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(memory);
            }

            // This overwrite may replace a key another process already uses, signing out sessions
            // made with it.
            File.WriteAllBytes(path, memory);

            return memory;
        }

        private static byte[] TryRead(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                var bytes = File.ReadAllBytes(path);

                // A file shorter than 32 bytes counts as unreadable; a longer one is used whole as
                // the key.
                return bytes.Length >= KeyLength ? bytes : null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
