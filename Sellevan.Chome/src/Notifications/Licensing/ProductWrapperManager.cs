using System.Linq;
using Crestron.SimplSharp;
using CrestronIO = Crestron.SimplSharp.CrestronIO;
using Sellevan.Core.Utils;
using Sellevan.LicenceMicroService;
using Sellevan.Cws.Interfaces;
using Sellevan.Cws.Auth;
using Sellevan.Crestron.Cws;
using Sellevan.Licencing.Common.Models;
using Sellevan.Logging.Abstractions;
using Sellevan.LicencingServer.Client;
using Sellevan.Chome.Notifications;
using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Sellevan.Chome.Notifications.Licensing
{
    /// <summary>
    /// Publishes the licence-status Product Wrapper for this driver and lists the driver's apps.
    ///
    /// It builds the links to the Product Wrapper page and to the driver's configuration app,
    /// constructs the ProductWrapperComponent, registers the wrapper's entry in the
    /// SELLEVAN.Products listing (skipped when the listing folder is absent), and re-links the apps
    /// when the CWS security settings change.
    ///
    /// Everything is best-effort: a failed deploy is recorded in State and LastError.
    /// </summary>
    public class ProductWrapperManager : IDisposable
    {
        private readonly ILog _log;
        private readonly string _instanceId;
        private readonly CwsController _cwsController;
        private bool _deployed;
        private ProductWrapperComponent _productWrapper;

        /// <summary>Component instance id of the Product Wrapper page.</summary>
        private const string ComponentInstanceId = "1";

        /// <summary>Product-wrapper component, set once deployed — re-linked on settings change.</summary>
        private Component _wrapperComponent;

        /// <summary>Configuration app component, set once deployed — re-linked on settings change.</summary>
        private Component _setupComponent;

        /// <summary>Path of the SELLEVAN.Products listing JSON file, once written — reused on re-register so a settings change overwrites it rather than adding another file.</summary>
        private string _componentJsonPath;

        /// <summary>Handler added to the CWS controller's security-settings event (removed on Dispose).</summary>
        private Action<SecuritySettings> _settingsChanged;

        /// <summary>Set by Dispose — re-link callbacks already queued must no-op.</summary>
        private bool _disposed;

        /// <summary>
        /// Serialises relinks against Dispose.
        /// </summary>
        private readonly object _relinkLock = new object();

        /// <summary>Creates the manager for the given CWS instance.</summary>
        public ProductWrapperManager(ILog log, string instanceId, CwsController cwsController)
        {
            _log = log ?? new CrestronConsoleLog();
            _instanceId = instanceId;
            _cwsController = cwsController;
        }

        /// <summary>URL of the Product Wrapper page (null until deployed).</summary>
        public string ProductAppUrl { get; private set; }

        /// <summary>URL of this driver's configuration app (null until deployed).</summary>
        public string SetupAppUrl { get; private set; }

        /// <summary>
        /// Deploy state: no CWS controller | constructing ProductWrapperComponent | deployed | failed.
        /// </summary>
        public string State { get; private set; }

        /// <summary>
        /// Why the deploy failed, or null.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Link to the Product Wrapper page.
        /// </summary>
        public string BuildAppUrl()
        {
            return BuildComponentUrl("SELLEVAN.ProductWrapper", ComponentInstanceId);
        }

        /// <summary>
        /// Link to this driver's configuration app.
        /// </summary>
        public string BuildSetupAppUrl()
        {
            return BuildComponentUrl(AppDeployer.ComponentId, AppDeployer.ComponentInstanceId);
        }

        /// <summary>Composes a component link on this processor's LAN address, following the CWS scheme.</summary>
        private string BuildComponentUrl(string componentId, string componentInstanceId)
        {
            var ipAddress = GetIpAddressString();
            var useHttp = LinksUseHttp();
            return (useHttp ? "http://" : "https://")
                   + ipAddress
                   + CrestronFileHelperClass.BaseWebRoute
                   + "Components/" + componentId + "/index.html"
                   + "?apiHost=" + ipAddress
                   + "&apiPath=cws/" + _instanceId
                   + "&componentInstanceID=" + componentInstanceId
                   + (useHttp ? "&secure=false&" : "&");
        }

        /// <summary>Whether component links should be composed as http:// (tracks the CWS AllowHttp setting).</summary>
        private bool LinksUseHttp()
        {
            try
            {
                return CwsController.ReadSecuritySettings(_instanceId).AllowHttp;
            }
            catch (Exception)
            {
                // No cached/default settings — fall back to the secure link.
                return false;
            }
        }

        /// <summary>Starts the deploy once, on a worker thread.</summary>
        public void Deploy(LicencingServerClient client, Action<string> onDeployed = null)
        {
            if (_deployed)
            {
                return;
            }
            _deployed = true;

            Task.Run(() => DeployCore(client, onDeployed));
        }

        /// <summary>
        /// The deploy body: builds the component listing, constructs the Product Wrapper,
        /// registers its listing JSON and subscribes to security-settings changes. Never throws.
        /// </summary>
        private void DeployCore(LicencingServerClient client, Action<string> onDeployed)
        {
            try
            {
                if (_cwsController == null)
                {
                    State = "no CWS controller";
                    CrestronConsole.PrintLine("[Notifications] Product wrapper deploy skipped — no CWS controller.");
                    return;
                }

                var httpClient = new SellevanHttpClient();
                var executingAssembly = Assembly.GetExecutingAssembly();
                var versionAttribute = (AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(executingAssembly, typeof(AssemblyFileVersionAttribute));
                var fileVersion = versionAttribute != null && !string.IsNullOrEmpty(versionAttribute.Version)
                    ? versionAttribute.Version
                    : executingAssembly.GetName().Version.ToString();

                CrestronConsole.PrintLine("[Notifications] Product wrapper deploy starting. runtime="
                                          + CrestronEnvironment.RuntimeEnvironment
                                          + " platform=" + CrestronEnvironment.DevicePlatform
                                          + " instanceId=" + _instanceId + " webPath=" + CrestronFileHelperClass.BaseWebPath);

                // Two entries: the Product Wrapper status page and the driver's configuration app.
                var listOfComponents = new ProductWebComponents { DisplayLicence = true };

                ProductAppUrl = BuildAppUrl();
                _wrapperComponent = new Component
                {
                    Id = "SELLEVAN.ProductWrapper",
                    Name = "SELLEVAN Notifications " + _instanceId,
                    InstanceId = ComponentInstanceId,
                    ButtonName = null,
                    SummaryInfo = null,
                    Url = ProductAppUrl,
                };
                listOfComponents.ComponentList.Add(_wrapperComponent);

                // SELLEVAN.Notifications — this driver's configuration app.
                SetupAppUrl = BuildSetupAppUrl();
                _setupComponent = new Component
                {
                    Id = AppDeployer.ComponentId,
                    Name = "SELLEVAN Notifications",
                    InstanceId = AppDeployer.ComponentInstanceId,
                    ButtonName = "Configure",
                    SummaryInfo = null,
                    Url = SetupAppUrl,
                };
                listOfComponents.ComponentList.Add(_setupComponent);

                State = "constructing ProductWrapperComponent";

                _productWrapper = new ProductWrapperComponent(
                    _instanceId,
                    ComponentInstanceId,
                    client,
                    _cwsController,
                    httpClient,
                    _log.ForContext("ProductWrapper"),
                    listOfComponents,
                    CrestronFileHelperClass.BaseComponentsPath,
                    CrestronFileHelperClass.BaseAssetPath,
                    fileVersion,
                    true);

                RegisterComponentJson(_wrapperComponent);
                // Re-link the apps when the CWS security settings change.
                _settingsChanged = settings =>
                {
                    RelinkApps(onDeployed);
                };
                // Subscribed under the relink lock, and not once Dispose has run.
                lock (_relinkLock)
                {
                    if (!_disposed) { _cwsController.SecuritySettingsChanged += _settingsChanged; }
                }
                if (onDeployed != null) { onDeployed(ProductAppUrl); }

                State = "deployed";
                CrestronConsole.PrintLine("[Notifications] Product wrapper deploy complete. App URL: " + ProductAppUrl);
                CrestronConsole.PrintLine("[Notifications] Setup app (Configure) URL: " + SetupAppUrl);
            }
            catch (Exception ex)
            {
                LastError = ex.GetBaseException().Message;
                State = "failed";
                // A deploy failure must not abort the driver.
                CrestronConsole.PrintLine("[Notifications] Product wrapper deploy failed: " + LastError);
            }
        }

        /// <summary>
        /// Recomputes both app links, updates the components and rewrites the wrapper's listing
        /// JSON — unless the manager has been disposed.
        /// </summary>
        private void RelinkApps(Action<string> onDeployed)
        {
            lock (_relinkLock)
            {
                if (_disposed) { return; }
                RelinkAppsCore(onDeployed);
            }
        }

        /// <summary>Relink body; failures are logged, not thrown.</summary>
        private void RelinkAppsCore(Action<string> onDeployed)
        {
            try
            {
                ProductAppUrl = BuildAppUrl();
                SetupAppUrl = BuildSetupAppUrl();
                if (_wrapperComponent != null)
                {
                    _wrapperComponent.Url = ProductAppUrl;
                    RegisterComponentJson(_wrapperComponent);
                }
                if (_setupComponent != null)
                {
                    _setupComponent.Url = SetupAppUrl;
                }
                if (onDeployed != null) { onDeployed(ProductAppUrl); }
                CrestronConsole.PrintLine("[Notifications] Security settings changed. App URL: " + ProductAppUrl);
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("[Notifications] Relinking the apps failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the component as a numbered JSON file into the SELLEVAN.Products listing folder,
        /// reusing the same file on later calls. Skipped when the folder is absent.
        /// </summary>
        private void RegisterComponentJson(Component component)
        {
            try
            {
                var webRoot = CrestronIO.Path.Combine(CrestronFileHelperClass.BaseWebPath, "Components");
                var outputDir = CrestronIO.Path.Combine(webRoot, "SELLEVAN.ProductsComponent");
                if (!CrestronIO.Directory.Exists(outputDir))
                {
                    CrestronConsole.PrintLine(
                        "[Notifications] Component folder not present; skipping JSON registration: " + outputDir);
                    return;
                }

                // Reuse the same file on re-register (settings change) so the picker reflects the
                // latest URL in place instead of accumulating one file per relink.
                var componentJsonPath = _componentJsonPath;
                if (componentJsonPath == null)
                {
                    var nextNumber = GetNextComponentNumber(outputDir);
                    if (nextNumber == 0)
                    {
                        return; // folder unreadable
                    }
                    componentJsonPath = CrestronIO.Path.Combine(outputDir, nextNumber + ".json");
                }

                System.IO.File.WriteAllText(
                    componentJsonPath,
                    JsonConvert.SerializeObject(component, Formatting.Indented));
                _componentJsonPath = componentJsonPath;
                CrestronConsole.PrintLine("[Notifications] Component JSON written: " + componentJsonPath);
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine(
                    "[Notifications] Component JSON registration error: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Returns the next free number for a JSON file in the products component folder
        /// (max existing numeric name + 1, or 1 when the folder has no numeric files).
        /// Returns 0 when the folder cannot be read.
        /// </summary>
        /// <returns>Number for the next component JSON (e.g. 1 for 1.json).</returns>
        private static int GetNextComponentNumber(string outputDir)
        {
            try
            {
                var numbers = CrestronIO.Directory.GetFiles(outputDir, "*.json")
                    .Select(CrestronIO.Path.GetFileNameWithoutExtension)
                    .Where(IsNumeric)
                    .Select(int.Parse)
                    .ToArray();

                return numbers.Length == 0 ? 1 : numbers.Max() + 1;
            }
            catch (Exception)
            {
                // Folder unreadable: 0 is read as "skip".
                return 0;
            }
        }

        /// <summary>True when the value parses as an integer.</summary>
        private static bool IsNumeric(string value)
        {
            return int.TryParse(value, out var _);
        }

        /// <summary>
        /// Returns the IP address of the LAN ethernet adapter, looked up by adapter type rather
        /// than assuming adapter 0; 127.0.0.1 when it cannot be read.
        /// </summary>
        private static string GetIpAddressString()
        {
            try
            {
                short ethernetAdapterId =
                    CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(
                        EthernetAdapterType.EthernetLANAdapter);
                return CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS, ethernetAdapterId);
            }
            catch
            {
                return "127.0.0.1";
            }
        }

        /// <summary>
        /// Releases the wrapper and unsubscribes the settings handler; later relinks no-op.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribed under the relink lock: relinks never run after Dispose returns
            lock (_relinkLock)
            {
                _disposed = true;
                if (_settingsChanged != null && _cwsController != null) { _cwsController.SecuritySettingsChanged -= _settingsChanged; }

                _settingsChanged = null;
            }

            _productWrapper = null;
        }
    }
}
