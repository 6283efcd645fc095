/*
 * Purchase reply that extends ApiResponse with a list of per-product errors and an integer
 * employee price.
 */
using Newtonsoft.Json;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;
using System.Collections.Generic;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class PurchaseObj : ApiResponse
    {
        [JsonProperty("errorProducts")] 
        public List<ErrorProductObj> ErrorProducts { get; set; }
        
        [JsonProperty("employeePrice")]
        public int EmployeePrice { get; set; }
    }
}
