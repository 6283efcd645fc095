/*
 * Client data returned by the API.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;

namespace Resto.Front.Plugins.Brilenor.WebApiClient.Dto
{
    public class InfoResponse : IClientInfo
    {
        public int Points { get; set; }

        /// <summary>
        /// Read from the JSON property "TypeProductList".
        /// </summary>
        [JsonProperty("TypeProductList")]
        public ApiOrderType OrderType { get; set; }
        /// <summary>
        /// Nullable fields stay null when the JSON lacks them.
        /// </summary>
        public decimal? PaidCart { get; set; }
        public int? PaidPoints { get; set; }

        /// <summary>
        /// The client identifier arrives in "ClientGUID".
        /// </summary>
        [JsonProperty("ClientGUID")]
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime? DateOfBirth { get; set; }
        /// <summary>
        /// Non-nullable, so a missing phone reads as 0.
        /// </summary>
        public long Phone { get; set; }
        public string Email { get; set; }
        public int? OrderFlag { get; set; }
        public ApiClientType Type { get; set; }
        public decimal? Discount { get; set; }
        public decimal? Limit { get; set; }
        public List<Product> Products { get; set; }
        public bool GreenMode { get; set; }
    }
}
