/*
 * Entry point of the plug-in for the point-of-sale front. The constructor registers two payment
 * processors and stops with an exception when either has no active payment type on the till. It
 * then parses card payment ids from settings, logs the till's payment and discount types, and adds
 * UI and order-change subscribers. Depending on a setting, it either streams stop-list changes to
 * a websocket or syncs the shop id over a web API, and both paths sync the nomenclature. Session
 * notifications clear the shared LiteDB caches, and Dispose releases every subscription before
 * closing the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using AustinHarris.JsonRpc;
using Get.Common.Cache;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Common;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Plugins.Brilenor.Cache;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using Resto.Front.Plugins.Brilenor.Rpc.Methods;
using Resto.Front.Plugins.Brilenor.UI;
using Resto.Front.Plugins.Brilenor.Web_Socket;
using Devices.KeyHook;
using Resto.Front.Api.Data.Orders.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Plugins.Brilenor.Properties;
using Resto.Front.Plugins.Brilenor.WebApiClient;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;


namespace Resto.Front.Plugins.Brilenor
{
    [PluginLicenseModuleId(21016318)]
    public class Tseh85Plugin : IFrontPlugin
    {
        private static readonly object[] services = { new RPCMethods() };
        private static readonly Assembly PluginAssembly = typeof(Tseh85Plugin).Assembly;
        private static readonly AssemblyName PluginAssemblyName = PluginAssembly.GetName();

        
        /// <summary>
        /// Static initializers run when the type is first used, so PluginContext must already be
        /// available then. The four collections below all live in this one database file.
        /// </summary>
        public static DataBase Db =  new DataBase(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Tseh85LiteDb.db"));
        
        /// <summary>
        /// Read once when the type is initialized, so a later change to the terminal group's price
        /// category is not seen here.
        /// </summary>
        public static IPriceCategory PriceCategory = PluginContext.Operations.GetHostTerminalsGroup().PriceCategory;

        /// <summary>
        /// These four collections are emptied at each cafe session closing. CallBackDataList is
        /// also emptied at session opening.
        /// </summary>
        public static readonly LiteDatabaseCollection<long, Guid> CreatedDeliverysCache = Db.CreateNewCollection<long, Guid>("CreatedDeliverysCache");
        public static readonly LiteDatabaseCollection<Guid, OrderCheckin> CheckinCache = Db.CreateNewCollection<Guid, OrderCheckin>("CheckinCache");
        public static readonly LiteDatabaseCollection<Guid, string> PurchaseClientsIdsCache = Db.CreateNewCollection<Guid, string>("PurchaseClientsIdsCache");
        public static readonly LiteDatabaseCollection<Guid, string> CallBackDataList = Db.CreateNewCollection<Guid, string>("CallBackDataList");
        /// <summary>
        /// Chosen once from settings: true takes the websocket branch in the constructor, false
        /// takes the web API branch.
        /// </summary>
        public static  bool IsWorksViaWebSocket = Settings.Default.WorkViaWebsocket;
        internal static readonly FailedRequestsPool FailedRequests = new FailedRequestsPool();

        public static Tseh85WebSocket WebSocket;

        public static IDiscountType DiscountType { get; set; }
        public static List<IPaymentType> AppPaymentTypes;
        public static List<IPaymentType> PaymentTypes ;
        /// <summary>
        /// Filled in the constructor from the comma-separated CardPaymentsGuids setting. Here it
        /// only decides which payment types are logged with the Card label.
        /// </summary>
        public static List<Guid> CardPaymentsGuids = new List<Guid>();

        public static AppPaymentProcessor AppPaymentProcessor;
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// Threshold for stop-list updates: a product whose remaining amount is at or below this
        /// value is sent with false, and one above it is sent with true.
        /// </summary>
        private int _allowedAmount = Settings.Default.StopListAmount;


        public Tseh85Plugin()
        {
            // Hooked first so that unhandled app-domain exceptions and unobserved task exceptions
            // raised during and after the rest of startup are logged.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            // A null result means the configured id matched no discount type; the branch below
            // then logs every available discount type so the right id can be found.
            DiscountType = PluginContext.Operations.TryGetDiscountTypeById(Settings.Default.DiscountGuid);
           
            string message = "Discounts:";
            if (DiscountType == null)
            {
                message += "!!! Discount for employees is not configured !!!";
                foreach (IDiscountType discount in PluginContext.Operations.GetDiscountTypes())
                {
                    message += $"\nid: {discount.Id} - {discount.Name}";
                }
            }
            else
            {
                // Plain assignment replaces the "Discounts:" prefix, so the logged message is only
                // this employee-discount line.
                message = $"\nEmployee discount: {DiscountType.Name} - {DiscountType.Id}";
            }

            PluginContext.Log.Info(message);
            // The same listener instance is handed to the payment processor, Buttons and
            // Tseh85Overlay.
            var listener = new KeyboardListener();
            var tseh85PaymentProcessor = new PaymentProcessor(listener);
            AppPaymentProcessor = new AppPaymentProcessor();

            // Registration errors are only logged, so construction goes on to the payment-type
            // checks below.
            try
            {
                _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(tseh85PaymentProcessor, false));
                _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(AppPaymentProcessor,false));
            }
            catch (LicenseRestrictionException e)
            {
                PluginContext.Log.Error(e.Message);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
            }
        
            PaymentTypes = PluginContext.Operations.GetActivePaymentTypes(tseh85PaymentProcessor).ToList();
            // A till with no external payment type of the processor's key gets an empty list here,
            // and so does the one for AppPaymentTypes; either stops the plug-in.
            if (!PaymentTypes.Any())
            {
                PluginContext.Log.Error("It is necessary to set up an external payment type with the type \"" + tseh85PaymentProcessor.PaymentSystemName + "\"");
                PluginContext.Operations.AddErrorMessage("Необходимо настроить внешний тип оплаты с типом \"" + tseh85PaymentProcessor.PaymentSystemName + "\". Плагин остановлен..", "Пекарня", null);
                throw new Exception("Plugin is not configured.");
            }
            
            // Each active payment type of the processor is logged with its name and kind.
            foreach (var pay in  PaymentTypes) PluginContext.Log.Info($"PaymentType: {pay.Name} - {pay.Kind}");
            AppPaymentTypes = PluginContext.Operations.GetActivePaymentTypes(AppPaymentProcessor).ToList();
            if (!AppPaymentTypes.Any())
            {
                PluginContext.Log.Error("It is necessary to set up an external payment type with the type \"" + AppPaymentProcessor.PaymentSystemName + "\"");
                PluginContext.Operations.AddErrorMessage("Необходимо настроить внешний тип оплаты с типом \"" + AppPaymentProcessor.PaymentSystemName + "\". Плагин остановлен..", "Пекарня", null);
                throw new Exception("Plugin is not configured.");
            }
            foreach (var pay in  AppPaymentTypes) PluginContext.Log.Info($"AppPaymentType: {pay.Name} - {pay.Kind}");
            
            // Example: "a-guid, b-guid" is split on commas, and each part is trimmed and parsed. A
            // part that fails Guid.TryParse is skipped without a message, and a value without a
            // comma is parsed as one id.
            if (!string.IsNullOrEmpty(Settings.Default.CardPaymentsGuids))
            {
                if (Settings.Default.CardPaymentsGuids.Contains(','))
                {
                    string[] strings = Settings.Default.CardPaymentsGuids.Split(',');
                    foreach (string card in strings)
                    {
                        if (Guid.TryParse(card.Trim(), out Guid g))
                        {
                            CardPaymentsGuids.Add(g);  
                        }
                    }
                }
                else
                {
                    if (Guid.TryParse(Settings.Default.CardPaymentsGuids.Trim(), out Guid g))
                    {
                        CardPaymentsGuids.Add(g);  
                    }
                }
            }

            // Only payment types owned by neither processor are listed. Each one is labelled Cash
            // when its name is exactly that string, Card when its id is in CardPaymentsGuids, and
            // Other otherwise.
            var paymentTypes = PluginContext.Operations.GetPaymentTypes();
            
            string pMessage = "Payments types:";
            foreach (var paymentType in paymentTypes)
            {
                if (!PaymentTypes.Any(x=> x.Id  == paymentType.Id) && !AppPaymentTypes.Any(x=> x.Id  == paymentType.Id))
                {
                    if (paymentType.Name == "Наличные")
                    {
                        pMessage += $"\nid: {paymentType.Id} - (Cash = 0) {paymentType.Name}";
                    }
                    else if (CardPaymentsGuids.Contains(paymentType.Id))
                    {
                        pMessage += $"\nid: {paymentType.Id} - (Card = 1) {paymentType.Name}";
                    }
                    else
                    {
                        pMessage += $"\nid: {paymentType.Id} - (Other =2) {paymentType.Name}";
                    }    
                }
            }

            PluginContext.Log.Info(pMessage);

            // Each of these objects is added to _subscriptions so that Dispose releases them
            // together. None of this runs if a payment-type check above has thrown.
            var buttons = new Buttons(listener);
            _subscriptions.Add(buttons);
            var subscriber = new OrderChangedSubscriber(tseh85PaymentProcessor, AppPaymentProcessor);
            _subscriptions.Add(subscriber);
            var tseh85Overlay = new Tseh85Overlay(listener);
            _subscriptions.Add(tseh85Overlay);
            

            if (IsWorksViaWebSocket)
            {
                // The websocket instance comes from GetInstance before the nomenclature sync and
                // before the subscription that sends through it.
                WebSocket = Tseh85WebSocket.GetInstance();
                Extensions.SyncNomenclature();
                // On each notification, all remaining amounts are read again and compared with the
                // Nomenclature snapshot using RemainingsComparer. Added means present now but not
                // in the snapshot, Changed means present in both with a different amount, and
                // Deleted means present only in the snapshot. Intersect yields the current pairs,
                // so x.Value is the new amount and the indexer gives the old one. ToArray fixes
                // all three sets before Do replaces the snapshot.
                _subscriptions.Add(PluginContext.Notifications.ProductsRemainingAmountsChanged
                    .Select(_ => PluginContext.Operations.GetProductsRemainingAmounts())
                    .Select(currentAmounts => new
                    {
                        AddedProducts = currentAmounts.Except(Nomenclature.ProductsRemainingAmounts, Nomenclature.RemainingsComparer).ToArray(),
                        ChangedProducts = currentAmounts.Intersect(Nomenclature.ProductsRemainingAmounts, Nomenclature.RemainingsComparer)
                                                        .Where(x => x.Value - Nomenclature.ProductsRemainingAmounts[x.Key] != decimal.Zero)
                                                        .Select(x => x.Key)
                                                        .ToArray(),
                        DeletedProducts = Nomenclature.ProductsRemainingAmounts.Except(currentAmounts, Nomenclature.RemainingsComparer)
                                                        .ToArray(),
                        ProductsRemainingAmounts = currentAmounts
                    })
                    .Do(changes => Nomenclature.ProductsRemainingAmounts = changes.ProductsRemainingAmounts)
                    .Select(changes =>
                    {
                        // By now Do has replaced the snapshot, so
                        // Nomenclature.ProductsRemainingAmounts[c] below gives the new amount of a
                        // changed product.
                        var stopListProducts = new List<StopListProduct>();

						if (changes.AddedProducts.Length > 0)
						{
							// Example with an allowed amount of 2: a newly listed product with 1
							// left is sent as (id, false), while one with 5 left is not sent at
							// all. A product that changes to 5 is sent as (id, true), and a
							// product that disappears from the amounts is sent as (id, true).
							foreach (var product in changes.AddedProducts.Where(c => c.Value <= _allowedAmount))
							{
                                stopListProducts.Add(new StopListProduct(product.Key.Id, false));
                            }
						}
                        if (changes.ChangedProducts.Length > 0)
                        {
							foreach (var product in changes.ChangedProducts.Where(c => Nomenclature.ProductsRemainingAmounts[c] <= _allowedAmount))
							{
                                stopListProducts.Add(new StopListProduct(product.Id, false));
                            }
                            foreach (var product in changes.ChangedProducts.Where(c => Nomenclature.ProductsRemainingAmounts[c] > _allowedAmount))
                            {
                                stopListProducts.Add(new StopListProduct(product.Id, true)); 
                            }
                        }
                        if (changes.DeletedProducts.Length > 0)
						{
							foreach (var product in changes.DeletedProducts)
							{
                                stopListProducts.Add(new StopListProduct(product.Key.Id, true));
                            }
						}
						
                        return stopListProducts;
					})
                    .Where(stopListProducts => stopListProducts.Any())
                    .Subscribe(stopListProducts => WebSocket.RemainingAmountsChanged(stopListProducts))
                );
            }
            else
            {
                // A WebException is ignored without a log entry, while an ApiException shows its
                // error text to the user. The nomenclature is synced in either case.
                try
                {
                    Tseh85WebApiClient.SyncShopId();
                }
                catch (WebException)
                {
                }
                catch (ApiException apiEx)
                {
                    PluginContext.Operations.AddErrorMessage(apiEx.Error);
                }

                Extensions.SyncNomenclature();
            }
            
            
            _subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(ClearOnCafeClosing));
            _subscriptions.Add(PluginContext.Notifications.CafeSessionOpening.Subscribe(CafeSessionOpening));
            PluginContext.Log.Info("Pligin Brilenor is started");
            PluginContext.Log.Info($"Version: {PluginAssemblyName.Version}");
        }

        /// <summary>
        /// The tuple argument is not used. All four caches are emptied so nothing stored in them
        /// carries over into the next session.
        /// </summary>
        void ClearOnCafeClosing((IReceiptPrinter, IViewManager) obj)
        {
            CreatedDeliverysCache.RemoveAll();
            CheckinCache.RemoveAll();
            PurchaseClientsIdsCache.RemoveAll();
            CallBackDataList.RemoveAll();
        }

        /// <summary>
        /// The nomenclature is synced again at each session start. Only CallBackDataList is cleared
        /// here, and the other caches were already emptied at closing.
        /// </summary>
        void CafeSessionOpening((IReceiptPrinter, IViewManager) obj)
        {
            Extensions.SyncNomenclature();
            CallBackDataList.RemoveAll();
        }

        /// <summary>
        /// The subscriptions are disposed before the database, so no notification reaches a closed
        /// database.
        /// </summary>
        public void Dispose()
        {
            _subscriptions.Dispose();
            Db.Dispose();
        }

        /// <summary>
        /// Only logs the exception; it is not marked as observed.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
        }

        /// <summary>
        /// ExceptionObject is cast to Exception, so the handler expects the thrown object to derive
        /// from Exception.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unhandled exception in app domain", (Exception) e.ExceptionObject);
        }
    }
}
