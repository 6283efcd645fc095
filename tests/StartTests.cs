/*
 * Starts the till with the plugin and checks the token, the shop registration, the menu and
 * stop-list uploads, and the added buttons and payment types.
 */
using System;
using System.Linq;
using Resto.Front.Plugins.Brilenor;
using Xunit;

namespace Brilenor.Tests
{
    public class StartTests : TillTest
    {
        [Fact]
        public void Start_connects_both_transports_uploads_the_menu_and_adds_the_buttons()
        {
            Till.Use(true);

            Assert.False(string.IsNullOrEmpty(Tseh85Plugin.WebSocket.Token));
            Assert.Contains(Till.Host.TerminalsGroup.Id.ToString(), Till.Service.Shops.Keys);
            Till.Until(() => Till.Service.Menu.ContainsKey(Till.Croissant.ToString()) && Till.Service.Menu.ContainsKey(Till.Chocolate.ToString()));
            // Cappuccino must appear in the stop list with a false value; a missing entry fails
            // the condition just as a true one does.
            Till.Until(() => Till.Service.StopList.TryGetValue(Till.Cappuccino.ToString(), out var allowed) && !allowed);
            // The key sequences are compared element by element, so these three entries must be
            // the only ones and must appear in this order.
            Assert.Equal(new[] { "Цех85: Выгрузка номенклатуры", "Цех85: Регистрация нового клиента", "Цех85: Замена карты" }, Till.Host.PluginsMenu.Keys);
            Assert.Contains("Цех85: Перенести в заказ", Till.Host.OrderEditButtons.Keys);
            Assert.Equal(new[] { "Цех85" }, Tseh85Plugin.PaymentTypes.Select(t => t.Name));
            Assert.Equal(new[] { "Цех85 Приложение" }, Tseh85Plugin.AppPaymentTypes.Select(t => t.Name));
        }
    }
}
