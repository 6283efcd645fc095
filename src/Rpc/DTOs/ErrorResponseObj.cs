/*
 * Maps an error reply, made of a numeric code and a message text, from the JSON keys code and
 * message.
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class ErrorResponseObj
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
