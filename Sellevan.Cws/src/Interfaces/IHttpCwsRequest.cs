using System.Text;
using System.Text.RegularExpressions;

namespace Sellevan.Cws.Interfaces
{
    /// <summary>Abstraction over an incoming HTTP request (verb + body).</summary>
    public interface IHttpCwsRequest
    {
        /// <summary>The HTTP method verb (e.g. "GET", "POST").</summary>
        string HttpMethod { get; }

        /// <summary>The requested URL path.</summary>
        string Url { get; }

        /// <summary>The Regex match for the requested url.</summary>
        Match match { get; set; }

        /// <summary>Request body content type header value.</summary>
        string ContentType { get; }

        /// <summary>Request body content encoding header value.</summary>
        Encoding ContentEncoding { get; }

        /// <summary>Read the request contents as a string.</summary>
        string GetContents();

        /// <summary>Read a chunk of the request body stream.</summary>
        int StreamRead(byte[] buffer, int offset, int count);
    }
}
