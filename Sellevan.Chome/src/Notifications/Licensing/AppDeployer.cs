using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Crestron.SimplSharp;

namespace Sellevan.Chome.Notifications.Licensing
{
    /// <summary>
    /// Extracts the driver's embedded configuration app to the processor's CWS component and
    /// asset folders, and installs the shared Product Wrapper through the shared component
    /// installer. Runs once per process.
    /// </summary>
    public static class AppDeployer
    {
        private const string LogPrefix = "[Notifications] ";

        // Component id and instance of this driver's configuration app.
        public const string ComponentId       = "SELLEVAN.Notifications";
        public const string ComponentInstanceId     = "2";
        public const string RoutePrefix             = ComponentId + "/" + ComponentInstanceId + "/";

        // Embedded app zip inside this driver assembly.
        private const string EmbeddedZipName         = "Sellevan.Chome.Notifications.WebComponent.SELLEVAN.Notifications.zip";

        private const string ProductWrapperComponentId = "SELLEVAN.ProductWrapper";
        private const string ProductWrapperZipName      = "Sellevan.LicenceMicroService.WebComponent.SELLEVAN.ProductWrapper.zip";

        private static readonly object DeployLock = new object();
        private static bool _deployed;

        public static void Deploy()
        {
            lock (DeployLock)
            {
                if (_deployed) { return; }

                // The driver's own configuration app, carried by this driver.
                DeployComponent(typeof(AppDeployer).Assembly, EmbeddedZipName, ComponentId);

                // The shared Product Wrapper is installed through the shared component installer.
                Sellevan.Chome.Deploy.SharedComponentInstaller.Install(
                    typeof(ProductWebComponents).Assembly,
                    ProductWrapperZipName,
                    ProductWrapperComponentId,
                    Path.Combine(CrestronFileHelperClass.BaseComponentsPath, "Components"),
                    Path.Combine(CrestronFileHelperClass.BaseAssetPath, "assets"),
                    CrestronFileHelperClass.BaseComponentsPath,
                    ComponentId,
                    message => CrestronConsole.PrintLine(LogPrefix + message));

                _deployed = true;
            }
        }

        /// <summary>
        /// Extracts one app's embedded zip: its '_next' folder goes to the component's asset
        /// folder, every other folder and root-level file to the component folder.
        /// </summary>
        /// <param name="assembly">The driver assembly that embeds the resource.</param>
        /// <param name="resourceName">Fully-qualified embedded-resource name of the app zip.</param>
        /// <param name="componentId">The app's CWS component id.</param>
        private static void DeployComponent(Assembly assembly, string resourceName, string componentId)
        {
            try
            {
                var componentDir = Path.Combine(
                    Path.Combine(CrestronFileHelperClass.BaseComponentsPath, "Components"), componentId);
                var assetDir = Path.Combine(
                    Path.Combine(CrestronFileHelperClass.BaseAssetPath, "assets"), componentId);
                var stagingDir   = Path.Combine(CrestronFileHelperClass.BaseComponentsPath, componentId + "_staging");
                var zipPath      = Path.Combine(CrestronFileHelperClass.BaseComponentsPath, componentId + ".zip");

                if (!WriteEmbeddedZip(assembly, resourceName, zipPath))
                {
                    return;
                }

                Reset(stagingDir);
                Reset(componentDir);
                Reset(assetDir);

                var result = CrestronZIP.Unzip(zipPath, stagingDir);
                if (result != CrestronZIP.ResultCode.ZR_OK)
                {
                    CrestronConsole.PrintLine(LogPrefix + "Could not extract " + componentId + ": " + result);
                    return;
                }

                foreach (var dir in Directory.GetDirectories(stagingDir))
                {
                    var name = Path.GetFileName(dir);
                    if (string.Equals(name, "_next", StringComparison.OrdinalIgnoreCase))
                    {
                        CopyTree(dir, Path.Combine(assetDir, "_next"));       // -> .../assets/<id>/_next/
                    }
                    else
                    {
                        CopyTree(dir, Path.Combine(componentDir, name));      // -> .../Components/<id>/<name>/
                    }
                }

                // Any root-level files land in the component root.
                foreach (var file in Directory.GetFiles(stagingDir))
                {
                    File.Copy(file, Path.Combine(componentDir, Path.GetFileName(file)), true);
                }

                CrestronConsole.PrintLine(LogPrefix + componentId + " deployed. page=" + componentDir + " assets=" + assetDir);
                Cleanup(stagingDir);
                Cleanup(zipPath);
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine(LogPrefix + componentId + " deploy failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>Deletes then recreates a directory (clean slate for a deploy).</summary>
        /// <param name="directory">Directory to recreate.</param>
        private static void Reset(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine(LogPrefix + "Could not clear " + directory + ": " + ex.GetBaseException().Message);
            }
            Directory.CreateDirectory(directory);
        }

        /// <summary>Recursively copies a directory tree.</summary>
        /// <param name="source">Source directory.</param>
        /// <param name="destination">Destination directory (created if missing).</param>
        private static void CopyTree(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(source))
            {
                CopyTree(dir, Path.Combine(destination, Path.GetFileName(dir)));
            }
        }

        /// <summary>Best-effort delete of a file or directory (ignores failures).</summary>
        /// <param name="path">File or directory to remove.</param>
        private static void Cleanup(string path)
        {
            try
            {
                if (Directory.Exists(path)) { Directory.Delete(path, true); }
                else if (File.Exists(path)) { File.Delete(path); }
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>Writes an embedded zip resource out to a .zip file on disk.</summary>
        /// <param name="assembly">Assembly containing the embedded resource.</param>
        /// <param name="resourceName">Fully-qualified embedded-resource name.</param>
        /// <param name="zipPath">Destination .zip path (directories created if missing).</param>
        /// <returns>false when the embedded resource is missing.</returns>
        private static bool WriteEmbeddedZip(Assembly assembly, string resourceName, string zipPath)
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    CrestronConsole.PrintLine(LogPrefix + "Embedded app '" + resourceName
                        + "' not found in " + assembly.GetName().Name
                        + ". Resources present: " + string.Join(", ", assembly.GetManifestResourceNames()));
                    return false;
                }

                var dir = Path.GetDirectoryName(zipPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Stream straight to the file rather than buffering the zip in memory.
                using (var output = File.Create(zipPath))
                {
                    stream.CopyTo(output);
                }
            }

            return true;
        }
    }
}
