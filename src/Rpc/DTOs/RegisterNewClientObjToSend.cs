/*
 * Carries a token, a phone number and a card number for registering a client. All three are
 * strings, sent under token, phone and cardNumber.
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class RegisterNewClientObjToSend
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("cardNumber")]
        public string CardNumber { get; set; }

        public RegisterNewClientObjToSend(string token, string phone, string cardNumber)
        {
            Token = token;
            Phone = phone;
            CardNumber = cardNumber;
        }
    }

}
