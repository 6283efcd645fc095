/*
 * Pairs a token with a client id under the JSON keys token and clientId, storing both exactly as
 * the constructor receives them.
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{

    public class ClientIdObjToSend
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        public ClientIdObjToSend(string token, string clientId)
        {
            Token = token;
            ClientId = clientId;
        }
    }
}
