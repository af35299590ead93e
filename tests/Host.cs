/*
 * Supplies shared settings and a blocking HTTP helper for the tests that talk to a live CWS
 * controller. The static constructor runs once, on the first use of any Host member. It picks a
 * port, writes the accounts file and sets the three environment variables, so these values exist
 * only once Host has been touched. Send and Text wrap one shared HttpClient and wait for the
 * response.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace Tests
{
    /// <summary>
    /// The settings the host stand-ins read, set once for the test run: a free CWS port on
    /// loopback, an accounts file and a processor root in a temporary folder.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Eight hex characters from a new GUID make user names and folders unique to this run.
        /// </summary>
        public static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "crestron-" + Run);
        public static readonly int Port;

        /// <summary>
        /// Binding to port 0 lets the system choose a free loopback port, and the listener is
        /// stopped at once so a controller can bind that port later.
        /// </summary>
        static Host()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(Root);
            var accounts = Path.Combine(Root, "accounts.json");
            // Three accounts share one password: an administrator, a user in group Other and a
            // user in a second named group, each with Run appended to the name.
            File.WriteAllText(accounts, "[" +
                "{\"user\":\"admin" + Run + "\",\"password\":\"right\",\"access\":\"Administrator\",\"groups\":[]}," +
                "{\"user\":\"guest" + Run + "\",\"password\":\"right\",\"access\":\"User\",\"groups\":[\"Other\"]}," +
                "{\"user\":\"member" + Run + "\",\"password\":\"right\",\"access\":\"User\",\"groups\":[\"SELLEVAN\"]}]");
            Environment.SetEnvironmentVariable("CRESTRON_CWS_PORT", Port.ToString());
            Environment.SetEnvironmentVariable("CRESTRON_ACCOUNTS", accounts);
            Environment.SetEnvironmentVariable("CRESTRON_ROOT", Root);
        }

        public static string Admin => "admin" + Run;

        public static string Url(string cwsPath, string route)
        {
            return "http://127.0.0.1:" + Port + "/cws/" + cwsPath + "/" + route;
        }

        /// <summary>
        /// Cookies and redirects are off, so tests see Set-Cookie headers and redirect statuses as
        /// returned and pass the session cookie by hand.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });

        /// <summary>
        /// Body, cookie and origin are added only when given, and the call blocks on the
        /// asynchronous send.
        /// </summary>
        public static HttpResponseMessage Send(string method, string url, string body = null, string cookie = null, string origin = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (cookie != null) request.Headers.Add("Cookie", cookie);
            if (origin != null) request.Headers.Add("Origin", origin);
            return Client.SendAsync(request).GetAwaiter().GetResult();
        }

        public static string Text(this HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
