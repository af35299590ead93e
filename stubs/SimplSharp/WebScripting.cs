// Stand-in for the Crestron processor's web server (Crestron.SimplSharp.WebScripting): an
// HttpListener on http://127.0.0.1:<CRESTRON_CWS_PORT>/cws/<path>/, loopback and plain HTTP only.
// Every request for an added route raises ReceivedRequestEvent with a context over the
// listener's request and response. Like the processor's own web server, the same port also
// serves the files of the processor's html folder, $CRESTRON_ROOT/html/, at its root.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Crestron.SimplSharp.WebScripting
{
    public class HttpCwsRoute
    {
        public HttpCwsRoute(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }

    public class HttpCwsRequestEventArgs : EventArgs
    {
        public HttpCwsRequestEventArgs(HttpCwsContext context)
        {
            Context = context;
        }

        public HttpCwsContext Context { get; }
    }

    public class HttpCwsServer : IDisposable
    {
        private static readonly object WebRootLock = new object();
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
        {
            { ".html", "text/html; charset=utf-8" },
            { ".js", "text/javascript; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" },
            { ".json", "application/json; charset=utf-8" },
            { ".svg", "image/svg+xml" },
            { ".png", "image/png" }
        };
        private static HttpListener _webRoot;

        private readonly string _path;
        private readonly List<Regex> _routes = new List<Regex>();
        private HttpListener _listener;

        public HttpCwsServer(string path)
        {
            _path = "/" + path.Trim('/');
        }

        public event EventHandler<HttpCwsRequestEventArgs> ReceivedRequestEvent;

        public void AddRoute(HttpCwsRoute route)
        {
            var pattern = Regex.Replace(Regex.Escape(route.Url.Trim('/')), @"\\\{[^/]+?}", "[^/]+");
            lock (_routes)
            {
                _routes.Add(new Regex("^" + pattern + "$", RegexOptions.IgnoreCase));
            }
        }

        public bool Register()
        {
            ServeWebRoot();
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + CrestronEthernetHelper.WebServerPort + "/cws" + _path + "/");
            _listener.Start();
            _listener.BeginGetContext(Received, _listener);
            return true;
        }

        private void Received(IAsyncResult result)
        {
            var raw = Next(result, Received);
            if (raw == null) return;

            var context = new HttpCwsContext(raw, raw.Request.Url.AbsolutePath.Substring("/cws".Length));
            var route = context.Request.Path.Substring(_path.Length).Trim('/');
            bool known;
            lock (_routes)
            {
                known = _routes.Any(r => r.IsMatch(route));
            }
            try
            {
                if (known)
                {
                    ReceivedRequestEvent?.Invoke(this, new HttpCwsRequestEventArgs(context));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            finally
            {
                context.Response.End();
            }
        }

        // The request that has come, with the listener already waiting for the next; null once stopped.
        private static HttpListenerContext Next(IAsyncResult result, AsyncCallback callback)
        {
            var listener = (HttpListener)result.AsyncState;
            try
            {
                var context = listener.EndGetContext(result);
                listener.BeginGetContext(callback, listener);
                return context;
            }
            catch (Exception)
            {
                return null; // stopped
            }
        }

        // One listener for the html folder, shared by every CWS server on the port; the longer
        // /cws/<path>/ prefixes take their own requests.
        private static void ServeWebRoot()
        {
            lock (WebRootLock)
            {
                if (_webRoot != null) return;
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + CrestronEthernetHelper.WebServerPort + "/");
                listener.Start();
                listener.BeginGetContext(ServeFile, listener);
                _webRoot = listener;
            }
        }

        private static void ServeFile(IAsyncResult result)
        {
            var context = Next(result, ServeFile);
            if (context == null) return;

            var response = new HttpCwsResponse(context.Response);
            try
            {
                var root = Path.Combine(CrestronIO.Directory.GetApplicationRootDirectory(), "html");
                var file = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (context.Request.HttpMethod == "GET" && File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    response.ContentType = ContentTypes.TryGetValue(Path.GetExtension(file).ToLowerInvariant(), out var type)
                        ? type
                        : "application/octet-stream";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            finally
            {
                response.End();
            }
        }

        public void Dispose()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null && listener.IsListening)
            {
                listener.Close();
            }
        }
    }

    public class HttpCwsContext
    {
        public HttpCwsContext(HttpListenerContext context, string path)
        {
            Request = new HttpCwsRequest(context.Request, path);
            Response = new HttpCwsResponse(context.Response);
        }

        public HttpCwsRequest Request { get; }
        public HttpCwsResponse Response { get; }
    }

    public class HttpCwsRequest
    {
        private readonly HttpListenerRequest _request;

        public HttpCwsRequest(HttpListenerRequest request, string path)
        {
            _request = request;
            Path = path;
            Cookies = new HttpCwsCookieCollection(request.Cookies);
        }

        /// <summary>The path below /cws, starting with the server's own path.</summary>
        public string Path { get; }
        public string HttpMethod => _request.HttpMethod;
        public Uri Url => _request.Url;
        public NameValueCollection Headers => _request.Headers;
        public HttpCwsCookieCollection Cookies { get; }
        public string UserHostAddress => _request.RemoteEndPoint.Address.ToString();
        public string UserHostName => _request.UserHostName;
        /// <summary>
        /// Always false, as this stub serves plain HTTP only; on the processor an HTTPS request
        /// reports true.
        /// </summary>
        public bool IsSecureConnection => false;
        public string ContentType => _request.ContentType;
        public Encoding ContentEncoding => _request.ContentEncoding;
        public Stream InputStream => _request.InputStream;
    }

    public class HttpCwsResponse
    {
        private readonly HttpListenerResponse _response;
        private bool _ended;

        public HttpCwsResponse(HttpListenerResponse response)
        {
            _response = response;
        }

        public int StatusCode
        {
            get => _response.StatusCode;
            set => _response.StatusCode = value;
        }

        public string StatusDescription
        {
            get => _response.StatusDescription;
            set => _response.StatusDescription = value;
        }

        public string ContentType
        {
            get => _response.ContentType;
            set => _response.ContentType = value;
        }

        public WebHeaderCollection Headers => _response.Headers;

        public Stream OutputStream => _response.OutputStream;

        public void Clear()
        {
        }

        public void ClearHeaders()
        {
            _response.Headers.Clear();
        }

        public void Write(string content, bool endOfResponse)
        {
            var bytes = Encoding.UTF8.GetBytes(content ?? string.Empty);
            _response.OutputStream.Write(bytes, 0, bytes.Length);
            if (endOfResponse)
            {
                End();
            }
        }

        public void End()
        {
            if (_ended) return;
            _ended = true;
            try
            {
                _response.Close();
            }
            catch (Exception)
            {
                // The caller has gone.
            }
        }
    }

    public class HttpCwsCookieCollection
    {
        private readonly CookieCollection _cookies;

        public HttpCwsCookieCollection(CookieCollection cookies)
        {
            _cookies = cookies;
        }

        public HttpCwsCookie this[string name]
        {
            get
            {
                var cookie = _cookies[name];
                return cookie == null ? null : new HttpCwsCookie(cookie.Name, cookie.Value);
            }
        }
    }

    public class HttpCwsCookie
    {
        public HttpCwsCookie(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }
}
