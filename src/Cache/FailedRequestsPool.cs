using System.Collections.Generic;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using Resto.Front.Plugins.Brilenor.WebApiClient;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;

namespace Resto.Front.Plugins.Brilenor.Cache
{
    /// <summary>
    /// Purchases the service did not take: web API purchases that timed out and WebSocket purchases
    /// it rejected. SendAll sends each again through the path it came from; those accepted leave
    /// the pool, the rest wait for the next SendAll.
    /// </summary>
    internal class FailedRequestsPool
    {
        private readonly List<object> _requests = new List<object>();
        private readonly object _sending = new object();

        public void Add(ApiPurchase purchase)
        {
            lock (_requests) _requests.Add(purchase);
        }

        public void Add(PurchaseObjToSend purchase)
        {
            lock (_requests) _requests.Add(purchase);
        }

        public void SendAll()
        {
            // One SendAll at a time, so a purchase is never sent twice at once.
            lock (_sending)
            {
                object[] pending;
                lock (_requests) pending = _requests.ToArray();

                foreach (var request in pending)
                {
                    var response = request is ApiPurchase apiPurchase
                        ? Tseh85WebApiClient.AddPurchase(apiPurchase)
                        : Tseh85Plugin.WebSocket.AddPurchase((PurchaseObjToSend)request, true);

                    if (response?.Result == 0)
                        lock (_requests) _requests.Remove(request);
                }
            }
        }
    }
}
