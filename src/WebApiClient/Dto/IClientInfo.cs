using System;
using System.Collections.Generic;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;

namespace Resto.Front.Plugins.Brilenor.WebApiClient.Dto
{
    /// <summary>
    /// A loyalty guest as either transport returns it: ClientInfoObj over the WebSocket,
    /// InfoResponse over the web API.
    /// </summary>
    public interface IClientInfo
    {
        int Points { get; set; }
        ApiOrderType OrderType { get; set; }
        List<Product> Products { get; set; }
        decimal? PaidCart { get; set; }
        int? PaidPoints { get; set; }
        string Id { get; set; }
        string Name { get; set; }
        DateTime? DateOfBirth { get; set; }
        long Phone { get; set; }
        string Email { get; set; }
        int? OrderFlag { get; set; }
        ApiClientType Type { get; set; }
        decimal? Discount { get; set; }
        decimal? Limit { get; set; }
        bool GreenMode { get; set; }
    }
}
