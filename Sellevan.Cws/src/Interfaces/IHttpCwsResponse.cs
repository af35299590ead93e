namespace Sellevan.Cws.Interfaces
{
    /// <summary>Abstraction over the HTTP response being built.</summary>
    public interface IHttpCwsResponse
    {
        /// <summary>Set the HTTP status code.</summary>
        void SetStatusCode(int statusCode);

        /// <summary>Set the response content type.</summary>
        void SetContentType(string contentType);

        /// <summary>Set the response body content.</summary>
        void SetContent(string content);

        /// <summary>Signal a server error with the given exception.</summary>
        void Error(System.Exception exception);

        /// <summary>Signal an unsupported method error.</summary>
        void UnsupportedMethodError(string method);

        /// <summary>Signal a JSON parse error.</summary>
        void JsonError(string requestHttpMethod);

        /// <summary>Add a response header.</summary>
        void AddHeader(string name, string value);

        /// <summary>Write body bytes to the response stream.</summary>
        void StreamWrite(byte[] buffer, int offset, int count);

        /// <summary>Redirect the caller to the given location.</summary>
        void Redirect(string location);
    }
}
