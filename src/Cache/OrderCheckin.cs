using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;

namespace Resto.Front.Plugins.Brilenor.Cache
{
    /// <summary>
    /// The guest bound to an order and the points to spend on it, kept in CheckinCache by order id.
    /// </summary>
    public class OrderCheckin
    {
        public IClientInfo ClientInfo { get; set; }

        public int PointsToSpend { get; set; }
    }
}
