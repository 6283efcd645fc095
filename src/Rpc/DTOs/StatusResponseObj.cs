/*
 * Status reply with an integer status, a message and a token, read from the JSON keys status,
 * message and token.
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class StatusResponseObj
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("message")] 
        public string Message { get; set; }
        
        [JsonProperty("token")]
        public string Token { get; set; }
    }

}
