/*
 * Holds a delivery number, the order id it belongs to and a method string, written under
 * deliveryNumber, orderId and method.
 */
using Newtonsoft.Json;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class DeliveryObjToReturn
    {
        [JsonProperty("deliveryNumber")] 
        public long DeliveryNumber { get; set; }

        [JsonProperty("orderId")] 
        public long OrderId { get; set; }
        
        [JsonProperty("method")] 
        public string Method { get; set; }

        /// <summary>
        /// This is the only constructor, so Newtonsoft.Json deserializes through it, matching
        /// parameter names to the JSON keys.
        /// </summary>
        public DeliveryObjToReturn(long deliveryNumber, long orderId, string method)
        {
            DeliveryNumber = deliveryNumber;
            OrderId = orderId;
            Method = method;
        }
    }
}
