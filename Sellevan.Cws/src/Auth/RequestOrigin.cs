using System;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// Whether a request came from the same place it is being sent to.
    /// </summary>
    /// <remarks>
    /// Browsers add an <c>Origin</c> header to every request that changes something and to almost none that
    /// only read - the written form of the principle that a GET must not have side effects. That is what
    /// makes this check workable: it costs a reader nothing, and stops a third-party page whose visitor is
    /// signed in to the SELLEVAN from causing one.
    /// </remarks>
    public static class RequestOrigin
    {
        /// <summary>
        /// True when a request may be served on grounds of where it came from: safe methods always, and any
        /// other method only from an origin in <paramref name="hosts"/>.
        /// </summary>
        public static bool IsAllowed(string method, string origin, string referer, params string[] hosts)
        {
            // GET and HEAD pass whatever their Origin or Referer says.
            if (IsSafe(method))
            {
                return true;
            }

            // A present Origin decides alone; the Referer is then not consulted.
            if (!string.IsNullOrEmpty(origin))
            {
                return Matches(origin, hosts);
            }

            // Some browsers omit Origin on same-origin requests.
            return string.IsNullOrEmpty(referer) || Matches(referer, hosts);
        }

        public static bool IsSafe(string method)
        {
            return string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
                || string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
        }

        private static bool Matches(string url, string[] hosts)
        {
            // An Origin of "null", as sent by sandboxed pages, is not an absolute URL and so never
            // matches.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                // A value that is not a URL is not from this page either.
                return false;
            }

            foreach (var host in hosts)
            {
                if (string.IsNullOrEmpty(host))
                {
                    continue;
                }

                // Authority includes the port only when it is not the default, so "host:8443" must
                // be listed with its port.
                if (string.Equals(uri.Authority, host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Browsers omit the port of a default one ("http" on 80, "https" on 443), so an address
                // that names it still has to count as the page itself.
                if (uri.IsDefaultPort && string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
