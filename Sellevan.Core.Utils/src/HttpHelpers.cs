/*
 * Builds a GET request by appending escaped key=value pairs to a base address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Sellevan.Core.Utils
{
    public static class HttpHelpers
    {
        /// <summary>
        /// A GET of baseUri with each parameter escaped into its query string.
        /// </summary>
        public static HttpRequestMessage BuildHttpRequestMessage(string baseUri, Dictionary<string, string> parameters)
        {
            var query = string.Join("&", (parameters ?? new Dictionary<string, string>())
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
            var separator = baseUri.Contains("?") ? "&" : "?";
            return new HttpRequestMessage(HttpMethod.Get, query.Length == 0 ? baseUri : baseUri + separator + query);
        }
    }
}
