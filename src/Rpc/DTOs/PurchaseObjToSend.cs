/*
 * Builds a purchase request from an order. It copies the token, client id, points and order flag,
 * and truncates the order total to an integer price. Of the positive payments, each cash payment
 * gets its own entry, while card payments and all other payments are each merged into a single
 * entry per kind. Payment types listed in Tseh85Plugin.PaymentTypes or AppPaymentTypes are
 * skipped. Each non-deleted order item becomes a Product through the constructor that matches its
 * item type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class PurchaseObjToSend
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        [JsonProperty("typePayments")]
        public List<PaymentType> TypePayments { get; set; }

        [JsonProperty("price")]
        public int Price { get; set; }

        [JsonProperty("points")]
        public int Points { get; set; }

        [JsonProperty("products")]
        public List<Product> Products { get; set; }

        [JsonProperty("orderFlag")]
        public int OrderFlag { get; set; }

        /// <summary>
        /// Leaves TypePayments and Products null; only the full constructor fills them.
        /// </summary>
        public PurchaseObjToSend() { }

        public PurchaseObjToSend(string token, string clientId, IOrder order, int points, int? orderFlag)
        {
            PluginContext.Log.Info($"points = {points}");
            Token = token;
            ClientId = clientId;
            Points = points;
            // A missing order flag is sent as 0.
            OrderFlag = orderFlag ?? 0;
            // The cast to int drops the fraction toward zero, so a total of 1234.99 is sent as
            // 1234.
            Price = (int)order.ResultSum;

            TypePayments = new List<PaymentType>();
            PluginContext.Log.Info($"order.Payments = {order.Payments.Count}");
            if (order.Payments != null)
            {
                // Only payments with a positive sum are considered; zero and negative sums never
                // reach TypePayments.
                if (order.Payments.Where(x => x.Sum > 0).Count() > 0)
                {
                    foreach(var payment in order.Payments.Where(x => x.Sum > 0))
                    {
                        // Проверяем, что оплата не является скидочной (которые создает сам плагин, чтобы включить в оплату информацию о бонусах или баллах)
                        if (!Tseh85Plugin.PaymentTypes.Any(x => x.Id == payment.Type.Id) && !Tseh85Plugin.AppPaymentTypes.Any(x => x.Id == payment.Type.Id))
                        {
                            // Each cash payment adds a separate Cash entry, and cash entries are
                            // never merged.
                            if (payment.Type.Kind == PaymentTypeKind.Cash)
                            {
                                TypePayments.Add(new PaymentType(ApiPaymentType.Cash, (int)payment.Sum));
                            }
                            else if (Tseh85Plugin.CardPaymentsGuids.Contains(payment.Type.Id))
                            {
                                // Card payments merge into one Card entry. For example, payments
                                // of 500.70 and 300.50 give 500 + 300 = 800, because each sum is
                                // truncated before it is added.
                                var cardPaymentType = TypePayments.FirstOrDefault(p => p.PaymentTypeKind == ApiPaymentType.Card);
                                if (cardPaymentType == null)
                                {
                                    TypePayments.Add(new PaymentType(ApiPaymentType.Card, (int)payment.Sum));
                                }
                                else // дополняем оплату
                                {
                                    cardPaymentType.Sum += (int)payment.Sum;
                                }
                            }
                            else
                            {
                                // Every remaining payment kind is merged the same way into a
                                // single Other entry.
                                var otherPaymentType = TypePayments.FirstOrDefault(p => p.PaymentTypeKind == ApiPaymentType.Other);
                                if (otherPaymentType == null)
                                {
                                    TypePayments.Add(new PaymentType(ApiPaymentType.Other, (int)payment.Sum));
                                }
                                else // дополняем оплату
                                {
                                    otherPaymentType.Sum += (int)payment.Sum;
                                }
                            }
                        }
                    }
                }
            }
            Products = new List<Product>();
            // Deleted items are skipped, and each remaining item is mapped according to its
            // runtime type.
            foreach (var item in order.Items.Where(x => !x.Deleted))
            {
                // If an item implements more than one of these interfaces, the first matching case
                // decides how it is mapped.
                switch (item)
                {
                    case IOrderProductItem productItem:
                        Products.Add(new Product(productItem));
                        break;
                    case IOrderCompoundItem compoundItem:
                        Products.Add(new Product(compoundItem));
                        break;
                    case IOrderServiceItem serviceItem:
                        Products.Add(new Product(serviceItem));
                        break;
                    // An item of any other type is only logged as a warning and is left out of
                    // Products.
                    default:
                    {
                        PluginContext.Log.Warn($"Unknown type ({item.GetType()}) for {item.Id}({item})");
                        break;
                    }
                }
            }
        }
    }
}
