/*
 * A JSend body: a status serialized as its name, plus any data object.
 */
using Newtonsoft.Json;

namespace Sellevan.Cws
{
    public class JsendResponse
    {
        [JsonProperty("status" )]
        public ApiStatus Status{ get; set; }
        
        [JsonProperty("data" )]
        public object Data{ get; set; }
        
    }
  
}
