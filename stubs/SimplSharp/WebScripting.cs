// Stand-in for the Crestron processor's web server (Crestron.SimplSharp.WebScripting): an
// HttpListener on http://127.0.0.1:<CRESTRON_CWS_PORT>/cws/<path>/, loopback and plain HTTP only.
// Every request for an added route raises ReceivedRequestEvent with a context over the
// listener's request and response.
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
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + CrestronEthernetHelper.WebServerPort + "/cws" + _path + "/");
            _listener.Start();
            _listener.BeginGetContext(Received, _listener);
            return true;
        }

        private void Received(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext raw;
            try
            {
                raw = listener.EndGetContext(result);
                listener.BeginGetContext(Received, listener);
            }
            catch (Exception)
            {
                return; // stopped
            }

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
