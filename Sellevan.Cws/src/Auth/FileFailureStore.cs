/*
 * Keeps each account's run of failed sign-ins in its own small file, holding the last failure's
 * time in Unix seconds and the count. Every query reads both the file and an in-memory store, then
 * takes the later time and the larger count, so a failure that could not be written still counts.
 * Recording drops whichever side is older than the window, writes the next count to the file, and
 * uses memory only when that write fails. Each write also prunes expired files and holds the
 * folder to a cap.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// Failed sign-ins, one small file per account, so that a module restart does not clear the count and
    /// give the password another round of guesses.
    /// </summary>
    public class FileFailureStore : IFailureStore
    {
        private readonly string _folder;
        private readonly TimeSpan _keepFor;
        /// <summary>
        /// This is the cap on live files; a new account beyond it is counted in memory.
        /// </summary>
        private readonly int _maxFiles;

        // Holds the count where the folder cannot be written, so that every guess does not begin a fresh
        // count - which would be no limit at all.
        private readonly MemoryFailureStore _memory;

        public FileFailureStore(string folder, TimeSpan? keepFor = null, int maxFiles = 200)
        {
            _folder = folder;
            _keepFor = keepFor ?? new SessionPolicy().FailureWindow;
            _maxFiles = maxFiles;
            // The fallback uses the same window, so both sides forget a failure at the same age.
            _memory = new MemoryFailureStore(keepFor: _keepFor);
        }

        public DateTime? LastFailure(string account)
        {
            // When both sides hold a time, the later one is returned, and a tie goes to the file.
            var recorded = Read(PathFor(account))?.Time;
            var inMemory = _memory.LastFailure(account);

            if (inMemory == null)
            {
                return recorded;
            }

            if (recorded != null && recorded >= inMemory)
            {
                return recorded;
            }

            return inMemory;
        }

        public int FailureCount(string account)
        {
            var recorded = Read(PathFor(account));

            // Neither count is checked against the window here; SignInService compares LastFailure
            // with its window first.
            return Math.Max(recorded == null ? 0 : recorded.Count, _memory.FailureCount(account));
        }

        public void RecordFailure(string account, DateTime time)
        {
            var path = PathFor(account);
            var recorded = Read(path);
            var inMemory = _memory.LastFailure(account);
            // A side's count carries on only if its last failure is inside the window. With 30
            // minutes and a file saying 2 at 10:00, a failure at 10:20 writes 3, but one at 10:45
            // writes 1.
            var before = Math.Max(
                recorded != null && recorded.Time >= time - _keepFor ? recorded.Count : 0,
                inMemory != null && inMemory.Value >= time - _keepFor ? _memory.FailureCount(account) : 0);

            // Memory is cleared first, so an older memory count cannot outweigh the file once the
            // write succeeds.
            _memory.Clear(account);

            if (!WriteFile(path, time, before + 1))
            {
                // Memory was just cleared, so it ends up holding before + 1, the count the file
                // would have held.
                _memory.RecordFailure(account, time, before);
            }
        }

        /// <summary>
        /// Writes the count, and never at the cost of keeping more than <c>_maxFiles</c>.
        /// </summary>
        /// <remarks>
        /// A new account once the folder is full is handed back to memory - replacing an account already on
        /// file costs nothing.
        /// </remarks>
        private bool WriteFile(string path, DateTime time, int count)
        {
            try
            {
                Directory.CreateDirectory(_folder);
                // Live files are counted while those older than the window are deleted; a file
                // that cannot be read is kept and counted.
                var held = 0;

                foreach (var file in Directory.GetFiles(_folder))
                {
                    var expired = Read(file);

                    if (expired != null && expired.Time < time - _keepFor)
                    {
                        DeleteQuietly(file);
                        continue;
                    }

                    held++;
                }

                // Only a new account is refused when the folder is full: an account that already
                // has a file is still rewritten.
                if (held >= _maxFiles && !File.Exists(path))
                {
                    return false;
                }

                var seconds = (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

                // The file holds the seconds, one space, then the count, which is the shape Read
                // splits on.
                File.WriteAllText(path, string.Concat(
                    seconds.ToString(CultureInfo.InvariantCulture),
                    " ",
                    count.ToString(CultureInfo.InvariantCulture)));

                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public void Clear(string account)
        {
            _memory.Clear(account);

            try
            {
                var path = PathFor(account);

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
                // Gone already, or another process holds the file.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static FailureRecord Read(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                // An empty file or an unparsable time gives null, which counts as no failure on
                // file.
                var parts = File.ReadAllText(path).Trim().Split(' ');

                if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
                {
                    return null;
                }

                int count;

                if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1)
                {
                    // A missing or mangled count is one failure.
                    count = 1;
                }

                return new FailureRecord(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds), count);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// The account's UTF-8 bytes are hashed with SHA-256 into 64 lowercase hex characters, so
        /// any name becomes a fixed-length file name with no path characters.
        /// </summary>
        private string PathFor(string account)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(account));
                var text = new StringBuilder(hash.Length * 2);

                foreach (var b in hash)
                {
                    text.Append(b.ToString("x2"));
                }

                return Path.Combine(_folder, text.ToString());
            }
        }
    }
}
