/*
 * Product line sent to the server API.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;

namespace Resto.Front.Plugins.Brilenor.WebApiClient.Dto
{
    public class ApiProduct : IProductInfo
    {
        /// <summary>
        /// Null Id and Quantity are left out of the JSON entirely instead of being written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object Id { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public decimal? Quantity { get; set; }

        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public Rpc.DTOs.Catalog Catalog { get; set; }

        /// <summary>
        /// Modifiers are written and read under the JSON name "Products".
        /// </summary>
        [JsonProperty(PropertyName = "Products")]
        public List<Rpc.DTOs.Modifier> Modifiers { get; set; }
    }
}
