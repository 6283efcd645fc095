/*
 * Bundles a token with a product list for sending. One constructor takes the list from the shared
 * Nomenclature.ProductsList, and the other takes it from the caller.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class NomenclatureObjToSend
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("products")]
        public List<Product> Products { get; set; }
        public NomenclatureObjToSend(string token)
        {
            Token = token;
            Products = Nomenclature.ProductsList;
        }

        public NomenclatureObjToSend(string token, List<Product> products)
        {
            Token = token;
            Products = products;
        }
    }
}
