/*
 * Builds a stop-list payload: a token plus a list of products sent under the products key. Each
 * product is given by its Guid and a flag saying whether it may be sold.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class StopListObjToSend
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("products")]
        public List<StopListProduct> StopListProducts { get; set; }

        public StopListObjToSend(string token, List<StopListProduct> stopListProducts)
        {
            Token = token;
            StopListProducts = stopListProducts;
        }
    }

    public class StopListProduct
    {
        [JsonProperty("id")]
        public Guid ProductId { get; set; } // идентификатор в системе iiko

        [JsonProperty("allowedForSale")]
        public bool AllowedForSale { get; set; } // доступно ли для продажи

        /// <summary>
        /// allowedForSale defaults to false, so passing only an id marks the product as not
        /// available for sale.
        /// </summary>
        public StopListProduct(Guid productId, bool allowedForSale = false)
        {
            ProductId = productId;
            AllowedForSale = allowedForSale;
        }
    }
}
