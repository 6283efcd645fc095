/*
 * Runs the plug-in's cafe-session and Dispose handling on an instance created without its
 * constructor. Subscribe looks up a private handler by name and binds it to a host notification,
 * and disposing the returned subscription unhooks it again. The closing test fills every static
 * cache, raises the closing event and checks that each cache is empty. It then adds a product and
 * checks the menu the service receives when the session opens.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reflection;
using System.Runtime.Serialization;
using Get.Common.Cache;
using Resto.Front.Api.Host;
using Resto.Front.Api.UI;
using Resto.Front.Plugins.Brilenor;
using Resto.Front.Plugins.Brilenor.Cache;
using Xunit;

namespace Brilenor.Tests
{
    /// <summary>
    /// The plug-in object itself cannot be constructed here (its constructor needs WPF), so these
    /// take one without its constructor and join its handlers to the host as the constructor does.
    /// </summary>
    public class SessionTests : TillTest
    {
        private readonly Tseh85Plugin _plugin;

        public SessionTests()
        {
            // GetUninitializedObject leaves every instance field at its default, so a test must
            // set any field a handler reads, as the Dispose test does for _subscriptions.
            _plugin = (Tseh85Plugin)FormatterServices.GetUninitializedObject(typeof(Tseh85Plugin));
        }

        private IDisposable Subscribe(IObservable<(IReceiptPrinter, IViewManager)> notification, string handler)
        {
            var method = typeof(Tseh85Plugin).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic);
            // The delegate type must match the handler's signature exactly, or CreateDelegate
            // throws.
            return notification.Subscribe((Action<(IReceiptPrinter, IViewManager)>)method.CreateDelegate(typeof(Action<(IReceiptPrinter, IViewManager)>), _plugin));
        }

        [Fact]
        public void Closing_the_cafe_session_clears_the_caches_and_opening_it_resyncs_the_menu()
        {
            Till.Use(false);
            Tseh85Plugin.CreatedDeliverysCache.AddOrUpdate(1, Guid.NewGuid());
            Tseh85Plugin.CheckinCache.AddOrUpdate(Guid.NewGuid(), new OrderCheckin());
            Tseh85Plugin.PurchaseClientsIdsCache.AddOrUpdate(Guid.NewGuid(), "guest");
            Tseh85Plugin.CallBackDataList.AddOrUpdate(Guid.NewGuid(), "{}");

            // The subscription is disposed right after the single event, so the handler does not
            // stay attached for later tests.
            using (Subscribe(Till.Host.CafeSessionClosing, "ClearOnCafeClosing"))
                Till.Host.CafeSessionClosingSubject.OnNext((null, new ViewManager()));

            Assert.Empty(Tseh85Plugin.CreatedDeliverysCache.GetAllEntities());
            Assert.Empty(Tseh85Plugin.CheckinCache.GetAllEntities());
            Assert.Empty(Tseh85Plugin.PurchaseClientsIdsCache.GetAllEntities());
            Assert.Empty(Tseh85Plugin.CallBackDataList.GetAllEntities());

            // The bun shares the croissant's category and is added to the first section, which
            // puts it among the products the opening handler sends.
            var bun = new Product("Булочка", 40, Till.Product(Till.Croissant).Category as NamedEntity);
            Till.Host.Products.Add(bun);
            Till.Host.Sections[0].Products.Add(bun);
            using (Subscribe(Till.Host.CafeSessionOpening, "CafeSessionOpening"))
                Till.Host.CafeSessionOpeningSubject.OnNext((null, new ViewManager()));
            Assert.Contains(bun.Id.ToString(), Till.Service.Menu.Keys);
        }

        [Fact]
        public void Dispose_closes_the_database_and_the_subscriptions()
        {
            var subscriptions = new CompositeDisposable(Subscribe(Till.Host.CafeSessionClosing, "ClearOnCafeClosing"));
            typeof(Tseh85Plugin).GetField("_subscriptions", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(_plugin, subscriptions);
            var database = new DataBase(Path.Combine(Till.Host.DataDirectory, "dispose.db"));
            // Tseh85Plugin.Db is static, so it is swapped for a separate database that Dispose
            // closes, and the shared one is restored in finally for the other tests.
            var shared = Tseh85Plugin.Db;
            Tseh85Plugin.Db = database;
            try
            {
                _plugin.Dispose();
            }
            finally
            {
                Tseh85Plugin.Db = shared;
            }

            Assert.True(subscriptions.IsDisposed);
            // Any use of the closed database must throw.
            Assert.ThrowsAny<Exception>(() => database.CreateNewCollection<int, int>("any").Contains(1));
        }
    }
}
