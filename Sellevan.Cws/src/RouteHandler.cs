using System;
using System.Text.RegularExpressions;
using Sellevan.Cws.Auth;
using Sellevan.Cws.Interfaces;

namespace Sellevan.Cws
{
    /// <summary>
    /// Maps a URL pattern to the handler that answers it, and to the access the CALLER has to hold to reach
    /// it.
    /// </summary>
    public class RouteHandler
    {
        /// <summary>The caller has to be signed in.</summary>
        public RouteHandler(string url, Action<IHttpCwsRequest, IHttpCwsResponse> handler)
            : this(url, handler, RouteAccess.Session)
        {
        }

        /// <summary>
        /// The access decides how RouteGate treats the route; the one-argument constructor uses
        /// Session.
        /// </summary>
        public RouteHandler(string url, Action<IHttpCwsRequest, IHttpCwsResponse> handler, RouteAccess access)
        {
            Url = url;
            Access = access;
            RoutePattern = BuildRegexPattern(url);
            Handler = handler;
        }

        public string Url { get; }
        public Regex RoutePattern { get; }
        public RouteAccess Access { get; }
        public Action<IHttpCwsRequest, IHttpCwsResponse> Handler { get; }

        private static Regex BuildRegexPattern(string url)
        {
            // Each "{name}" segment becomes a named group matching one path segment; example
            // "/users/{id}" becomes "^/users/(?<id>[^/]+)$".
            const string namedGroupToken = @"\{([^/]+)\}";
            const string namedGroupRegex = "(?<$1>[^/]+)";

            // The URL is otherwise used as a regular expression, so a "." or "?" in it keeps its
            // regex meaning.
            var pattern = "^" + url + "$";

            return new Regex(Regex.Replace(pattern, namedGroupToken, namedGroupRegex));
        }
    }
}
