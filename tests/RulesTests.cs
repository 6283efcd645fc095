/*
 * Checks two rules apart from the till events: how PurchaseObjToSend summarises an order for the
 * service, and how the web API client recovers from a stale token. The first test builds an order
 * with a deleted line and a mix of payment types and reads the grouped result. The second plants a
 * bad token through reflection before a lookup.
 */
using System;
using System.Linq;
using System.Reflection;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Host;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using Resto.Front.Plugins.Brilenor.WebApiClient;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;
using Xunit;

namespace Brilenor.Tests
{
    public class RulesTests : TillTest
    {
        [Fact]
        public void Purchase_groups_payments_into_cash_configured_cards_and_other_and_leaves_out_the_plugins_own()
        {
            var deleted = Till.Line(Till.Cappuccino, 1);
            deleted.Deleted = true;
            var order = Till.Order(Till.Line(Till.Croissant, 2), deleted);
            // Sums are truncated per group: 100.5 in cash gives 100, 50.7 + 30 on the configured
            // card gives 80, an unconfigured card type goes to Other, the zero cash payment adds
            // nothing, and both plug-in types are left out.
            Till.Pay(order, "Наличные", 100.5m);
            Till.Pay(order, "Банковская карта", 50.7m);
            Till.Pay(order, "Банковская карта", 30);
            order.PaymentList.Add(new Resto.Front.Api.Data.Orders.Payments.PaymentItem { Type = new Resto.Front.Api.Host.PaymentType("Другая карта", PaymentTypeKind.Card), Sum = 20 });
            Till.Pay(order, "Цех85", 15);
            Till.Pay(order, "Цех85 Приложение", 10);
            Till.Pay(order, "Наличные", 0);

            // The 15 passed here comes back unchanged as Points.
            var purchase = new PurchaseObjToSend("token", "guest", order, 15, null);

            Assert.Equal(new[] { (ApiPaymentType.Cash, 100), (ApiPaymentType.Card, 80), (ApiPaymentType.Other, 20) },
                purchase.TypePayments.Select(p => (p.PaymentTypeKind, p.Sum)));
            // A price of 300 counts only the two croissants; the deleted cappuccino line is left
            // out of both the price and the product list.
            Assert.Equal((300, 15, 0), (purchase.Price, purchase.Points, purchase.OrderFlag));
            Assert.Equal(new[] { "Круассан" }, purchase.Products.Select(p => p.Name));
        }

        [Fact]
        public void Web_api_client_renews_a_stale_token_and_answers_null_for_an_unknown_card()
        {
            // Writes the private static token field, so the next call starts with a token the
            // service rejects.
            typeof(Tseh85WebApiClient).GetField("_token", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, "stale");

            Assert.Equal("Анна Смирнова", Tseh85WebApiClient.GetClientInfo(Till.AnnaCard).Name);
            Assert.Null(Tseh85WebApiClient.GetClientInfo(Guid.NewGuid().ToString()));
        }
    }
}
