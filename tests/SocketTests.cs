/*
 * Plays the loyalty service's side of the link. CallTerminal posts JSON calls to the terminal's
 * local HTTP endpoint, and the tests check the delivery orders, payments, prints and cache entries
 * that result, as well as the error objects returned for bad calls. Other tests push stop-list
 * changes and connection checks through the plug-in's socket object. They then watch Till.Service
 * with Till.Until, since those changes reach it asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Product = Resto.Front.Api.Host.Product;
using Resto.Front.Plugins.Brilenor;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using Resto.Front.Plugins.Brilenor.Rpc.Methods;
using Resto.Front.Plugins.Brilenor.Web_Socket;
using Xunit;

namespace Brilenor.Tests
{
    public class SocketTests : TillTest
    {
        /// <summary>The service calls the terminal, as `curl -d params http://host/rpc/Method` does.</summary>
        private static JObject CallTerminal(string method, object parameters)
        {
            // The parameters object is serialised to JSON, and the reply is parsed as a JSON
            // object that carries either a result or an error.
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return JObject.Parse(client.UploadString($"http://127.0.0.1:{Till.Port}/rpc/{method}", JObject.FromObject(parameters).ToString()));
        }

        /// <summary>
        /// Every delivery pays 300 under kind 1 and 40 under kind 0. The points are added to the
        /// kind 1 sum, so the cart below with 80 points gives 380 under the app type and 40 in
        /// cash.
        /// </summary>
        private static object Delivery(long orderId, object products, int points = 0) => new
        {
            orderId,
            products,
            typePayments = new[] { new { paymentTypeKind = 1, sum = 300 }, new { paymentTypeKind = 0, sum = 40 } },
            points
        };

        /// <summary>
        /// The total is 420: two croissants at 150, two chocolate modifiers at 20 and one
        /// cappuccino at 80.
        /// </summary>
        private static readonly object Cart = new object[]
        {
            new { id = Till.Croissant, name = "Круассан", quantity = 2, price = 150, modifiers = new[] { new { id = Till.Chocolate, name = "Шоколад", quantity = 2, price = 20 } } },
            new { id = Till.Cappuccino, name = "Капучино", quantity = 1, price = 80 }
        };

        [Fact]
        public void Service_creates_closes_and_cancels_deliveries_over_the_socket()
        {
            Till.Use(true);
            var answer = CallTerminal("CreateDelivery", Delivery(7001, Cart, 80));

            var number = (int)answer["result"]["deliveryNumber"];
            var order = Till.Host.Orders.OfType<DeliveryOrder>().Single(o => o.Number == number);
            // The service's order id ends up in the order comment, and the number returned is the
            // delivery's own number.
            Assert.Equal((RPCMethods.OriginName, "7001"), (order.OriginName, order.Comment));
            Assert.Equal(new[] { ("Круассан", 2m, 150m), ("Капучино", 1m, 80m) }, order.Items.Cast<ProductItem>().Select(i => (i.Product.Name, i.Amount, i.Price)));
            Assert.Equal((Till.Chocolate, 2m, 20m), order.Items.Cast<ProductItem>().First().Modifiers.Select(m => (m.Product.Id, m.Amount, m.Price)).Single());
            Assert.Equal(new[] { ("Цех85 Приложение", 380m), ("Наличные", 40m) }, order.Payments.Select(p => (p.Type.Name, p.Sum)));
            Assert.Equal(order.Id, Tseh85Plugin.CreatedDeliverysCache.GetById(7001));
            // Creating the delivery prints kitchen tickets and a receipt showing the service's
            // order id and the 420.00 total.
            Assert.Contains(order.Items.First(), Till.Host.KitchenPrints);
            Assert.Contains(Till.Host.Prints, p => p.Document.ToString().Contains("Заказ № 7001") && p.Document.ToString().Contains("420.00"));

            answer = CallTerminal("CloseDelivery", new { orderId = 7001 });
            Assert.Equal((number, "CloseDelivery"), ((int)answer["result"]["deliveryNumber"], (string)answer["result"]["method"]));
            Assert.Equal(OrderStatus.Closed, order.Status);
            // Closing removes the service id from CreatedDeliverysCache.
            Assert.False(Tseh85Plugin.CreatedDeliverysCache.Contains(7001));

            CallTerminal("CreateDelivery", Delivery(7002, Cart));
            answer = CallTerminal("CancelDelivery", new { orderId = 7002 });
            var cancelled = Till.Host.Orders.OfType<DeliveryOrder>().Single(o => o.Number == (int)answer["result"]["deliveryNumber"]);
            // Cancelling deletes the order, marks the delivery cancelled and deletes every line.
            Assert.Equal((OrderStatus.Deleted, DeliveryStatus.Cancelled), (cancelled.Status, cancelled.DeliveryStatus));
            Assert.True(cancelled.Items.Cast<ProductItem>().All(i => i.Deleted));
        }

        [Fact]
        public void Delivery_takes_a_simple_modifier_of_a_dish_that_has_modifier_groups_too()
        {
            Till.Use(true);
            var sugar = new Product("Сахар", 40) { Type = ProductType.MODIFIER };
            var bun = new Product("Булочка", 300);
            bun.SimpleModifiers.Add(sugar);
            // The bun carries the croissant's group modifiers as well as its simple sugar
            // modifier, and the sugar must still be matched among the simple ones.
            bun.GroupModifiers.AddRange(Till.Product(Till.Croissant).GroupModifiers);
            Till.Host.Products.AddRange(new[] { bun, sugar });

            var answer = CallTerminal("CreateDelivery", Delivery(7005, new[] { new { id = bun.Id, name = "Булочка", quantity = 1, price = 300, modifiers = new[] { new { id = sugar.Id, name = "Сахар", quantity = 1, price = 40 } } } }));

            var order = Till.Host.Orders.OfType<DeliveryOrder>().Single(o => o.Number == (int)answer["result"]["deliveryNumber"]);
            Assert.Equal(sugar.Id, order.Items.Cast<ProductItem>().Single().Modifiers.Single().Product.Id);
        }

        [Fact]
        public void Delivery_refuses_a_product_the_till_does_not_have_a_repeated_order_and_an_unknown_order()
        {
            Till.Use(true);
            var unknown = Guid.NewGuid();
            var answer = CallTerminal("CreateDelivery", Delivery(7003, new[] { new { id = unknown, name = "Пирог", quantity = 1, price = 10 } }));
            // Errors come back as an error object with code 500 and a message that names the
            // product.
            Assert.Equal(500, (int)answer["error"]["code"]);
            Assert.Contains("Product - Пирог", (string)answer["error"]["message"]);

            CallTerminal("CreateDelivery", Delivery(7004, Cart));
            // Sending the same service order id twice is refused.
            answer = CallTerminal("CreateDelivery", Delivery(7004, Cart));
            Assert.Contains("has already been added", (string)answer["error"]["message"]);

            answer = CallTerminal("CloseDelivery", new { orderId = 7999 });
            Assert.Contains("Order not found by id 7999", (string)answer["error"]["message"]);
        }

        [Fact]
        public void Stop_list_changes_reach_the_service()
        {
            Till.Use(true);
            Tseh85Plugin.WebSocket.RemainingAmountsChanged(new List<StopListProduct> { new StopListProduct(Till.Croissant, false) });
            // The stop-list update is sent asynchronously, so this polls until the service shows
            // the croissant as not allowed.
            Till.Until(() => Till.Service.StopList.TryGetValue(Till.Croissant.ToString(), out var allowed) && !allowed);

            Tseh85Plugin.WebSocket.RemainingAmountsChanged(new List<StopListProduct> { new StopListProduct(Till.Croissant, true) });
            Till.Until(() => Till.Service.StopList[Till.Croissant.ToString()]);
        }

        [Fact]
        public void Connection_check_reconnects_and_authorizes_again()
        {
            Till.Use(true);
            var socket = Tseh85Plugin.WebSocket;
            var token = socket.Token;
            // While the link is up, a check leaves the token unchanged.
            socket.ConnectionCheck();
            Assert.Equal(token, socket.Token);

            socket.StopWs();
            // After StopWs the check reconnects and authorises again, giving a new token that the
            // service accepts and that works for a lookup.
            socket.ConnectionCheck();

            Assert.True(Tseh85WebSocket.IsConnected);
            Assert.NotEqual(token, socket.Token);
            Assert.True(Till.Service.IsValidToken(socket.Token));
            Assert.Equal("Анна Смирнова", Till.ClientInfo(Till.AnnaCard).Name);

            // The last check found no link; the cashier's lookup reconnects first.
            socket.StopWs();
            Tseh85WebSocket.IsConnected = false;
            Assert.Equal("Анна Смирнова", Till.ClientInfo(Till.AnnaCard).Name);
            Assert.True(Tseh85WebSocket.IsConnected);
        }

        [Fact]
        public void A_reply_holding_the_word_method_reaches_its_caller()
        {
            Till.Use(true);
            var guest = Till.NewGuest(0);
            // A reply whose payload contains the word "method" must still be returned to the
            // lookup waiting on it.
            guest.Name = "method";

            Assert.Equal("method", Till.ClientInfo(guest.Card).Name);
        }
    }
}
