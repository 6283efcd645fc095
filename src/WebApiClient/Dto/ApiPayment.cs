/*
 * One payment line, serialized with the JSON names "type" and "price".
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugins.Brilenor.WebApiClient.Dto
{
    public class ApiPayment
    {
        [JsonProperty("type")]
        public int TypePayment { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }
    }
}
