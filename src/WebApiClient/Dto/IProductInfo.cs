using System.Collections.Generic;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;

namespace Resto.Front.Plugins.Brilenor.WebApiClient.Dto
{
    /// <summary>
    /// A product line as either transport sends it: Product over the WebSocket, ApiProduct over
    /// the web API.
    /// </summary>
    public interface IProductInfo
    {
        object Id { get; set; }
        decimal? Quantity { get; set; }
        string Code { get; set; }
        string Name { get; set; }
        decimal Price { get; set; }
        Catalog Catalog { get; set; }
        List<Modifier> Modifiers { get; set; }
    }
}
