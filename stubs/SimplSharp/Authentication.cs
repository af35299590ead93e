// Stand-in for the Crestron processor's user database (Crestron.SimplSharp.CrestronAuthentication):
// names and passwords are checked against the accounts in the JSON file named by CRESTRON_ACCOUNTS,
// [{"user","password","access","groups":[...]}]. There are no built-in accounts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Crestron.SimplSharp.CrestronAuthentication
{
    public static class Authentication
    {
        public class UserInformation
        {
            public bool Authenticated { get; set; }
            public string Access { get; set; }
            public string[] Groups { get; set; }
        }

        private class Account
        {
            [JsonProperty("user")] public string User { get; set; }
            [JsonProperty("password")] public string Password { get; set; }
            [JsonProperty("access")] public string Access { get; set; }
            [JsonProperty("groups")] public List<string> Groups { get; set; }
        }

        public static UserInformation ValidateUserInformation(string user, string password)
        {
            var file = Environment.GetEnvironmentVariable("CRESTRON_ACCOUNTS");
            var accounts = string.IsNullOrEmpty(file) || !File.Exists(file)
                ? new List<Account>()
                : JsonConvert.DeserializeObject<List<Account>>(File.ReadAllText(file)) ?? new List<Account>();
            var account = accounts.FirstOrDefault(a => string.Equals(a.User, user, StringComparison.OrdinalIgnoreCase));
            if (account == null || account.Password != password)
            {
                return new UserInformation { Authenticated = false, Access = string.Empty, Groups = new string[0] };
            }
            return new UserInformation
            {
                Authenticated = true,
                Access = account.Access,
                Groups = (account.Groups ?? new List<string>()).ToArray()
            };
        }
    }
}
