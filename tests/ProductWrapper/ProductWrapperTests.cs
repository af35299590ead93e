/*
 * Runs the product wrapper component end to end over loopback HTTP, and separately tests the
 * shared component installer and the version cache. The first test starts a CWS controller under a
 * path unique to the run and logs in as the administrator from Host. It then drives the licence
 * and log-level routes with the session cookie, switching the refusing server between offline and
 * answering to reach each failure path. The installer test edits the installed page and version
 * record between runs to see when files are rewritten and how an old lock is handled. The cache
 * test uses a clock it controls and a fetch it can make fail.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Sellevan.Chome.Deploy;
using Sellevan.Chome.Notifications.Licensing;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.Crestron.Cws;
using Sellevan.Cws.Auth;
using Sellevan.LicenceMicroService;
using Sellevan.Licencing.Common.Models;
using Sellevan.LicencingServer.Client;
using Sellevan.Logging.Abstractions;
using Tests.Licence;
using Xunit;

namespace Tests.ProductWrapper
{
    public class ProductWrapperTests
    {
        /// <summary>
        /// The manifest name of the zip embedded in the assembly that holds
        /// ProductWrapperComponent.
        /// </summary>
        private const string ZipResource = "Sellevan.LicenceMicroService.WebComponent.SELLEVAN.ProductWrapper.zip";

        [Fact]
        public void Job_LicenceAndLoggingRoutesOverHttp()
        {
            // Run plus six more GUID characters keep the controller path and its folders unique
            // across tests.
            var path = "pw" + Host.Run + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Security settings saved before the controller is created allow plain HTTP, which
            // every call in this test uses.
            new SecuritySettings { AllowHttp = true }.Save(SecuritySettings.PathFor(CwsController.AuthFolder, path));
            var controller = new CwsController(path, new CrestronConsoleLog());
            // The licence server starts offline, so the key change and the first deactivation
            // below fail at the transport.
            var server = new RefusingServer { Offline = true };
            var client = new LicencingServerClient(server, LicenceClientTests.NoServer, new CrestronConsoleLog(),
                new SqliteLicenceClientDbFactory(new SqliteInstanceCreator(LicenceClientTests.NewDbFile())), "home.local", "SKU-PW", "OLD-KEY");
            var components = new ProductWebComponents { DisplayLicence = true };
            components.ComponentList.Add(new Component { Id = "SELLEVAN.ProductWrapper", InstanceId = "1", Url = "http://127.0.0.1/x" });
            var log = new CrestronConsoleLog();
            var root = Path.Combine(Host.Root, path);
            // The component is built before Start, and its routes answer under
            // SELLEVAN.ProductWrapper/1/, matching the component id and instance given here.
            new ProductWrapperComponent(path, "1", client, controller, new SellevanHttpClient(), log, components,
                Path.Combine(root, "html"), Path.Combine(root, "assets"), "1.2.3", true);
            controller.Start();
            // The login response sets the session cookie, and only its name=value part, before the
            // first semicolon, is sent back on later calls.
            var cookie = Host.Send("POST", Host.Url(path, "auth/login"), "{\"user\":\"" + Host.Admin + "\",\"password\":\"right\"}")
                .Headers.GetValues("Set-Cookie").GetEnumerator();
            cookie.MoveNext();
            var session = cookie.Current.Split(';')[0];
            Func<string, string, string, JObject> call = (method, route, body) =>
                JObject.Parse(Host.Send(method, Host.Url(path, "SELLEVAN.ProductWrapper/1/" + route), body, session).Text());

            // The summary echoes the SKU, the version passed to the constructor and the component
            // list, and it reports ProductData as JSON null.
            var summary = call("GET", "licence/summary", null)["data"];
            Assert.False((bool)summary["Iset"]);
            Assert.Equal("SKU-PW", (string)summary["ProductId"]);
            Assert.Equal("1.2.3", (string)summary["LoadedVersion"]);
            Assert.Equal("SELLEVAN.ProductWrapper", (string)summary["WebComponents"]["ComponentList"][0]["Id"]);
            Assert.Equal(JTokenType.Null, summary["ProductData"].Type);

            // Changing the key while the server is offline answers 500 with status error and
            // leaves the active key as it was.
            var key = Host.Send("POST", Host.Url(path, "SELLEVAN.ProductWrapper/1/licence/key"), "{\"LicenceKey\":\"NEW-KEY\"}", session);
            Assert.Equal(500, (int)key.StatusCode);
            Assert.Equal("error", (string)JObject.Parse(key.Text())["status"]);
            Assert.Equal("OLD-KEY", client.ActiveLicenceKey);
            Assert.Equal("fail", (string)call("POST", "licence/deactivate", "")["status"]);
            // Once the server answers, deactivation still fails, now with a message saying the
            // server refused it; a GET to lcdlog/start is refused with 405.
            server.Offline = false;
            var refused = call("POST", "licence/deactivate", "");
            Assert.Equal("fail", (string)refused["status"]);
            Assert.Contains("refused the deactivation", (string)refused["data"]);
            Assert.Equal(405, (int)Host.Send("GET", Host.Url(path, "SELLEVAN.ProductWrapper/1/lcdlog/start"), null, session).StatusCode);

            // Starting the log sets the level to Verbose; a period of 2 starts a timer, and
            // cancelling it stops the timer and puts the level back to Fatal.
            call("POST", "lcdlog/start", "");
            Assert.Equal(LogEventLevel.Verbose, log.LogLevel);
            call("POST", "lcdlog/period/2", "");
            Assert.True((bool)call("GET", "lcdlog", null)["data"]["LogTimerRunning"]);
            call("POST", "lcdlog/period/cancel", "");
            Assert.False((bool)call("GET", "lcdlog", null)["data"]["LogTimerRunning"]);
            Assert.Equal(LogEventLevel.Fatal, log.LogLevel);
            // A very small period runs out almost at once, so the level is polled for up to ten
            // seconds until it is back at Fatal.
            call("POST", "lcdlog/period/0.000001", "");
            Assert.True(SpinWait.SpinUntil(() => log.LogLevel == LogEventLevel.Fatal, TimeSpan.FromSeconds(10)));
            call("POST", "lcdlog/stop", "");
            Assert.False((bool)call("GET", "lcdlog", null)["data"]["LogTimerRunning"]);

        }

        [Fact]
        public void Installer_NewerOnly_AndBreaksAStaleLock()
        {
            // A fresh folder under Host.Root on each run keeps out install and lock files from
            // earlier tests.
            var root = Path.Combine(Host.Root, "install-" + Guid.NewGuid().ToString("N"));
            var components = Path.Combine(root, "Components");
            var messages = new System.Collections.Generic.List<string>();
            // Install unpacks the embedded zip into Components, writes a version record in the
            // page's folder and reports progress through messages.Add; it returns true in every
            // case below.
            Func<bool> install = () => SharedComponentInstaller.Install(typeof(ProductWrapperComponent).Assembly, ZipResource,
                "SELLEVAN.ProductWrapper", components, Path.Combine(root, "assets"), root, "test", messages.Add);
            var page = Path.Combine(components, "SELLEVAN.ProductWrapper", "index.html");
            var record = Path.Combine(components, "SELLEVAN.ProductWrapper", "SELLEVAN.ProductWrapper.driver-install.json");

            Assert.True(install());
            Assert.Contains("apiHost", File.ReadAllText(page));
            Assert.Contains("\"Version\": \"1.0.0\"", File.ReadAllText(record));

            // A record claiming 9.0, newer than the packaged 1.0.0, makes the installer leave the
            // files alone, so the edited page survives.
            File.WriteAllText(page, "kept");
            File.WriteAllText(record, "{\"Version\": \"9.0\"}");
            Assert.True(install());
            Assert.Equal("kept", File.ReadAllText(page));

            // With an older record the installer runs again: a lock file five minutes old is
            // treated as stale and removed with a message, and the page is restored.
            File.WriteAllText(record, "{\"Version\": \"0.9\"}");
            var lockFile = Path.Combine(root, "SELLEVAN.ProductWrapper.install.lock");
            File.WriteAllText(lockFile, "gone");
            File.SetLastWriteTimeUtc(lockFile, DateTime.UtcNow.AddMinutes(-5));
            Assert.True(install());
            Assert.Contains("apiHost", File.ReadAllText(page));
            Assert.False(File.Exists(lockFile));
            Assert.Contains(messages, m => m.Contains("removing an install lock"));
        }

        [Fact]
        public void VersionInfoCache_KeepsTheLastGoodValueAfterAFailedFetch()
        {
            // The cache reads this local through a delegate, so the test can move time forward
            // without waiting.
            var now = DateTime.UtcNow;
            var fail = false;
            var good = new VersionViewModel { UpdateData = new VersionMessageViewModel { NewVersion = "2.0" } };
            Exception seen = null;
            // Moving the clock seven hours, past the six-hour span, makes the next Get start a new
            // fetch.
            var cache = new VersionInfoCache(
                () => fail ? Task.FromException<VersionViewModel>(new InvalidOperationException("down")) : Task.FromResult(good),
                e => seen = e, TimeSpan.FromHours(6), TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(5), () => now);
            Assert.Same(good, cache.Get());
            fail = true;
            now = now.AddHours(7);
            // When that fetch fails, Get still returns the last good value, and the exception goes
            // to the error callback instead of the caller.
            Assert.Same(good, cache.Get());
            Assert.True(SpinWait.SpinUntil(() => seen != null, TimeSpan.FromSeconds(5)));
            Assert.Same(good, cache.Get());
        }
    }
}
