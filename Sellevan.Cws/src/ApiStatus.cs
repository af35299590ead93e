/*
 * Status values for a JSend body, written to JSON as their names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Sellevan.Cws
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApiStatus
    {
        success = 0,
        fail = 1,
        error = 2
    }
}
