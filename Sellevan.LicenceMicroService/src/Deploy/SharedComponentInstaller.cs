/*
 * Copies a zipped web component embedded in an assembly into a page folder and an asset folder,
 * but only when the version embedded beside the zip is newer than the one recorded on disk.
 * Install reads the embedded version and checks the on-disk record. It then takes a file lock in
 * the work folder and checks again, after which Replace stages, extracts and copies the files
 * before writing the version and install-record files. The lock is a file created exclusively:
 * TakeLock polls for it, and BreakStaleLock clears one whose write time is over two minutes old.
 * Failures are logged through the supplied callback rather than thrown.
 */
using Crestron.SimplSharp;
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Sellevan.Chome.Deploy
{
    /// <summary>
    /// Puts a shared component embedded in a driver assembly onto disk.
    ///
    /// Several drivers may carry the same component, so whichever one starts
    /// first puts the files down. The others see that the component is already at
    /// least as new and leave it as it is. Only a strictly newer component
    /// replaces what is there.
    /// </summary>
    public static class SharedComponentInstaller
    {
        private const string VersionFileSuffix = ".version.json";
        /// <summary>
        /// The install record is the file IsCurrent reads, and together with index.html it marks a
        /// completed install.
        /// </summary>
        private const string InstallRecordSuffix = ".driver-install.json";
        private const string IndexFile = "index.html";
        private const string AssetFolder = "_next";

        /// <summary>
        /// A lock whose last write time is older than this is treated as abandoned. It is longer
        /// than LockWait, so a lock written just as a driver starts waiting cannot turn stale
        /// before that driver gives up.
        /// </summary>
        private static readonly TimeSpan StaleLock = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Captures the first quoted value of a "version" key in any letter case, so it reads both
        /// the embedded version file and the install record, whose key is "Version".
        /// </summary>
        private static readonly Regex VersionPattern = new Regex("\"version\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);

        /// <summary>
        /// Installs the embedded component when this assembly is ahead of what is
        /// on disk.
        /// </summary>
        public static bool Install(Assembly assembly, string zipResource, string componentId,
            string componentsRoot, string assetsRoot, string workRoot, string owner,
            Action<string> log)
        {
            try
            {
                // The version resource sits beside the zip: "Pages.Widget.zip" becomes
                // "Pages.Widget.version.json", and a name without the .zip ending just gets the
                // suffix appended.
                var versionResource = zipResource.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    ? zipResource.Substring(0, zipResource.Length - 4) + VersionFileSuffix
                    : zipResource + VersionFileSuffix;

                string embeddedText;
                // A missing resource, no version key, or text that Version cannot parse (such as
                // "1.2-beta") all give null here, and nothing is installed.
                var embedded = ParseVersion(ReadResource(assembly, versionResource), out embeddedText);
                if (embedded == null)
                {
                    log(componentId + ": no readable version in '" + versionResource + "', so it was not installed.");
                    return false;
                }

                var pagePath = Path.Combine(componentsRoot, componentId);
                var assetPath = Path.Combine(assetsRoot, componentId);
                var versionPath = Path.Combine(pagePath, componentId + VersionFileSuffix);
                var recordPath = Path.Combine(pagePath, componentId + InstallRecordSuffix);

                string installedText;
                // The first check runs without the lock, so drivers that find the component
                // already current never touch the lock file.
                if (IsCurrent(pagePath, recordPath, embedded, out installedText))
                {
                    log(componentId + " " + installedText + " is installed; this driver carries " + embeddedText + ". Left as it is.");
                    return true;
                }

                var lockPath = Path.Combine(workRoot, componentId + ".install.lock");

                // ownLock stays false when TakeLock lets the install proceed without a lock, so
                // the finally block only deletes a lock this call created.
                bool ownLock;
                if (!TakeLock(lockPath, owner, componentId, log, out ownLock))
                {
                    return false;
                }

                try
                {
                    // Checked again under the lock, because another driver may have finished
                    // installing while this one waited.
                    if (IsCurrent(pagePath, recordPath, embedded, out installedText))
                    {
                        log(componentId + " " + installedText + " was installed by another driver. Left as it is.");
                        return true;
                    }

                    Replace(assembly, zipResource, componentId, pagePath, assetPath,
                        versionPath, recordPath, embeddedText, workRoot, owner, log);

                    log(componentId + " " + embeddedText + " installed (was " + installedText + ").");
                    return true;
                }
                finally
                {
                    if (ownLock)
                    {
                        Delete(lockPath);
                    }
                }
            }
            catch (Exception error)
            {
                // Files already copied stay in place. Because the install record is written last,
                // the next run still sees the old version and tries again.
                log(componentId + " install failed: " + error.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>True when the installed copy is at least as new as this assembly.</summary>
        private static bool IsCurrent(string pagePath, string recordPath, Version embedded, out string installed)
        {
            installed = "nothing recorded";

            // Both index.html and the record must exist; without either, the component counts as
            // absent and is reinstalled.
            if (!File.Exists(Path.Combine(pagePath, IndexFile))
                || !File.Exists(recordPath))
            {
                return false;
            }

            string installedText;
            var onDisk = ParseVersion(File.ReadAllText(recordPath), out installedText);
            if (onDisk == null)
            {
                installed = "an unreadable version";
                return false;
            }

            installed = installedText;
            // Version ranks unset parts below zero, so a record of 1.2 is older than an embedded
            // 1.2.0 and triggers a reinstall, while 1.3 against 1.2.9 counts as current.
            return onDisk.CompareTo(embedded) >= 0;
        }

        private static void Replace(Assembly assembly, string zipResource, string componentId,
            string pagePath, string assetPath, string versionPath, string recordPath,
            string versionText, string workRoot, string owner, Action<string> log)
        {
            // The staging folder and zip are named per owner, so two drivers installing the same
            // component never share a staging area. Leftovers from an earlier run are cleared
            // first.
            var stagePath = Path.Combine(workRoot, componentId + "_staging_" + owner);
            var stageZip = stagePath + ".zip";

            Delete(stagePath);
            Delete(stageZip);

            try
            {
                using (var embedded = assembly.GetManifestResourceStream(zipResource))
                {
                    if (embedded == null)
                    {
                        throw new InvalidOperationException("embedded zip '" + zipResource + "' not found");
                    }

                    Directory.CreateDirectory(workRoot);
                    using (var output = File.Create(stageZip))
                    {
                        embedded.CopyTo(output);
                    }
                }

                Directory.CreateDirectory(stagePath);
                // Any result other than ZR_OK stops the install before a single file reaches the
                // page or asset folders.
                var extracted = CrestronZIP.Unzip(stageZip, stagePath);
                if (extracted != CrestronZIP.ResultCode.ZR_OK)
                {
                    throw new InvalidOperationException("could not extract the zip: " + extracted);
                }

                Directory.CreateDirectory(pagePath);
                Directory.CreateDirectory(assetPath);

                // The static asset folder goes under the asset root.
                foreach (var folder in Directory.GetDirectories(stagePath))
                {
                    if (string.Equals(Path.GetFileName(folder), AssetFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        CopyTree(folder, Path.Combine(assetPath, AssetFolder));
                    }
                }

                // The rest of the page sits beside index.html; files the zip
                // leaves out stay as the existing copy holds them.
                foreach (var folder in Directory.GetDirectories(stagePath))
                {
                    var name = Path.GetFileName(folder);
                    if (!string.Equals(name, AssetFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        CopyTree(folder, Path.Combine(pagePath, name));
                    }
                }

                // Top-level files other than index.html are copied now and overwrite files of the
                // same name.
                foreach (var file in Directory.GetFiles(stagePath))
                {
                    if (!string.Equals(Path.GetFileName(file), IndexFile, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(file, Path.Combine(pagePath, Path.GetFileName(file)), true);
                    }
                }

                // The page last, so it never refers to an asset that is not there yet.
                var page = Path.Combine(stagePath, IndexFile);
                if (File.Exists(page))
                {
                    File.Copy(page, Path.Combine(pagePath, IndexFile), true);
                }

                File.WriteAllText(versionPath, "{\n  \"Name\": \"" + componentId + "\",\n  \"Version\": \"" + versionText + "\"\n}");
                // The record is written after every copy, so it names the new version only once
                // all files are in place, and it is what IsCurrent reads on later runs.
                File.WriteAllText(recordPath,
                    "{\n  \"Name\": \"" + componentId + "\",\n  \"Version\": \"" + versionText + "\",\n  \"InstalledBy\": \"" + owner
                    + "\",\n  \"InstalledUtc\": \"" + DateTime.UtcNow.ToString("o") + "\"\n}");
            }
            finally
            {
                // Staging is removed whether or not the copy succeeded. Delete ignores errors, so
                // this cleanup cannot replace the exception that ended the try.
                Delete(stagePath);
                Delete(stageZip);
            }
        }

        /// <summary>
        /// Takes the folder-wide install lock. Returns false when another driver
        /// is still installing.
        /// </summary>
        private static bool TakeLock(string lockPath, string owner, string componentId, Action<string> log, out bool ownLock)
        {
            ownLock = false;

            // Waiting is bounded by LockWait, with a poll every 500 ms.
            var deadline = DateTime.UtcNow + LockWait;
            var announced = false;

            while (true)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(lockPath));
                    // CreateNew fails when the file already exists, which makes creating it the
                    // single step that grants the lock. The content records who took it and when.
                    using (var stream = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(owner + " " + DateTime.UtcNow.ToString("o"));
                    }

                    ownLock = true;
                    if (announced)
                    {
                        log(componentId + ": got the install lock after waiting.");
                    }

                    return true;
                }
                catch (IOException) when (File.Exists(lockPath))
                {
                    // Reached only for an IOException while the lock file exists. An IOException
                    // with no lock file present falls to the general handler below.
                    DateTime written;
                    try
                    {
                        written = File.GetLastWriteTimeUtc(lockPath);
                    }
                    catch
                    {
                        // If the age cannot be read, the lock is treated as just written, so a
                        // failed read never breaks it.
                        written = DateTime.UtcNow;
                    }

                    if (DateTime.UtcNow - written > StaleLock)
                    {
                        BreakStaleLock(lockPath, owner, componentId, written, log);
                        // Retry at once, since the lock may now be free or already taken by
                        // another driver.
                        continue;
                    }

                    if (DateTime.UtcNow > deadline)
                    {
                        log(componentId + ": another driver is still installing after " + ((int)LockWait.TotalSeconds) + " s. Left as it is.");
                        return false;
                    }

                    // The wait is logged once per call, not on every poll.
                    if (!announced)
                    {
                        log(componentId + ": another driver is installing it. Waiting.");
                    }

                    announced = true;
                    Thread.Sleep(500);
                }
                catch (Exception error)
                {
                    log(componentId + ": could not create the install lock (" + error.GetBaseException().Message + "). Installing without it.");
                    // Returns true with ownLock false, so the caller installs but will not delete
                    // a lock it did not create.
                    return true;
                }
            }
        }

        /// <summary>
        /// Deletes a lock nobody answered for. Takes it out of the way first, so a
        /// driver that timed out here cannot remove a lock another has just made.
        /// </summary>
        private static void BreakStaleLock(string lockPath, string owner, string componentId, DateTime written, Action<string> log)
        {
            // Ticks make the claimed name unique per attempt, so two drivers breaking the same
            // lock move it to different names and only one Move can succeed.
            var claimed = lockPath + ".stale-" + owner + "-" + DateTime.UtcNow.Ticks;

            try
            {
                File.Move(lockPath, claimed);
            }
            catch (Exception)
            {
                // The move fails when another driver already claimed or removed the lock; the
                // caller then retries CreateNew.
                return;
            }

            // The age is checked on the claimed file, so a lock that is not
            // stale after all is put back.
            DateTime claimedWritten;
            try
            {
                claimedWritten = File.GetLastWriteTimeUtc(claimed);
            }
            catch
            {
                // Falls back to the age the caller saw.
                claimedWritten = written;
            }

            if (DateTime.UtcNow - claimedWritten > StaleLock)
            {
                log(componentId + ": removing an install lock left from " + claimedWritten.ToString("o") + ".");
                Delete(claimed);
                return;
            }

            try
            {
                // A lock that turned out fresh is put back. If its name has been taken by then,
                // the claimed copy is dropped.
                File.Move(claimed, lockPath);
            }
            catch (Exception)
            {
                Delete(claimed);
            }
        }

        /// <summary>Reads major.minor[.build[.revision]] from a small version file.</summary>
        private static Version ParseVersion(string json, out string text)
        {
            text = null;
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            var match = VersionPattern.Match(json);
            if (!match.Success)
            {
                return null;
            }

            // Trimmed before parsing, so spaces inside the quotes are accepted.
            text = match.Groups[1].Value.Trim();
            Version parsed;
            return Version.TryParse(text, out parsed) ? parsed : null;
        }

        private static string ReadResource(Assembly assembly, string name)
        {
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    // A missing resource gives null, which ParseVersion turns into a null version.
                    return null;
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Merges recursively into the destination: files are overwritten and nothing already there
        /// is removed.
        /// </summary>
        private static void CopyTree(string source, string destination)
        {
            Directory.CreateDirectory(destination);

            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            }

            foreach (var folder in Directory.GetDirectories(source))
            {
                CopyTree(folder, Path.Combine(destination, Path.GetFileName(folder)));
            }
        }

        /// <summary>
        /// Removes a folder with all its contents, or a single file, and swallows any error, so it
        /// can run in finally blocks and on paths that may not exist.
        /// </summary>
        private static void Delete(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
