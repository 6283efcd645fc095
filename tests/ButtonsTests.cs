/*
 * These tests press the plug-in's buttons, which the host keeps in PluginsMenu and
 * OrderEditButtons, and then check what follows: the state of Till.Service, the guests found by
 * card, the host's messages and the lines of the order. Each ViewManager is built with the answers
 * its dialogs will receive. A ViewManager built with no answers closes every dialog. The theories
 * run each case twice, once with webSocket true and once with false.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Host;
using Xunit;

namespace Brilenor.Tests
{
    public class ButtonsTests : TillTest
    {
        [Theory, InlineData(true), InlineData(false)]
        public void Menu_upload_button_sends_the_menu_and_in_socket_mode_the_stop_list(bool webSocket)
        {
            Till.Use(webSocket);
            // The webSocket flag is put into the product name, so the two runs of this theory
            // create products with different names. Because the id is added to RestrictedProducts,
            // IsProductSellingRestricted returns true for it.
            var eclair = new Product("Эклер " + webSocket, 90, Till.Host.Products[0].Category as NamedEntity) { Number = "104" };
            Till.Host.Products.Add(eclair);
            Till.Host.Sections[0].Products.Add(eclair);
            Till.Host.RestrictedProducts.Add(eclair.Id);

            // No printer is passed, and the ViewManager has no queued answers.
            Till.Host.PluginsMenu["Цех85: Выгрузка номенклатуры"]((new ViewManager(), null));

            Till.Until(() => Till.Service.Menu.ContainsKey(eclair.Id.ToString()));
            if (webSocket)
                Till.Until(() => Till.Service.StopList.TryGetValue(eclair.Id.ToString(), out var allowed) && !allowed);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void Registration_button_binds_the_scanned_card_to_the_phone(bool webSocket)
        {
            Till.Use(webSocket);
            // A new GUID in upper case gives a card that no guest has yet.
            var card = Guid.NewGuid().ToString().ToUpper();
            var viewManager = new ViewManager(new PhoneInputDialogResult("+79990001122"));

            Till.WithScan(viewManager, () => Till.Host.PluginsMenu["Цех85: Регистрация нового клиента"]((viewManager, null)), card);

            // The expected phone is the number typed into the dialog without its plus sign, held
            // as the number 79990001122.
            Assert.Equal(79990001122, Till.Guest(card).Phone);
            Assert.True(Till.HasMessage("Карта зарегистрирована"));
        }

        [Fact]
        public void Registration_refuses_a_card_already_bound_and_a_missing_scan()
        {
            Till.Use(false);
            var guests = Till.Service.Guests.Count;
            var viewManager = new ViewManager(new PhoneInputDialogResult("+79990001122"));
            // AnnaCard already belongs to a guest, so registering it under another phone must be
            // refused.
            Till.WithScan(viewManager, () => Till.Host.PluginsMenu["Цех85: Регистрация нового клиента"]((viewManager, null)), Till.AnnaCard);
            Assert.True(Till.HasMessage("Карта уже зарегистрирована в системе лояльности!"));

            var owner = new ViewManager(new PhoneInputDialogResult("+79161234567"));
            // A second phone number is used here, and the test expects the message that this phone
            // already owns the card. The guest count must not change.
            Till.WithScan(owner, () => Till.Host.PluginsMenu["Цех85: Регистрация нового клиента"]((owner, null)), Till.AnnaCard);
            Assert.True(Till.HasMessage("уже владеет этой картой"));
            Assert.Equal(guests, Till.Service.Guests.Count);

            // With no scan and no queued answer, the button must not create a guest.
            Till.Host.PluginsMenu["Цех85: Регистрация нового клиента"]((new ViewManager(), null));
            Assert.Equal(guests, Till.Service.Guests.Count);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void Card_replacement_button_moves_the_guest_to_the_scanned_card(bool webSocket)
        {
            Till.Use(webSocket);
            var guest = Till.NewGuest(10);
            var oldCard = guest.Card;
            var newCard = Guid.NewGuid().ToString().ToUpper() + ".NEW";
            // The first dialog receives the old card, and the new card comes from the scan.
            var viewManager = new ViewManager(new CardInputDialogResult(oldCard));

            Till.WithScan(viewManager, () => Till.Host.PluginsMenu["Цех85: Замена карты"]((viewManager, null)), newCard);

            Assert.Same(guest, Till.Guest(newCard));
            Assert.Null(Till.Guest(oldCard));
            Assert.True(Till.HasMessage("Карта заменена"));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void Transfer_button_puts_the_guests_app_cart_into_the_order(bool webSocket)
        {
            Till.Use(webSocket);
            var order = Till.Order();
            Till.Checkin(order, Till.MariaCard);

            Till.Host.OrderEditButtons["Цех85: Перенести в заказ"]((order, Till.Host, new ViewManager()));

            var lines = order.Items.Cast<ProductItem>().ToList();
            Assert.Equal(new[] { "Круассан", "Капучино" }, lines.Select(l => l.Product.Name));
            Assert.Equal(new[] { 2m, 1m }, lines.Select(l => l.Amount));
            // The total is traced as 2 croissants × 150 = 300, plus the chocolate modifier at 2 ×
            // 20 = 40, plus 1 cappuccino × 80, which gives the FullSum of 420 checked below.
            Assert.Equal(new[] { 150m, 80m }, lines.Select(l => l.Price));
            var chocolate = Assert.Single(lines[0].Modifiers);
            Assert.Equal((Till.Chocolate, 2m, 20m), (chocolate.Product.Id, chocolate.Amount, chocolate.Price));
            Assert.Equal(420m, order.FullSum);
            Assert.True(Till.HasMessage($"В заказ №{order.Number} добавлены продукты"));
        }
    }
}
