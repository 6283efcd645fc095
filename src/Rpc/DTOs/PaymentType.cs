/*
 * Pairs a payment kind with a whole-number sum, serialized as paymentTypeKind and sum.
 * PurchaseObjToSend keeps one Card entry and one Other entry and adds each later sum of that kind
 * to it.
 */
using Newtonsoft.Json;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class PaymentType
    { 
        [JsonProperty("paymentTypeKind")] 
        public ApiPaymentType PaymentTypeKind { get; set; }

        [JsonProperty("sum")] 
        public int Sum { get; set; }

        public PaymentType(){ }

        public PaymentType(ApiPaymentType paymentTypeKind, int sum)
        {
            PaymentTypeKind = paymentTypeKind;
            Sum = sum;
        }
    }
}
