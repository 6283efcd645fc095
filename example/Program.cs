// The start: a short program doing the front host's part. It fills the host stand-in with a small
// menu and till data, loads the plug-in as the host does (in its own AppDomain, configured by the
// plug-in's .dll.config), reports the outcome and disposes the plug-in.
using System;
using System.IO;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Host;
using Resto.Front.Plugins.Brilenor;

namespace Example
{
    /// <summary>
    /// Main only builds a separate AppDomain and runs Run inside it, so the host, the till data and
    /// the plug-in all live in that domain. Run is static, so the delegate handed to DoCallBack
    /// carries no object across the domain boundary.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // ApplicationBase keeps the example's own folder, so the new domain loads the plug-in
            // and its references from there. ConfigurationFile makes that domain read the
            // plug-in's .dll.config as its application configuration instead of the executable's
            // config.
            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resto.Front.Plugins.Brilenor.dll.config")
            };
            // DoCallBack runs Run synchronously in the new domain, so Main ends only after Run has
            // printed its last line. Creating a second AppDomain works on .NET Framework and Mono,
            // not on .NET Core or later.
            AppDomain.CreateDomain("Brilenor plug-in", null, setup).DoCallBack(Run);
        }

        private static void Run()
        {
            var host = new FrontHost(Path.Combine(Path.GetTempPath(), "brilenor-example")).Install();
            // The till is filled before the plug-in is constructed, so whatever the plug-in reads
            // from the host when it starts already holds these products and types.
            FillTill(host);
            try
            {
                // The using disposes the plug-in right after the one line, so both its constructor
                // and its Dispose run inside this try. A throw from either skips the next line and
                // goes to the catch.
                using (new Tseh85Plugin())
                    Console.WriteLine("EXAMPLE: the plug-in started.");
                Console.WriteLine("EXAMPLE: the plug-in was disposed.");
            }
            catch (Exception e)
            {
                // GetBaseException follows InnerException down to the innermost exception. A
                // failure wrapped by reflection or a type initializer is therefore reported by its
                // root type and message, which the next test searches for the WPF assembly name.
                var root = e.GetBaseException();
                Console.WriteLine($"EXAMPLE: the start stopped: {root.GetType().Name}: {root.Message}");
                if (root.Message.Contains("PresentationFramework"))
                    Console.WriteLine("EXAMPLE: the plug-in's overlay (Tseh85Overlay, OrderOverlay) is a WPF window; WPF does not run on Linux or Mono, so the start ends there.");
            }
            Console.WriteLine($"EXAMPLE: {host.Messages.Count} message(s) to the cashier, plug-ins menu: {string.Join(", ", host.PluginsMenu.Keys)}");
        }

        /// <summary>A small till: menu, payment and discount types, order types.</summary>
        public static void FillTill(FrontHost host)
        {
            var bakery = new NamedEntity("Выпечка");
            var drinks = new NamedEntity("Напитки");
            var additions = new NamedEntity("Добавки");
            var promo = new NamedEntity("Промо");
            // The modifier is created first because the croissant's group modifier refers to it.
            // It is left out of the hall's products below, so it appears only as the croissant's
            // addition.
            var chocolate = new Product("Шоколад", 20, additions) { Id = new Guid("0b1c2d3e-0000-4000-8000-000000000011"), Number = "201", Type = ProductType.MODIFIER, Parent = additions };
            var croissant = new Product("Круассан", 150, bakery) { Id = new Guid("0b1c2d3e-0000-4000-8000-000000000001"), Number = "101" };
            croissant.GroupModifiers.Add(new GroupModifier(additions, chocolate));
            var cappuccino = new Product("Капучино", 80, drinks) { Id = new Guid("0b1c2d3e-0000-4000-8000-000000000002"), Number = "102", Type = ProductType.GOODS };
            var promoSet = new Product("Промо-набор", 1, promo) { Id = new Guid("0b1c2d3e-0000-4000-8000-000000000003"), Number = "103" };
            host.Products.AddRange(new[] { croissant, cappuccino, chocolate, promoSet });
            var hall = new Section("Зал");
            hall.TableList.Add(new Table { Number = 1 });
            hall.Products.AddRange(new[] { croissant, cappuccino, promoSet });
            host.Sections.Add(hall);
            // Cappuccino is registered with nothing remaining, while the promo set and the
            // modifier get no remaining-amount entry at all.
            host.RemainingAmounts[croissant] = 12;
            host.RemainingAmounts[cappuccino] = 0;

            host.PaymentTypes.Add(new PaymentType("Цех85", PaymentTypeKind.External, "Цех85"));
            host.PaymentTypes.Add(new PaymentType("Цех85 Приложение", PaymentTypeKind.External, "Цех85 Приложение"));
            host.PaymentTypes.Add(new PaymentType("Наличные", PaymentTypeKind.Cash));
            // Like the products, the card payment type and the discount type get fixed ids, so
            // they are the same on every run.
            host.PaymentTypes.Add(new PaymentType("Банковская карта", PaymentTypeKind.Card) { Id = new Guid("8e0b6f3a-1c2d-4e5f-8a9b-0c1d2e3f4a5b") });
            host.DiscountTypes.Add(new NamedEntity("Скидка сотрудника") { Id = new Guid("5d3c9a52-4f0e-4c47-9b8e-2a6f1e0c7d11") });
            host.OrderTypes.Add(new OrderType("Доставка курьером", OrderServiceTypes.DeliveryByCourier));
            host.OrderTypes.Add(new OrderType("Самовывоз", OrderServiceTypes.DeliveryByClient));
            host.RemovalTypes.Add(new RemovalType("Без списания", WriteoffType.None));
            host.CancelCauses.Add(new NamedEntity("Отказ гостя"));
        }
    }
}
