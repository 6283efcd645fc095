/*
 * Request to replace a client's card. It pairs the token and client id with the old and new card
 * numbers, all strings, sent under token, clientId, oldCardNumber and newCardNumber.
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class ReplaceClientCardObjToSend
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        [JsonProperty("oldCardNumber")]
        public string OldCardNumber { get; set; }

        [JsonProperty("newCardNumber")]
        public string NewCardNumber { get; set; }

        public ReplaceClientCardObjToSend(string token, string clientId, string oldCardNumber, string newCardNumber)
        {
            Token = token;
            ClientId = clientId;
            OldCardNumber = oldCardNumber;
            NewCardNumber = newCardNumber;
        }
    }
}
