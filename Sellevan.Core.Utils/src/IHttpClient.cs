using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sellevan.Core.Utils
{
    /// <summary>
    /// Sends HTTP requests, so callers can be given another transport.
    /// </summary>
    public interface IHttpClient : IDisposable
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);
    }

    /// <summary>
    /// IHttpClient over System.Net.Http.HttpClient.
    /// </summary>
    public class SellevanHttpClient : IHttpClient
    {
        private readonly HttpClient _client = new HttpClient();

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return _client.SendAsync(request);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
