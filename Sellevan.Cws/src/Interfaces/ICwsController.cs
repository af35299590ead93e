using Sellevan.Cws.Auth;

namespace Sellevan.Cws.Interfaces
{
    /// <summary>
    /// The HTTP server's contract.
    /// </summary>
    public interface ICwsController
    {
        /// <summary>Start listening.</summary>
        void Start();

        /// <summary>Stop listening.</summary>
        void Stop();

        /// <summary>Register a handler for a URL path.</summary>
        void RegisterHandler(string url, System.Action<IHttpCwsRequest, IHttpCwsResponse> handler);

        /// <summary>
        /// Register a handler for a URL path with its <b>access level</b>.
        /// </summary>
        void RegisterHandler(string url, System.Action<IHttpCwsRequest, IHttpCwsResponse> handler, RouteAccess access);
    }
}
