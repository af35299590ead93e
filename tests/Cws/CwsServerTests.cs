using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Sellevan.Chome.Notifications.Licensing;
using Sellevan.Crestron.Cws;
using Sellevan.Cws.Auth;
using Sellevan.Cws.Interfaces;
using Xunit;

namespace Tests.Cws
{
    public class CwsServerTests
    {
        /// <summary>A controller on its own path, as the driver starts one, with a route for each access.</summary>
        private static string Start(bool allowHttp)
        {
            var path = "t" + Host.Run + Guid.NewGuid().ToString("N").Substring(0, 6);
            if (allowHttp) new SecuritySettings { AllowHttp = true }.Save(SecuritySettings.PathFor(CwsController.AuthFolder, path));
            var controller = new CwsController(path, new CrestronConsoleLog());
            Action<IHttpCwsRequest, IHttpCwsResponse> echo = (request, response) =>
            {
                response.SetStatusCode(200);
                response.SetContentType("application/json");
                response.SetContent("{\"name\":\"" + request.match.Groups["name"].Value + "\",\"body\":\"" + request.GetContents() + "\"}");
            };
            controller.RegisterHandler("items/{name}", echo);
            controller.RegisterHandler("token", echo, RouteAccess.Token);
            controller.RegisterHandler("public", echo, RouteAccess.Public);
            controller.RegisterHandler("local", echo, RouteAccess.Loopback);
            controller.Start();
            return path;
        }

        private static string Cookie(HttpResponseMessage response)
        {
            return response.Headers.GetValues("Set-Cookie").First().Split(';')[0];
        }

        private static JObject Json(HttpResponseMessage response)
        {
            return JObject.Parse(response.Text());
        }

        [Fact]
        public void Job_SignInOverLoopback_ThenSessionRouteNeedsTheCookie()
        {
            var path = Start(allowHttp: true);
            var login = Host.Send("POST", Host.Url(path, "auth/login"), "{\"user\":\"" + Host.Admin + "\",\"password\":\"right\"}");
            Assert.Equal(200, (int)login.StatusCode);
            var cookie = Cookie(login);
            Assert.StartsWith("sellevan_session_http=", cookie);
            var item = Host.Send("GET", Host.Url(path, "items/lamp"), cookie: cookie);
            Assert.Equal(200, (int)item.StatusCode);
            Assert.Equal("lamp", (string)Json(item)["name"]);
            Assert.Equal(401, (int)Host.Send("GET", Host.Url(path, "items/lamp")).StatusCode);

            var session = Json(Host.Send("GET", Host.Url(path, "auth/session"), cookie: cookie));
            Assert.True((bool)session["data"]["signedIn"]);
            var logout = Host.Send("POST", Host.Url(path, "auth/logout"), "", cookie);
            Assert.Contains("Max-Age=0", string.Join(" ", logout.Headers.GetValues("Set-Cookie")));
        }

        [Fact]
        public void Login_WrongPasswordLocks_NotAllowed_AndHttpRefusedUntilAllowed()
        {
            var path = Start(allowHttp: true);
            var user = "nobody" + Guid.NewGuid().ToString("N");
            var first = Json(Host.Send("POST", Host.Url(path, "auth/login"), "{\"user\":\"" + user + "\",\"password\":\"x\"}"));
            Assert.Equal("invalid", (string)first["data"]["reason"]);
            Assert.Equal(1, (int)first["data"]["attemptsLeft"]);
            Host.Send("POST", Host.Url(path, "auth/login"), "{\"user\":\"" + user + "\",\"password\":\"x\"}");
            var locked = Host.Send("POST", Host.Url(path, "auth/login"), "{\"user\":\"" + user + "\",\"password\":\"x\"}");
            Assert.Equal(429, (int)locked.StatusCode);
            Assert.True(locked.Headers.Contains("Retry-After"));
            var guest = Host.Send("POST", Host.Url(path, "auth/login"), "{\"user\":\"guest" + Host.Run + "\",\"password\":\"right\"}");
            Assert.Equal("not-allowed", (string)Json(guest)["data"]["reason"]);
            Assert.Equal(200, (int)Host.Send("POST", Host.Url(path, "auth/login"), "{\"user\":\"member" + Host.Run + "\",\"password\":\"right\"}").StatusCode);

            var strict = Start(allowHttp: false);
            var http = Host.Send("POST", Host.Url(strict, "auth/login"), "{\"user\":\"" + Host.Admin + "\",\"password\":\"right\"}");
            Assert.Equal(403, (int)http.StatusCode);
            Assert.Equal("https-required", (string)Json(http)["data"]["reason"]);
            Assert.Equal(405, (int)Host.Send("GET", Host.Url(strict, "auth/login")).StatusCode);
        }

        [Fact]
        public void Gate_TokenPublicLoopbackOpen_CrossSiteRefused()
        {
            var path = Start(allowHttp: true);
            Assert.Equal("hi", (string)Json(Host.Send("POST", Host.Url(path, "token"), "hi"))["body"]);
            Assert.Equal(200, (int)Host.Send("GET", Host.Url(path, "public")).StatusCode);
            Assert.Equal(200, (int)Host.Send("GET", Host.Url(path, "local")).StatusCode);
            var cookie = Cookie(Host.Send("POST", Host.Url(path, "auth/login"), "{\"user\":\"" + Host.Admin + "\",\"password\":\"right\"}"));
            Assert.Equal(403, (int)Host.Send("POST", Host.Url(path, "items/a"), "{}", cookie, "http://evil.test").StatusCode);
            Assert.Equal(404, (int)Host.Send("GET", Host.Url(path, "nothing/here")).StatusCode);
        }

        [Fact]
        public void Settings_ReadChangeAndRefuseBadBody()
        {
            var path = Start(allowHttp: true);
            Assert.Equal(401, (int)Host.Send("GET", Host.Url(path, "auth/settings")).StatusCode);
            var cookie = Cookie(Host.Send("POST", Host.Url(path, "auth/login"), "{\"user\":\"" + Host.Admin + "\",\"password\":\"right\"}"));
            Assert.True((bool)Json(Host.Send("GET", Host.Url(path, "auth/settings"), cookie: cookie))["data"]["allowHttp"]);
            Assert.Equal(400, (int)Host.Send("POST", Host.Url(path, "auth/settings"), "{\"requireSignIn\":\"no\"}", cookie).StatusCode);
            var changed = Json(Host.Send("POST", Host.Url(path, "auth/settings"), "{\"requireSignIn\":false}", cookie));
            Assert.False((bool)changed["data"]["requireSignIn"]);
            Assert.Equal(200, (int)Host.Send("GET", Host.Url(path, "items/x")).StatusCode);
            Assert.False(CwsController.ReadSecuritySettings(path).RequireSignIn);
        }
    }
}
