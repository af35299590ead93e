/*
 * Writes route handlers' responses onto the web server's context. Plain setters pass status, type,
 * headers and raw bytes straight through. Error, UnsupportedMethodError and JsonError all go
 * through Jsend, which sets a status code and a JSON content type and then writes an
 * AuthJson.Jsend body built from an ApiStatus and a message.
 */
using System;
using Crestron.SimplSharp.WebScripting;
using Sellevan.Cws;
using Sellevan.Cws.Auth;
using Sellevan.Cws.Interfaces;

namespace Sellevan.Crestron.Cws
{
    /// <summary>The response a route handler writes, over the server's context.</summary>
    public class CwsResponse : IHttpCwsResponse
    {
        private readonly HttpCwsContext _context;

        public CwsResponse(HttpCwsContext context)
        {
            _context = context;
        }

        public void SetStatusCode(int statusCode)
        {
            _context.Response.StatusCode = statusCode;
        }

        public void SetContentType(string contentType)
        {
            _context.Response.ContentType = contentType;
        }

        public void SetContent(string content)
        {
            // The same Write overload with true is used by Jsend and Redirect, so every
            // string-writing path here finishes the same way.
            _context.Response.Write(content, true);
        }

        public void Error(Exception exception)
        {
            // The exception's message text goes into the response body with status 500.
            Jsend(500, ApiStatus.error, exception.Message);
        }

        public void UnsupportedMethodError(string method)
        {
            // For example, "PATCH" gives status 405 with the message "The method PATCH is not
            // supported here.".
            Jsend(405, ApiStatus.fail, "The method " + method + " is not supported here.");
        }

        public void JsonError(string requestHttpMethod)
        {
            Jsend(400, ApiStatus.fail, "The " + requestHttpMethod + " body is not valid JSON.");
        }

        public void AddHeader(string name, string value)
        {
            _context.Response.Headers.Add(name, value);
        }

        public void StreamWrite(byte[] buffer, int offset, int count)
        {
            _context.Response.OutputStream.Write(buffer, offset, count);
        }

        public void Redirect(string location)
        {
            // Status and Location are set before the write, which sends an empty body.
            _context.Response.StatusCode = 302;
            _context.Response.Headers.Add("Location", location);
            _context.Response.Write(string.Empty, true);
        }

        /// <summary>
        /// Status and content type are set before the body is written, so they go out with it.
        /// </summary>
        private void Jsend(int statusCode, ApiStatus status, string message)
        {
            _context.Response.StatusCode = statusCode;
            _context.Response.ContentType = "application/json";
            _context.Response.Write(AuthJson.Jsend(status, message), true);
        }
    }
}
