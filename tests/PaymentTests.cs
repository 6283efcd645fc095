/*
 * Calls the points payment processor and the app payment processor directly through their till API
 * methods. Card scans are fed in by Till.WithScan around CollectData. Each ViewManager is built
 * with the dialog answers it hands back in order, so a test scripts the cashier's input up front.
 * CollectData writes an order checkin into Tseh85Plugin.CheckinCache, Pay turns it into a purchase
 * recorded in PurchaseClientsIdsCache, and ReturnPayment undoes both. Failures are checked by the
 * exception type the till API expects and by what is left in the caches afterwards.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;
using Resto.Front.Plugins.Brilenor;
using Resto.Front.Plugins.Brilenor.Cache;
using Resto.Front.Plugins.Brilenor.Rpc.Methods;
using Xunit;

namespace Brilenor.Tests
{
    public class PaymentTests : TillTest
    {
        private static PaymentProcessor Processor => Till.Processor;
        private static AppPaymentProcessor App => Tseh85Plugin.AppPaymentProcessor;

        /// <summary>
        /// Runs CollectData for the "Цех85" payment type while the given scans are supplied one
        /// after another; when a scan is refused the next one is read, which the scan test relies
        /// on.
        /// </summary>
        private static void CollectData(Order order, ViewManager viewManager, params string[] scans) =>
            Till.WithScan(viewManager, () => Processor.CollectData(order.Id, Till.PaymentType("Цех85").Id, Till.Host.User, null, viewManager, null), scans);

        /// <summary>
        /// Pays the payment's current sum with a fresh transaction id and an empty ViewManager, so
        /// any prompt during Pay has no scripted answer.
        /// </summary>
        private static void PayWithPoints(Order order, IPaymentItem payment) =>
            Processor.Pay(payment.Sum, order, payment, Guid.NewGuid(), Till.Host.PointOfSale, Till.Host.User, Till.Host, null, new ViewManager(), null);

        [Theory, InlineData(true), InlineData(false)]
        public void Loyalty_payment_scans_the_card_takes_points_pays_and_returns(bool webSocket)
        {
            Till.Use(webSocket);
            var guest = Till.NewGuest(200);
            var order = Till.Order(Till.Line(Till.Croissant, 2));

            // The guest holds 200 points and the dialog answers 100, so 100 points are reserved in
            // the order's checkin.
            CollectData(order, new ViewManager(new NumberInputDialogResult(100)), guest.Card);

            var checkin = Tseh85Plugin.CheckinCache.GetById(order.Id);
            Assert.Equal((guest.Id, 100), (checkin.ClientInfo.Id, checkin.PointsToSpend));
            // The points payment is added with a zero sum; OnPaymentAdded fills it in with the 100
            // reserved in the checkin.
            var points = Till.Pay(order, "Цех85", 0);
            Processor.OnPaymentAdded(order, points, Till.Host.User, Till.Host, null, new ViewManager(), null);
            Assert.Equal(100m, points.Sum);
            // A card payment covers the rest of the order, so Pay sees another payment beside the
            // points.
            Till.Pay(order, "Банковская карта", 200);
            PayWithPoints(order, points);
            Assert.Equal(guest.Id, Tseh85Plugin.PurchaseClientsIdsCache.GetById(order.Id));
            // A balance of 200, minus the 100 spent, plus 15 earned on the purchase.
            Assert.Equal(200 - 100 + 15, guest.Points);

            // Returning the 100 restores the full 200 and forgets which client the order's
            // purchase belonged to.
            Processor.ReturnPayment(100, order.Id, points.Type.Id, Guid.NewGuid(), Till.Host.PointOfSale, Till.Host.User, null, new ViewManager(), null);
            Assert.Equal(200, guest.Points);
            Assert.False(Tseh85Plugin.PurchaseClientsIdsCache.Contains(order.Id));
        }

        [Fact]
        public void Scan_takes_only_a_guid_or_a_guid_with_a_dot_suffix_in_any_case()
        {
            Till.Use(false);
            var order = Till.Order(Till.Line(Till.Cappuccino, 1));

            // Three scans in order: one too short, a GUID with a bad suffix, and the staff card in
            // lower case; only the last is accepted.
            CollectData(order, new ViewManager(new NumberInputDialogResult(0)),
                "123", Till.StaffCard.Substring(0, 36) + "X", Till.StaffCard.ToLower());

            // The checkin holds the staff card's client, which shows that the lower-case scan
            // matched.
            Assert.Equal("Иван Петров", Tseh85Plugin.CheckinCache.GetById(order.Id).ClientInfo.Name);
        }

        [Fact]
        public void Check_names_a_combined_dish_by_its_product()
        {
            Till.Use(true);
            var order = Till.Order();
            // A compound item with a croissant as its primary component; the checkin stored below
            // shows the service accepted the check built from it.
            order.ItemList.Add(new CompoundItem { Amount = 1, Primary = new CompoundComponent { Product = Till.Product(Till.Croissant), Price = 150 } });

            CollectData(order, new ViewManager(new NumberInputDialogResult(0)), Till.AnnaCard);

            Assert.True(Tseh85Plugin.CheckinCache.Contains(order.Id));
        }

        [Fact]
        public void Points_dialog_asks_again_until_the_points_fit_the_balance_and_the_order()
        {
            Till.Use(false);
            var guest = Till.NewGuest(120);
            var order = Till.Order(Till.Line(Till.Cappuccino, 1));

            // With a balance of 120, the answer 130 exceeds it, 90 is within it but is still asked
            // again because it does not fit the order, and 50 is kept.
            CollectData(order, new ViewManager(new NumberInputDialogResult(130), new NumberInputDialogResult(90), new NumberInputDialogResult(50)), guest.Card);

            Assert.Equal(50, Tseh85Plugin.CheckinCache.GetById(order.Id).PointsToSpend);
        }

        [Fact]
        public void Collecting_fails_for_an_unknown_card_no_scan_or_a_refused_check_and_offers_the_linked_card()
        {
            Till.Use(false);
            var order = Till.Order(Till.Line(Till.Cappuccino, 1));
            // A GUID the service does not know is refused.
            Assert.Throws<PaymentActionFailedException>(() => CollectData(order, new ViewManager(), Guid.NewGuid().ToString()));
            // With no scan queued the card cannot be read, and the call fails the same way without
            // storing a checkin.
            Assert.Throws<PaymentActionFailedException>(() => Processor.CollectData(order.Id, Guid.Empty, Till.Host.User, null, new ViewManager(), null));
            Assert.False(Tseh85Plugin.CheckinCache.Contains(order.Id));

            // This product is on the till but not on the service, so the check is refused with a
            // message about non-participating items and no checkin is kept.
            var unknownProduct = new Product("Не в меню", 10);
            Till.Host.Products.Add(unknownProduct);
            var refused = Till.Order(Till.Line(unknownProduct.Id, 1));
            var error = Assert.Throws<PaymentActionFailedException>(() => CollectData(refused, new ViewManager(new NumberInputDialogResult(0)), Till.AnnaCard));
            Assert.Contains("не участвующие", error.Message);
            Assert.False(Tseh85Plugin.CheckinCache.Contains(refused.Id));

            // Once the order has a checkin with 5 points, a ViewManager with no answers still
            // makes CollectData fail.
            Till.Checkin(order, Till.AnnaCard, 5);
            Assert.Throws<PaymentActionFailedException>(() => Processor.CollectData(order.Id, Guid.Empty, Till.Host.User, null, new ViewManager(), null));
            // A first answer of 0 keeps the linked card, and the next dialog then sets 3 points.
            Processor.CollectData(order.Id, Guid.Empty, Till.Host.User, null, new ViewManager(0, new NumberInputDialogResult(3)), null);
            Assert.Equal(3, Tseh85Plugin.CheckinCache.GetById(order.Id).PointsToSpend);
            // A first answer of 1 drops the checkin instead.
            Processor.CollectData(order.Id, Guid.Empty, Till.Host.User, null, new ViewManager(1), null);
            Assert.False(Tseh85Plugin.CheckinCache.Contains(order.Id));
        }

        [Fact]
        public void Pay_refuses_without_change_or_card_and_drops_the_checkin_the_service_refuses()
        {
            Till.Use(false);
            var guest = Till.NewGuest(10);
            var order = Till.Order(Till.Line(Till.Croissant, 1));
            // A 100-point payment on its own makes Pay refuse, and adding 100 in cash still
            // refuses while there is no checkin.
            var points = Till.Pay(order, "Цех85", 100);
            Assert.Throws<PaymentActionFailedException>(() => PayWithPoints(order, points));
            Till.Pay(order, "Наличные", 100);
            Assert.Throws<PaymentActionFailedException>(() => PayWithPoints(order, points));

            // The checkin asks for 100 points but the guest holds 10; the service's refusal drops
            // the checkin and records no purchase.
            Till.Checkin(order, guest.Card, 100);
            var error = Assert.Throws<PaymentActionFailedException>(() => PayWithPoints(order, points));
            Assert.Contains("Недостаточно баллов", error.Message);
            Assert.False(Tseh85Plugin.CheckinCache.Contains(order.Id));
            Assert.Empty(guest.Purchases);
        }

        [Fact]
        public void Cancel_and_return_refuse_an_order_paid_elsewhere_or_without_id()
        {
            Till.Use(false);
            var elsewhere = Guid.NewGuid();
            // All three undo methods refuse an order id that is absent from
            // PurchaseClientsIdsCache with PaymentActionFailedException, while a null id raises
            // InvalidOperationException instead.
            Assert.Throws<PaymentActionFailedException>(() => Processor.EmergencyCancelPayment(1, elsewhere, Guid.Empty, Guid.Empty, null, null, null, null, null));
            Assert.Throws<PaymentActionFailedException>(() => Processor.ReturnPayment(1, elsewhere, Guid.Empty, Guid.Empty, null, null, null, null, null));
            Assert.Throws<PaymentActionFailedException>(() => Processor.ReturnPaymentWithoutOrder(1, elsewhere, Guid.Empty, null, null, null, null));
            Assert.Throws<InvalidOperationException>(() => Processor.EmergencyCancelPayment(1, null, Guid.Empty, Guid.Empty, null, null, null, null, null));
            Assert.Throws<InvalidOperationException>(() => Processor.ReturnPayment(1, null, Guid.Empty, Guid.Empty, null, null, null, null, null));
            Assert.Throws<InvalidOperationException>(() => Processor.ReturnPaymentWithoutOrder(1, null, Guid.Empty, null, null, null, null));

            var guest = Till.NewGuest(0);
            // With the order linked to a guest but not held by the host, the cancel still throws
            // and the link stays in the cache.
            Tseh85Plugin.PurchaseClientsIdsCache.AddOrUpdate(elsewhere, guest.Id);
            Assert.Throws<InvalidOperationException>(() => Processor.EmergencyCancelPayment(1, elsewhere, Guid.Empty, Guid.Empty, null, null, null, null, null));
            Assert.True(Tseh85Plugin.PurchaseClientsIdsCache.Contains(elsewhere));
        }

        [Fact]
        public void Points_payment_without_checkin_removes_promo_lines_and_is_cancelled_and_refuses_silent_and_preliminary_calls()
        {
            Till.Use(false);
            var order = Till.Order(Till.Line(Till.Croissant, 1));
            var payment = Till.Pay(order, "Цех85", 10);
            // Without a checkin the points payment is cancelled as soon as it is added.
            Assert.Throws<PaymentActionCancelledException>(() => Processor.OnPaymentAdded(order, payment, null, Till.Host, null, null, null));

            var promo = Till.Order(Till.Line(Till.Croissant, 1), Till.Line(Till.PromoSet, 1));
            // The message about the removed lines is a WPF popup, which does not open here.
            Record.Exception(() => Processor.OnPaymentAdded(promo, payment, null, Till.Host, null, null, null));
            // Only the removal of the promo set line is checked, whatever way the call ends.
            Assert.Equal(new[] { "Круассан" }, promo.Items.Cast<ProductItem>().Select(i => i.Product.Name));

            // Preliminary editing and every silent operation are refused outright.
            Assert.Throws<OperationCanceledException>(() => Processor.OnPreliminaryPaymentEditing(order, payment, null, Till.Host, null, null, null));
            Assert.False(Processor.CanPaySilently(1, order.Id, Guid.Empty, null));
            Assert.Throws<NotSupportedException>(() => Processor.PaySilently(1, order, payment, Guid.Empty, null, null, null, null));
            Assert.Throws<NotSupportedException>(() => Processor.EmergencyCancelPaymentSilently(1, order.Id, Guid.Empty, Guid.Empty, null, null, null, null));
        }

        [Fact]
        public void App_payment_is_taken_only_for_orders_the_service_created()
        {
            // The app processor accepts an order only if its origin is the service's RPC origin or
            // its id is in CreatedDeliverysCache; the foreign order has neither.
            var foreign = Till.Order(Till.Line(Till.Croissant, 1));
            var fromService = Till.Host.AddOrder(new Order { OriginName = RPCMethods.OriginName });
            var created = Till.Order(Till.Line(Till.Croissant, 1));
            Tseh85Plugin.CreatedDeliverysCache.AddOrUpdate(900001, created.Id);

            Assert.Throws<PaymentActionCancelledException>(() => App.CollectData(foreign.Id, Guid.Empty, null, null, null, null));
            App.CollectData(fromService.Id, Guid.Empty, null, null, null, null);
            App.CollectData(created.Id, Guid.Empty, null, null, null, null);

            Assert.Throws<PaymentActionCancelledException>(() => App.ReturnPaymentWithoutOrder(1, foreign.Id, Guid.Empty, null, null, null, null));
            // A null order id passes the check for returns without an order and for silent
            // cancels.
            App.ReturnPaymentWithoutOrder(1, null, Guid.Empty, null, null, null, null);
            App.ReturnPaymentWithoutOrder(1, created.Id, Guid.Empty, null, null, null, null);

            Assert.Throws<PaymentActionCancelledException>(() => App.EmergencyCancelPaymentSilently(1, foreign.Id, Guid.Empty, Guid.Empty, null, null, null, null));
            App.EmergencyCancelPaymentSilently(1, null, Guid.Empty, Guid.Empty, null, null, null, null);
            App.EmergencyCancelPaymentSilently(1, fromService.Id, Guid.Empty, Guid.Empty, null, null, null, null);

            // Preliminary editing cancels for a foreign or missing order and answers true for the
            // two accepted ones.
            Assert.Throws<OperationCanceledException>(() => App.OnPreliminaryPaymentEditing(foreign, null, null, null, null, null, null));
            Assert.Throws<OperationCanceledException>(() => App.OnPreliminaryPaymentEditing(null, null, null, null, null, null, null));
            Assert.True(App.OnPreliminaryPaymentEditing(fromService, null, null, null, null, null, null));
            Assert.True(App.OnPreliminaryPaymentEditing(created, null, null, null, null, null, null));
            // CanPaySilently does not look at the order's origin; it answers true even for the
            // foreign order.
            Assert.True(App.CanPaySilently(1, foreign.Id, Guid.Empty, null));
        }
    }
}
