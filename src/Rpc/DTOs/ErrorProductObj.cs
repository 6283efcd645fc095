/*
 * Describes one product-level error as an id and a message, as listed in the errorProducts field
 * of PurchaseObj.
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class ErrorProductObj
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
