/*
 * Lets a derived web component register handlers on a CWS controller under its own path prefix,
 * built from its component id and instance id.
 */
using System;
using Sellevan.Cws.Interfaces;

namespace BaseComponent
{
    /// <summary>
    /// A web component whose routes live under its own prefix on a CWS controller:
    /// componentId/componentInstanceId/route.
    /// </summary>
    public abstract class SellevanApiComponent
    {
        private readonly string _componentInstanceId;
        private readonly string _componentId;
        private readonly ICwsController _cwsController;

        protected SellevanApiComponent(string componentInstanceId, string componentId, ICwsController cwsController)
        {
            _componentInstanceId = componentInstanceId;
            _componentId = componentId;
            _cwsController = cwsController;
        }

        protected void AddComponentRoute(string route, Action<IHttpCwsRequest, IHttpCwsResponse> handler)
        {
            // For example, component "comp", instance "7" and route "status" give "comp/7/status".
            // The instance id comes after the component id, even though the constructor takes it
            // first.
            _cwsController.RegisterHandler(_componentId + "/" + _componentInstanceId + "/" + route, handler);
        }
    }
}
