using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// The Settings page's two switches: whether the caller has to be signed in, and whether the server
    /// answers in the clear at all.
    /// </summary>
    public class SecuritySettings
    {
        /// <summary>Off by default.</summary>
        [JsonProperty("allowHttp")]
        public bool AllowHttp { get; set; } = false;

        /// <summary>On by default.</summary>
        [JsonProperty("requireSignIn")]
        public bool RequireSignIn { get; set; } = true;

        /// <summary>
        /// Apply works on a copy, so a rejected body leaves this instance unchanged.
        /// </summary>
        public SecuritySettings Copy()
        {
            return new SecuritySettings
            {
                RequireSignIn = RequireSignIn,
                AllowHttp = AllowHttp
            };
        }

        /// <summary>
        /// Where the settings live for this instance: one file per instance, under <c>settings</c>.
        /// </summary>
        public static string PathFor(string authFolder, string instance)
        {
            // An address can end in a slash, and must not name a second folder when it does.
            var key = (instance ?? string.Empty).Trim('/');

            // Invalid file-name characters become "_"; example instance "/a:b/" gives "a_b.json".
            foreach (var bad in Path.GetInvalidFileNameChars())
            {
                key = key.Replace(bad, '_');
            }

            // A forward slash is replaced too, since it is not an invalid file-name character on
            // every platform.
            key = key.Replace('/', '_');

            return Path.Combine(
                Path.Combine(authFolder, "settings"),
                (key.Length > 0 ? key : "default") + ".json");
        }

        public static SecuritySettings Load(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return new SecuritySettings();
                }

                // A file holding "null" deserializes to null and falls back to the defaults, like
                // a missing file.
                return JsonConvert.DeserializeObject<SecuritySettings>(File.ReadAllText(path)) ?? new SecuritySettings();
            }
            catch (Exception)
            {
                // A file that cannot be read falls back to the defaults.
                return new SecuritySettings();
            }
        }

        public void Save(string path)
        {
            var folder = Path.GetDirectoryName(path);

            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Written to the side and swapped in, so that a Load never reads one half-written.
            var pending = path + ".tmp";

            File.WriteAllText(pending, JsonConvert.SerializeObject(this));

            // File.Move on this framework fails if the target exists, so the old file is deleted
            // first; between the two steps a Load finds no file and gets the defaults.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(pending, path);
        }

        /// <summary>
        /// Applies a body of the shape the Settings page posts - either switch, or both - on top of what was
        /// there, refusing a body that is not the shape.
        /// </summary>
        public SecuritySettings Apply(string body)
        {
            try
            {
                var json = JToken.Parse(body ?? string.Empty) as JObject;

                if (json == null)
                {
                    return null;
                }

                var next = Copy();

                // An empty object is accepted and returns an unchanged copy.
                foreach (var property in json.Properties())
                {
                    // Strings such as "true" are refused; only JSON booleans are accepted.
                    if (property.Value.Type != JTokenType.Boolean)
                    {
                        return null;
                    }

                    switch (property.Name)
                    {
                        case "requireSignIn":

                            next.RequireSignIn = (bool)property.Value;
                            break;

                        case "allowHttp":

                            next.AllowHttp = (bool)property.Value;
                            break;

                        default:

                            // A switch this version does not know is answered rather than silently ignored,
                            // so that the page cannot believe a change took that did not.
                            return null;
                    }
                }

                return next;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
