/*
 * Exposes the web server's request to route handlers, reading each value from the wrapped context
 * when it is asked for.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Crestron.SimplSharp.WebScripting;
using Sellevan.Cws.Interfaces;

namespace Sellevan.Crestron.Cws
{
    /// <summary>The request a route handler is given, over the server's context.</summary>
    public class CwsRequest : IHttpCwsRequest
    {
        private readonly HttpCwsContext _context;

        public CwsRequest(HttpCwsContext context)
        {
            _context = context;
        }

        public string HttpMethod => _context.Request.HttpMethod;

        /// <summary>The whole address, query string included.</summary>
        public string Url => _context.Request.Url?.ToString();

        public Match match { get; set; }

        public string ContentType => _context.Request.ContentType;

        /// <summary>
        /// Falls back to UTF-8 when the request declares no encoding; GetContents decodes with this
        /// value.
        /// </summary>
        public Encoding ContentEncoding => _context.Request.ContentEncoding ?? Encoding.UTF8;

        public string GetContents()
        {
            // Disposing the reader also closes the input stream, so after GetContents the body
            // can't be read again, and StreamRead gets nothing more.
            using (var reader = new StreamReader(_context.Request.InputStream, ContentEncoding))
            {
                return reader.ReadToEnd();
            }
        }

        public int StreamRead(byte[] buffer, int offset, int count)
        {
            // Returns the number of bytes read. That number may be less than count, and it is 0
            // once the body is used up.
            return _context.Request.InputStream.Read(buffer, offset, count);
        }
    }
}
