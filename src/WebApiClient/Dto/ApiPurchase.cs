using System.Collections.Generic;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;

namespace Resto.Front.Plugins.Brilenor.WebApiClient.Dto
{
    public class ApiPurchase
    {
        public string ShopGUID { get; set; }

        public string ClientGUID { get; set; }

        public ApiPaymentType TypePayment { get; set; }

        public List<ApiPayment> TypePayments { get; set; }

        public decimal Price { get; set; }

        /// <summary>
        /// Points and Price are sent with the purchase; TypePayments carries the split by payment
        /// type.
        /// </summary>
        public int Points { get; set; }

        public ApiProduct[] Products { get; set; }

        /// <summary>
        /// 0-обычный заказ,
        /// 1-заказ по забронированному/оплаченному столику,
        /// 2-Заказ по номеру на столе,
        /// 3-заказ по домашней доставке/курьерской службе.
        /// </summary>
        public int? OrderFlag { get; set; }
    }
}
