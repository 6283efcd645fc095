/*
 * Drives the plug-in through the till host's order events. Each test builds an order with the Till
 * helpers and may tie a loyalty card to it with Checkin. It then either fires the payment-screen
 * navigation or pays, closes and raises the order-changed event. Assertions read the order's
 * discounts, payments and items, the cheque settings left in the payment-screen context, and the
 * plug-in's static caches. Theories run once with Till.Use(true) and once with Till.Use(false),
 * set before anything else. Where the service is reached asynchronously, Till.Until polls for the
 * outcome instead of asserting at once.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Resto.Front.Plugins.Brilenor;
using Xunit;

namespace Brilenor.Tests
{
    public class OrderTests : TillTest
    {
        /// <summary>
        /// The context travels to the handlers inside the navigation tuple and comes back filled
        /// in, which is how the tests read NeedPrint and Email from it.
        /// </summary>
        private static PaymentScreenContext ToPayment(Order order)
        {
            var context = new PaymentScreenContext();
            Till.Host.NavigatingToPaymentScreenSubject.OnNext((order, Till.Host.PointOfSale, Till.Host, new ViewManager(), context));
            return context;
        }

        /// <summary>
        /// Pays the given sum under the "Наличные" type, closes the order on the host, then raises
        /// the change notification so the plug-in's handlers see the order in its closed state.
        /// </summary>
        private static void Close(Order order, decimal cash)
        {
            Till.Pay(order, "Наличные", cash);
            Till.Host.PayOrder(null, order);
            Till.Host.RaiseOrderChanged(order);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void Payment_screen_gives_staff_their_discount_once_and_prints_the_cheque(bool webSocket)
        {
            Till.Use(webSocket);
            var order = Till.Order(Till.Line(Till.Croissant, 2));
            // A discount of the plug-in's own type with an arbitrary 999 sum is already on the
            // order; the single discount of 60 expected below shows it is replaced, not added to.
            order.DiscountList.Add(new DiscountItem { DiscountType = Tseh85Plugin.DiscountType, Sum = 999 });
            Till.Checkin(order, Till.StaffCard);

            var context = ToPayment(order);

            // Assert.Single also proves that no other discount of any type is left.
            var discount = (DiscountItem)Assert.Single(order.Discounts);
            Assert.Equal((Tseh85Plugin.DiscountType, 60m), (discount.DiscountType, discount.Sum));
            Assert.True(context.ChequeAdditionalInfo.NeedPrint);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void Payment_screen_adds_what_the_guest_paid_in_the_app_and_sends_a_green_cheque_by_email(bool webSocket)
        {
            Till.Use(webSocket);
            var order = Till.Order(Till.Line(Till.Croissant, 2), Till.Line(Till.Cappuccino, 1));
            Till.Checkin(order, Till.MariaCard);

            var context = ToPayment(order);

            // Two payments are expected in this order: 380 under the app type and 40 under the
            // points type.
            Assert.Equal(new[] { ("Цех85 Приложение", 380m), ("Цех85", 40m) }, order.Payments.Select(p => (p.Type.Name, p.Sum)));
            Assert.True(context.ChequeAdditionalInfo.NeedPrint);

            // A second order on another card expects the opposite cheque: no printing, the
            // client's e-mail filled in, and no payments added.
            var green = Till.Order(Till.Line(Till.Croissant, 1));
            Till.Checkin(green, Till.AnnaCard);
            context = ToPayment(green);
            Assert.Equal((false, "anna@example.org"), (context.ChequeAdditionalInfo.NeedPrint, context.ChequeAdditionalInfo.Email));
            Assert.Empty(green.Payments);
        }

        [Fact]
        public void Payment_screen_without_a_card_removes_promo_lines()
        {
            var order = Till.Order(Till.Line(Till.Croissant, 1), Till.Line(Till.PromoSet, 1));

            ToPayment(order);

            // Only the ordinary product survives; the promo set line is removed because no card
            // was checked in.
            Assert.Equal(new[] { "Круассан" }, order.Items.Cast<ProductItem>().Select(i => i.Product.Name));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void Closed_order_is_sent_to_the_service(bool webSocket)
        {
            Till.Use(webSocket);
            var guest = Till.NewGuest(0);
            var order = Till.Order(Till.Line(Till.Croissant, 2));
            Till.Checkin(order, guest.Card);

            // A guest starting at 0 points pays 300 in cash; the service is expected to record a
            // 300 purchase and credit 15 points.
            Close(order, 300);

            // Sending happens off the test thread, so this polls rather than asserting at once.
            Till.Until(() => guest.Purchases.Count == 1);
            Assert.Equal((300m, 15), (guest.Purchases[0].Price, guest.Points));
            Assert.False(Tseh85Plugin.CheckinCache.Contains(order.Id));
        }

        [Fact]
        public void Rejected_purchase_waits_in_the_pool_and_is_sent_again_after_the_next_closed_order()
        {
            Till.Use(true);
            // A fresh upper-case GUID that the service has no client for, so the purchase of the
            // order checked in under it is rejected.
            var card = Guid.NewGuid().ToString().ToUpper();
            var rejected = Till.Order(Till.Line(Till.Cappuccino, 1));
            var info = Till.ClientInfo(Till.AnnaCard);
            info.Id = card;
            // The checkin is written straight into the cache, using a fixture client info whose id
            // is swapped for the unknown card.
            Tseh85Plugin.CheckinCache.AddOrUpdate(rejected.Id, new Resto.Front.Plugins.Brilenor.Cache.OrderCheckin { ClientInfo = info });
            Close(rejected, 80);
            // The checkin leaves the cache even though the purchase was rejected; the purchase
            // itself is expected to wait in the pool.
            Till.Until(() => !Tseh85Plugin.CheckinCache.Contains(rejected.Id));
            // The card is registered with the service only after the rejection, so a resend can
            // now succeed.
            Assert.Null(Till.Service.RegisterCard("79990000000", card));

            var guest = Till.NewGuest(0);
            var next = Till.Order(Till.Line(Till.Croissant, 1));
            Till.Checkin(next, guest.Card);
            // Closing an unrelated order is what sends the pooled purchase again; the 80 purchase
            // then reaches the newly registered card.
            Close(next, 150);

            Till.Until(() => Till.Guest(card).Purchases.Count == 1);
            Assert.Equal(80m, Till.Guest(card).Purchases[0].Price);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void Deleted_order_cancels_its_purchase(bool webSocket)
        {
            Till.Use(webSocket);
            var guest = Till.NewGuest(100);
            var order = Till.Order(Till.Line(Till.Croissant, 1));
            Till.Checkin(order, guest.Card);
            // Seeds the service with a 150 purchase worth 20 points and links the order to the
            // guest, matching the state after a sent purchase.
            Till.Service.Add(new LoyaltyServer.PurchaseRequest { ClientId = guest.Id, Price = 150, Points = 20 });
            Tseh85Plugin.PurchaseClientsIdsCache.AddOrUpdate(order.Id, guest.Id);
            order.Status = OrderStatus.Deleted;

            Till.Host.RaiseOrderChanged(order);

            // Deleting the order cancels the purchase, leaves the guest at 100 points and clears
            // both caches for that order.
            Assert.True(guest.Purchases.Single().Cancelled);
            Assert.Equal(100, guest.Points);
            Assert.False(Tseh85Plugin.PurchaseClientsIdsCache.Contains(order.Id));
            Assert.False(Tseh85Plugin.CheckinCache.Contains(order.Id));
        }

        [Fact]
        public void Points_paid_on_each_order_and_in_the_app_reach_its_checkin()
        {
            var order = Till.Order(Till.Line(Till.Croissant, 1));
            Tseh85Plugin.CheckinCache.AddOrUpdate(order.Id, new Resto.Front.Plugins.Brilenor.Cache.OrderCheckin { ClientInfo = Till.ClientInfo(Till.AnnaCard) });
            Till.Pay(order, "Наличные", 50);
            // The points payment is kept so its sum can be edited below; the 50 cash payment must
            // not count towards PointsToSpend.
            var points = Till.Pay(order, "Цех85", 70);

            Till.Host.RaiseOrderChanged(order);
            Assert.Equal(70, Tseh85Plugin.CheckinCache.GetById(order.Id).PointsToSpend);

            // Editing the payment and raising the change again overwrites PointsToSpend with the
            // new sum.
            points.Sum = 30;
            Till.Host.RaiseOrderChanged(order);
            Assert.Equal(30, Tseh85Plugin.CheckinCache.GetById(order.Id).PointsToSpend);

            var other = Till.Order(Till.Line(Till.Croissant, 1));
            Till.Checkin(other, Till.AnnaCard);
            Till.Pay(other, "Цех85", 30);
            Till.Host.RaiseOrderChanged(other);
            Assert.Equal(30, Tseh85Plugin.CheckinCache.GetById(other.Id).PointsToSpend);

            var app = Till.Order(Till.Line(Till.Croissant, 2), Till.Line(Till.Cappuccino, 1));
            Till.Checkin(app, Till.MariaCard);
            // For an order partly paid in the app, the payment screen stores the 40 points it
            // added as the checkin's PointsToSpend.
            ToPayment(app);
            Assert.Equal(40, Tseh85Plugin.CheckinCache.GetById(app.Id).PointsToSpend);
        }
    }
}
