/*
 * Carries a delivery's order id, product list, payment list and point count under the keys
 * orderId, products, typePayments and points.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class CreateDeliveryObj
    {
        [JsonProperty("orderId")] 
        public long OrderId { get; set; }

        [JsonProperty("products")] 
        public List<Product> Products { get; set; }

        [JsonProperty("typePayments")] 
        public List<PaymentType> TypePayments { get; set; }

        [JsonProperty("points")] 
        public int Points { get; set; }

        /// <summary>
        /// Leaves both lists null, which lets Newtonsoft.Json create the object and then fill the
        /// properties by their JSON names.
        /// </summary>
        public CreateDeliveryObj() { }

        public CreateDeliveryObj(long orderId, List<Product> products, List<PaymentType> typePayments, int points)
        {
            OrderId = orderId;
            // Both lists are stored by reference rather than copied, so later changes by the
            // caller show up here.
            Products = products;
            TypePayments = typePayments;
            Points = points;
        }
    }
}
