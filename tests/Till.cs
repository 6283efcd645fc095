using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Devices.KeyHook;
using LoyaltyServer;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders.Payments;
using Resto.Front.Api.Host;
using Resto.Front.Plugins.Brilenor;
using Resto.Front.Plugins.Brilenor.Cache;
using Resto.Front.Plugins.Brilenor.Properties;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;
using Resto.Front.Plugins.Brilenor.WebApiClient;
using Resto.Front.Plugins.Brilenor.Web_Socket;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brilenor.Tests
{
    /// <summary>
    /// One till for the whole run: the host stand-in with the example's menu, the loyalty
    /// replacement on a free port, and the plug-in's parts joined as Tseh85Plugin's constructor
    /// joins them. The constructor itself cannot run here: its overlay is a WPF window.
    /// </summary>
    /// <summary>Each test class starts the till before its tests are compiled (see Till's constructor).</summary>
    public abstract class TillTest
    {
        protected TillTest()
        {
            Till.Start();
            lock (Till.Host.Messages) Till.Host.Messages.Clear();
        }
    }

    internal static class Till
    {
        public static readonly FrontHost Host;
        public static readonly KeyboardListener Listener = new KeyboardListener();
        public static readonly PaymentProcessor Processor;
        public static readonly string SeedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
        public static LoyaltyHost Server;
        public static readonly int Port;

        public static readonly Guid Croissant = new Guid("0b1c2d3e-0000-4000-8000-000000000001");
        public static readonly Guid Cappuccino = new Guid("0b1c2d3e-0000-4000-8000-000000000002");
        public static readonly Guid PromoSet = new Guid("0b1c2d3e-0000-4000-8000-000000000003");
        public static readonly Guid Chocolate = new Guid("0b1c2d3e-0000-4000-8000-000000000011");
        public const string AnnaCard = "6F9619FF-8B86-D011-B42D-00C04FC964FF";
        public const string StaffCard = "3F2504E0-4F89-11D3-9A0C-0305E82C3301.staff";
        public const string MariaCard = "A0EEBC99-9C0B-4EF8-BB6D-6BB9BD380A11";

        static Till()
        {
            // The service runs in this process and its requests wait on the thread pool, which
            // the plug-in's blocking calls hold: give it room, as a separate process would have.
            // The web API client leaves its responses open, and Mono holds a connection for each
            // until it is collected: so the host lifts the limit of two connections to a server.
            ThreadPool.SetMinThreads(64, 64);
            ServicePointManager.DefaultConnectionLimit = 1000;
            Port = FreePort();
            var settings = Settings.Default;
            settings["ApiEndpoint"] = $"http://127.0.0.1:{Port}/api/";
            settings["WebSocketUrl"] = $"ws://127.0.0.1:{Port}/ws";
            settings["WebSocketCallBackTimeOut"] = 3;
            settings["ProductsCountInRequest"] = 2;
            settings["TimeoutSeconds"] = 5;
            Server = new LoyaltyHost(Port, SeedPath);

            Host = new FrontHost(Path.Combine(Path.GetTempPath(), "brilenor-tests-" + Guid.NewGuid().ToString("N"))).Install();
            Example.Program.FillTill(Host);
            Host.RestrictedProducts.Add(Cappuccino);
            // The plug-in's types read PluginContext when they load, and Mono loads them when it
            // compiles a method that uses them: so they are named only in methods called from here on.
            Processor = JoinPlugin();
        }

        /// <summary>What Tseh85Plugin's constructor runs, in its order, but the overlay.</summary>
        private static PaymentProcessor JoinPlugin()
        {
            var settings = Settings.Default;
            Tseh85Plugin.DiscountType = PluginContext.Operations.TryGetDiscountTypeById(settings.DiscountGuid);
            var processor = new PaymentProcessor(Listener);
            Tseh85Plugin.AppPaymentProcessor = new AppPaymentProcessor();
            Tseh85Plugin.PaymentTypes = PluginContext.Operations.GetActivePaymentTypes(processor).ToList();
            Tseh85Plugin.AppPaymentTypes = PluginContext.Operations.GetActivePaymentTypes(Tseh85Plugin.AppPaymentProcessor).ToList();
            Tseh85Plugin.CardPaymentsGuids.Add(Guid.Parse(settings.CardPaymentsGuids));
            new Buttons(Listener);
            new OrderChangedSubscriber(processor, Tseh85Plugin.AppPaymentProcessor);

            Tseh85Plugin.IsWorksViaWebSocket = true;
            Tseh85Plugin.WebSocket = Tseh85WebSocket.GetInstance();
            Extensions.SyncNomenclature();
            Tseh85Plugin.IsWorksViaWebSocket = false;
            Tseh85WebApiClient.SyncShopId();
            Extensions.SyncNomenclature();
            return processor;
        }

        public static void Start() { }

        /// <summary>Chooses the transport, as the WorkViaWebsocket setting does.</summary>
        public static void Use(bool webSocket) => Tseh85Plugin.IsWorksViaWebSocket = webSocket;

        public static LoyaltyService Service => Server.Service;

        public static Product Product(Guid id) => Host.Products.First(p => p.Id == id);

        public static ProductItem Line(Guid product, decimal amount) =>
            new ProductItem { Product = Product(product), Amount = amount, Price = Product(product).Price };

        /// <summary>An order the cashier opened, with its lines.</summary>
        public static Order Order(params ProductItem[] lines) => Host.AddOrder(Resto.Front.Api.Host.Order.Open(0, lines));

        public static PaymentType PaymentType(string name) => Host.PaymentTypes.First(t => t.Name == name);

        public static PaymentItem Pay(Order order, string paymentType, decimal sum)
        {
            var payment = new PaymentItem { Type = PaymentType(paymentType), Sum = sum };
            order.PaymentList.Add(payment);
            return payment;
        }

        /// <summary>Runs a cashier's action that waits for a scan, and scans the text once it asks for it.</summary>
        public static void WithScan(ViewManager viewManager, Action action, params string[] scans)
        {
            var task = Task.Run(action);
            Until(() => viewManager.ProgressMessages.Count > 0 || task.IsCompleted);
            foreach (var scan in scans) KeyboardListener.Type(scan + "\n");
            task.GetAwaiter().GetResult();
        }

        public static void Until(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "The condition was not met in time.");
                Thread.Sleep(50);
            }
        }

        public static bool HasMessage(string text) { lock (Host.Messages) return Host.Messages.Any(m => m.Contains(text)); }

        public static Guest Guest(string card) => Service.FindByCard(card);

        /// <summary>A guest the service knows, with a new card.</summary>
        public static Guest NewGuest(int points, int type = 0)
        {
            var guest = new Guest { Card = Guid.NewGuid().ToString().ToUpper(), Phone = 79000000000, Name = "Тест", Points = points, Type = type };
            lock (Service.Guests) Service.Guests.Add(guest);
            return guest;
        }

        /// <summary>The guest as the plug-in reads it over the chosen transport.</summary>
        public static IClientInfo ClientInfo(string card) =>
            Tseh85Plugin.IsWorksViaWebSocket ? (IClientInfo)Tseh85Plugin.WebSocket.GetClientInfo(card) : Tseh85WebApiClient.GetClientInfo(card);

        public static OrderCheckin Checkin(Order order, string card, int points = 0)
        {
            var checkin = new OrderCheckin { ClientInfo = ClientInfo(card), PointsToSpend = points };
            Tseh85Plugin.CheckinCache.AddOrUpdate(order.Id, checkin);
            return checkin;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
