using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// Reading and writing the JSON bodies the sign-in routes exchange.
    /// </summary>
    public static class AuthJson
    {
        /// <summary>A JSend body with the given status and data.</summary>
        public static string Jsend(ApiStatus status, object data)
        {
            // The status is written as its name, not its number, because ApiStatus carries a
            // string enum converter.
            return JsonConvert.SerializeObject(new JsendResponse { Status = status, Data = data });
        }

        /// <summary>
        /// The user name and password in a sign-in body, each <c>null</c> when the body does not carry it.
        /// </summary>
        public static void ReadCredentials(string body, out string user, out string password)
        {
            // Both are cleared first so that any early return or caught exception leaves them null
            // rather than unassigned.
            user = null;
            password = null;

            try
            {
                // A null body parses as empty text, which throws and is caught; a JSON array or
                // bare value is not an object and yields null here.
                var json = JToken.Parse(body ?? string.Empty) as JObject;

                if (json == null)
                {
                    return;
                }

                // Value<string> on a missing property gives null; a number or boolean is converted
                // to its text.
                user = json.Value<string>("user");
                password = json.Value<string>("password");
            }
            catch (JsonException)
            {
            }
            catch (FormatException)
            {
            }
            catch (InvalidCastException)
            {
            }
        }
    }

    /// <summary>
    /// The central route gate. Given how a route wants to be reached, whether the caller is signed in and
    /// the client's address, decide what to do.
    /// </summary>
    /// <remarks>
    /// Kept pure - no HTTP, no threads, no logging - so the rule is small enough to simulate by hand as well
    /// as to test.
    /// </remarks>
    public static class RouteGate
    {
        /// <summary>
        /// Token, Public and Loopback routes skip both the origin and the sign-in checks; every
        /// other access falls through to them.
        /// </summary>
        public static GateDecision Decide(RouteAccess access, bool signedIn, bool sameOrigin, string clientAddress, bool requireSignIn = true)
        {
            switch (access)
            {
                case RouteAccess.Token:
                case RouteAccess.Public:

                    return GateDecision.Allow;

                case RouteAccess.Loopback:

                    return IsLoopback(clientAddress) ? GateDecision.Allow : GateDecision.Forbidden;
            }

            // The origin check comes before the sign-in check, so a cross-origin request is
            // refused even when the caller is signed in.
            if (!sameOrigin)
            {
                return GateDecision.CrossOrigin;
            }

            // With requireSignIn false, a same-origin caller reaches session routes without a
            // session.
            if (!signedIn && requireSignIn)
            {
                return GateDecision.SignInRequired;
            }

            return GateDecision.Allow;
        }

        /// <summary>True for a loopback address of the computer it is running on.</summary>
        public static bool IsLoopback(string clientAddress)
        {
            // Only these three exact spellings count; a bracketed or zone-suffixed form is not
            // loopback.
            var address = (clientAddress ?? string.Empty).Trim();

            return address == "127.0.0.1" || address == "::1" || address == "::ffff:127.0.0.1";
        }
    }
}
