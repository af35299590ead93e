/*
 * Answers requests on the health route with a JSON envelope whose status is "success" or "error"
 * and whose data is either the health source's report or an error message. The constructor
 * registers the handler on the controller, so the route is served as soon as an instance exists.
 */
using Sellevan.Cws.Auth;
using Sellevan.Cws.Interfaces;
using Newtonsoft.Json;
using System;

namespace Sellevan.Chome.Health
{
    /// <summary>
    /// Serves the source's health report as JSON on the health route.
    /// </summary>
    public class HealthEndpoint
    {
        public const string RouteName = "health";

        private readonly IHealthSource _source;

        public HealthEndpoint(Sellevan.Crestron.Cws.CwsController controller, IHealthSource source)
        {
            if (controller == null)
            {
                throw new ArgumentNullException("controller");
            }

            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            _source = source;

            controller.RegisterHandler(RouteName, Handle, RouteAccess.Public);
        }

        private void Handle(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                // Serialization also runs inside the try, so a report that fails to serialize is
                // answered with a 500 and its innermost exception message.
                Respond(response, 200, "success", _source.GetHealth());
            }
            catch (Exception error)
            {
                Respond(response, 500, "error", error.GetBaseException().Message);
            }
        }

        private static void Respond(IHttpCwsResponse response, int status, string apiStatus, object data)
        {
            response.SetStatusCode(status);
            response.SetContentType("application/json");
            response.SetContent(JsonConvert.SerializeObject(new { status = apiStatus, data = data }));
        }
    }
}
