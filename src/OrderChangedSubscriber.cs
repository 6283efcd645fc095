/*
 * Keeps the plugin's check-in cache in step with the front's orders by subscribing to order
 * changes and to navigation to the payment screen. On the payment screen it removes the plugin
 * discount and checks the order with the loyalty service, over the WebSocket or the web API
 * client. It then removes promo items the service rejects, adds a capped staff discount, and adds
 * prepaid card and points payments from the check-in. While an open order with a check-in changes,
 * the points payment sum is written back into its cache entry. When the order closes, that entry
 * is sent as a purchase on a background task; when it is deleted, a recorded purchase is canceled
 * instead. The three subscriptions live in one CompositeDisposable, so Dispose ends them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Resto.Front.Plugins.Brilenor.Cache;
using Resto.Front.Plugins.Brilenor.UI;
using Resto.Front.Plugins.Brilenor.WebApiClient;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;

namespace Resto.Front.Plugins.Brilenor
{
    /// <summary>
    /// Holds the subscriptions from construction until Dispose; every handler reads and writes the
    /// shared static caches on Tseh85Plugin.
    /// </summary>
    internal class OrderChangedSubscriber : IDisposable
    {
        /// <summary>
        /// Owns all three notification subscriptions, so one Dispose call unsubscribes every
        /// handler.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// Snapshot of the orders already closed when the subscriber was built; it is filled once
        /// and never changed afterwards.
        /// </summary>
        private readonly HashSet<Guid> _closedOrderIds;
        /// <summary>
        /// Its active payment types are used for points payments and for finding the points payment
        /// in OnOrderChanged.
        /// </summary>
        private readonly PaymentProcessor _processor;
        /// <summary>
        /// Its active payment types are used for the prepaid card sum paid in the mobile
        /// application.
        /// </summary>
        private readonly AppPaymentProcessor _appProcessor;
        /// <summary>
        /// Last points payment sum seen per order, rounded to an int, so OnOrderChanged can skip
        /// notifications where that sum did not change.
        /// </summary>
        private readonly Dictionary<Guid, int> _previousState = new Dictionary<Guid, int>();

        public OrderChangedSubscriber(PaymentProcessor paymentProcessor, AppPaymentProcessor appPaymentProcessor)
        {
            _processor = paymentProcessor;
            _appProcessor = appPaymentProcessor;
            // Orders that were already closed at startup, so that a later Deleted notification for
            // one of them does not reach OnOrderClosed.
            _closedOrderIds = PluginContext.Operations.GetOrders(false, false).Where(o => o.Status == OrderStatus.Closed).Select(o => o.Id).ToHashSet();

            // Passes every Closed order, and Deleted orders unless they were in the startup
            // snapshot, to OnOrderClosed.
            var orderClosedSubscriber = PluginContext.Notifications
                .OrderChanged
                .Where(o => o.Entity.Status == OrderStatus.Closed || (o.Entity.Status == OrderStatus.Deleted && !_closedOrderIds.Contains(o.Entity.Id)))
                .Subscribe(x => OnOrderClosed(x.Entity));
            // Only open orders that already have a check-in reach OnOrderChanged, so its cache
            // lookup always finds an entry.
            var orderChangedSubscriber = PluginContext.Notifications.OrderChanged
                .Where(o => o.Entity.Status != OrderStatus.Closed && o.Entity.Status != OrderStatus.Deleted && Tseh85Plugin.CheckinCache.Contains(o.Entity.Id))
                .Subscribe(x => OnOrderChanged(x.Entity));
            // The notification arrives as a five-item tuple, which is unpacked into the handler's
            // parameters.
            var paymentScreenSubscriber = PluginContext.Notifications
                .NavigatingToPaymentScreen
                .Subscribe(tuple => OnNavigatingToPaymentScreen(tuple.Item1, tuple.Item2, tuple.Item3, tuple.Item4, tuple.Item5));

            _subscriptions.Add(orderClosedSubscriber);
            _subscriptions.Add(orderChangedSubscriber);
            _subscriptions.Add(paymentScreenSubscriber);
        }

        public void Dispose()
        {
            _subscriptions.Dispose();
        }

        /// <summary>
        /// Runs before the payment screen opens and sets context.ChequeAdditionalInfo on every path
        /// except the early return for orders without a check-in. Any exception is only logged, so
        /// order changes made before the failure stay in place. After each change the order is
        /// re-read by id, so later steps see the current items and payments.
        /// </summary>
        private void OnNavigatingToPaymentScreen(IOrder order, IPointOfSale pos, IOperationService operations, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)
        {
            try
            {
                PluginContext.Log.Info("OnNavigatingToPaymentScreen");

                var discountType = Tseh85Plugin.DiscountType;

                // Finds the plugin's own discount, if it is already on the order.
                var discountItem = order.Discounts.FirstOrDefault(d => d.DiscountType.Id == discountType?.Id);

                if (discountType != null && discountItem != null)
                {
                    // Removes the discount before the service check; the staff branch below adds a
                    // freshly computed one.
                    operations.DeleteDiscount(discountItem, order, operations.GetCredentials());

                    order = operations.GetOrderById(order.Id);
                }

                // Without a check-in the guest is not in the promotion, so every promo item is
                // removed and the method returns.
                if (!Tseh85Plugin.CheckinCache.TryGetById(order.Id, out var checkin))
                {
                    // Promo items are recognised by their product category name "Промо".
                    var products = order.Items.OfType<IOrderProductItem>().Where(p => p.Product.Category?.Name == "Промо").ToList();

                    PluginContext.Log.Info("There is no check-in in the order, we start the process of deleting Promo products ");

                    foreach (var product in products)
                    {
                        PluginContext.Log.Info("Removal " + product.Product.Name);
                        
                        operations.DeleteOrderItem(order, product, operations.GetCredentials());

                        order = operations.GetOrderById(order.Id);
                    }

                    PluginContext.Log.Info("Completed the process of deleting promotional products");

                    // Product names are appended one per line, so the popup lists each removed
                    // position.
                    if (products.Any())
                    {
                        var productsName = new System.Text.StringBuilder();
                        products.ForEach(p => productsName.AppendLine(p.Product.Name));

                        MessagePopup.ShowPopup($"Гость не может принять участие в данной акции.\nПозиции: {productsName}будут удалены из заказа.", "Внимание!!!");
                    }

                    PluginContext.Log.Info($"Order {order.Number} will not be sent, there was no card binding");
                    return;
                }

                ApiCheckResponse response;

                // The WebSocket result is wrapped in ApiCheckResponse, so both transports are
                // handled the same way below.
                if (Tseh85Plugin.IsWorksViaWebSocket)
                {
                    response = new ApiCheckResponse(Tseh85Plugin.WebSocket.CheckPurchase(checkin, order));
                }
                else
                {
                    response = Tseh85WebApiClient.CheckPurchase(checkin, order, checkin.ClientInfo.OrderFlag);
                }
                
                // A non-zero result means the service rejected the purchase: all payments are
                // removed and so are the promo items it flagged.
                if (response.Result != 0)
                {
                    MessagePopup.ShowPopup(response.ErrorMessage, null);

                    // Iterates over a copied list, because each deletion replaces the order
                    // object.
                    foreach (var paymentItem in order.Payments.ToList())
                    {
                        operations.DeletePaymentItem(paymentItem, order, operations.GetCredentials());
                        order = operations.GetOrderById(order.Id);
                    }

                    var products = order.Items.OfType<IOrderProductItem>().Where(p => p.Product.Category?.Name == "Промо").ToList();

                    if (products.Any())
                    {
                        // Error products are matched to promo items by comparing their Code with
                        // the product Id as a string.
                        var productsForComboBox = response.ErrorProducts.Where(ep => products.Any(p => p.Product.Id.ToString() == ep.Code)).ToList();

                        PluginContext.Log.Info("Starting the process of deleting promotional products");

                        // If the cashier agrees, a chooser shows each rejected product's reason,
                        // one at a time, until it returns -1.
                        if (viewManager.ShowYesNoPopup("Посмотреть причины подробнее?", "В заказе присутствуют продукты, не подходящие условиям акции, они будут удалены из заказа."))
                        {
                            var currentIndex = -1;
                            // Options are built in the same order as productsForComboBox, so a
                            // chosen index points to its error message.
                            var options = productsForComboBox.Select(ep => products.First(p => p.Product.Id.ToString() == ep.Code).Product.Name).ToList();
                            do
                            {
                                currentIndex = ChooserPopup.ShowPopup("Выберите продукт для просмотра ошибки", "", options);
                                if (currentIndex != -1)
                                    MessagePopup.ShowPopup(productsForComboBox[currentIndex].Message, options[currentIndex]);
                            }
                            while (currentIndex != -1);
                        }

                        // Only promo items named in the service's error list are deleted; other
                        // promo items stay in the order.
                        foreach (var product in products)
                        {
                            if (productsForComboBox.Any(p => p.Code == product.Product.Id.ToString()))
                            {
                                PluginContext.Log.Info("Removal " + product.Product.Name);

                                operations.DeleteOrderItem(order, product, operations.GetCredentials());

                                order = operations.GetOrderById(order.Id);
                            }
                        }

                        PluginContext.Log.Info("Completed the process of deleting promotional products");
                    }

                    // A rejected staff check-in is removed from the cache, so the payment step
                    // below is skipped for this order.
                    if (checkin.ClientInfo.Type == ApiClientType.Staff)
                    {
                        Tseh85Plugin.CheckinCache.Remove(order.Id);

                        PluginContext.Operations.AddNotificationMessage("Привязка к заказу отменена.");
                    }
                }
                else if (checkin.ClientInfo.Type == ApiClientType.Staff
                        && discountType != null)
                {
                    // A staff discount is given only when both a limit and a percentage are set.
                    if (checkin.ClientInfo.Limit != null)
                    {
                        if (checkin.ClientInfo.Discount != null)
                        {
                            var discountLimit = checkin.ClientInfo.Limit.Value;
                            var discountPercents = checkin.ClientInfo.Discount.Value;
                            // Percentage of the employee price, capped by the limit: with price
                            // 800, 10 percent and limit 50 the result is min(80, 50) = 50.
                            var discountValue = Math.Min(response.EmployeePrice * discountPercents / 100, discountLimit);

                            if (discountValue > decimal.Zero)
                            {
                                PluginContext.Operations.CreateEditSession();

                                operations.AddFlexibleSumDiscount(discountValue, discountType, order, operations.GetCredentials());

                                order = operations.GetOrderById(order.Id);
                            }
                        }
                    }
                }

                // Prepaid card and points payments are applied only for current orders; other
                // order types keep the check-in unchanged, and a check-in the staff branch above
                // removed is not written back.
                if (Tseh85Plugin.CheckinCache.Contains(order.Id) && (checkin.ClientInfo.OrderType == ApiOrderType.CurrentPaid || checkin.ClientInfo.OrderType == ApiOrderType.CurrentNotPaid))
                {
                    // New cache entry sharing the check-in's ClientInfo; its PointsToSpend is set
                    // below.
                    OrderCheckin newEntry = new OrderCheckin();

                    newEntry.ClientInfo = checkin.ClientInfo;
                    
                    if (checkin.ClientInfo.PaidCart != null)
                    {
                        // The card sum is added as a payment of the first active type from the app
                        // processor; if there is none, the error is logged and shown to the
                        // cashier.
                        if (checkin.ClientInfo.PaidCart.Value > decimal.Zero)
                        {
                            var tseh85Payments = operations.GetActivePaymentTypes(_appProcessor);
                            var paidSum = checkin.ClientInfo.PaidCart.Value;
                            if (tseh85Payments.Any())
                            {
                                operations
                                    .AddPaymentItem(
                                        paidSum,
                                        null,
                                        tseh85Payments.First(),
                                        order,
                                        operations.GetCredentials());
                                order = operations.GetOrderById(order.Id);
                            }
                            else
                            {
                                PluginContext.Log.Error($"Could not find a suitable payment type, it was paid from the mobile application {paidSum} by card");

                                operations.AddErrorMessage($"Не удалось найти подходящий тип оплаты, из мобильного приложения было оплачено {paidSum} картой");
                            }
                        }
                    }
                    
                    // The entry with PointsToSpend is cached before the payment is added, so the
                    // cache already holds the sum during that change.
                    if (checkin.ClientInfo.PaidPoints != null && checkin.ClientInfo.PaidPoints.Value > 0)
                    {
                        newEntry.PointsToSpend = checkin.ClientInfo.PaidPoints.Value;

                        Tseh85Plugin.CheckinCache.AddOrUpdate(order.Id, newEntry);

                        var tseh85Payments = operations.GetActivePaymentTypes(_processor);
                        if (tseh85Payments.Any())
                        {
                            operations
                                .AddPaymentItem(
                                    newEntry.PointsToSpend,
                                    null,
                                    tseh85Payments.First(),
                                    order,
                                    operations.GetCredentials());
                            order = operations.GetOrderById(order.Id);
                        }
                        else
                        {
                            PluginContext.Log.Error($"Could not find a suitable payment type, it was paid with bonuses from the mobile application {newEntry.PointsToSpend}");

                            operations.AddErrorMessage($"Не удалось найти подходящий тип оплаты, из мобильного приложения было оплачено {newEntry.PointsToSpend} бонусами");
                        }
                    }
                    else
                    {
                        // With no points paid, the original check-in is stored back unchanged.
                        newEntry.PointsToSpend = 0;

                        Tseh85Plugin.CheckinCache.AddOrUpdate(order.Id, checkin);
                    }
                }

                // The cache is read again because the staff branch above may have removed the
                // check-in.
                if (Tseh85Plugin.CheckinCache.TryGetById(order.Id, out checkin) && checkin.ClientInfo.GreenMode == true)
                {
                    // In green mode the cheque info carries the client's email and false as its
                    // first argument; otherwise true is passed and no email is set.
                    context.ChequeAdditionalInfo = new ChequeAdditionalInfo(false, null, checkin.ClientInfo.Email, null);
                }
                else
                {
                    context.ChequeAdditionalInfo = new ChequeAdditionalInfo(true, null, null, null);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got Error in paymentScreenSubscriber", e);
            }
        }

        /// <summary>
        /// Handles Closed orders and the Deleted orders the filter lets through; orders without a
        /// check-in only produce a log line.
        /// </summary>
        private void OnOrderClosed(IOrder order)
        {
            PluginContext.Log.Info("OnOrderClosed");

            if (!Tseh85Plugin.CheckinCache.Contains(order.Id))
            {
                PluginContext.Log.Info($"Order {order.Number} will not be sent, there was no card binding");
                return;
            }
            switch (order.Status)
            {
                case OrderStatus.Closed:
                    {
                        // An order recorded in PurchaseClientsIdsCache is not sent again; only its
                        // check-in is dropped.
                        if (Tseh85Plugin.PurchaseClientsIdsCache.Contains(order.Id))
                        {
                            PluginContext.Log.Info($"Order {order.Number} will not be sent, it was paid with bonuses");

                            Tseh85Plugin.CheckinCache.Remove(order.Id);
                        }
                        else
                        {
                            // The entry is read before it is removed, because the background send
                            // uses this object.
                            OrderCheckin info = Tseh85Plugin.CheckinCache.GetById(order.Id);

                            //NOTE: Отправку желательно выполнять в отдельном потоке, т.к. данный метод вызывается синхронно.
                            SendOrderAsync(order, info);

                            // Removal does not wait for the send; the task already holds the
                            // entry.
                            Tseh85Plugin.CheckinCache.Remove(order.Id);
                        }
                    }
                    break;
                case OrderStatus.Deleted:
                    {
                        // A deleted order with a recorded purchase is canceled with the service
                        // using the stored client id.
                        if (Tseh85Plugin.PurchaseClientsIdsCache.Contains(order.Id))
                        {
                            PluginContext.Log.Info($"Order {order.Number} will be canceled");

                            string clientId = Tseh85Plugin.PurchaseClientsIdsCache.GetById(order.Id);

                            ApiResponse response;

                            if (Tseh85Plugin.IsWorksViaWebSocket)
                            {
                                response = Tseh85Plugin.WebSocket.CancelPurchase(clientId);
                            }
                            else
                            {
                                response = Tseh85WebApiClient.CancelPurchase(clientId);
                            }

                            if (response.Result == 0)
                            {
                                PluginContext.Log.Info($"Order {order.Number} canceled");

                                Tseh85Plugin.PurchaseClientsIdsCache.Remove(order.Id);
                            }
                            else
                            {
                                PluginContext.Log.Info($"Failed to cancel order {order.Number}");
                                // When the cancel fails, the method returns early, so both the
                                // purchase record and the check-in stay in the caches.
                                return;
                            }
                        }
                        else
                        {
                            PluginContext.Log.Info($"Order {order.Number} will not be sent, it has been deleted");
                        }

                        // Reached when the cancel succeeded or when no purchase was recorded.
                        Tseh85Plugin.CheckinCache.Remove(order.Id);
                    }
                    break;
            }
        }

        /// <summary>
        /// Copies the cached check-in and updates PointsToSpend when the amount on the points
        /// payment changes.
        /// </summary>
        private void OnOrderChanged(IOrder order)
        {
            var checkin = Tseh85Plugin.CheckinCache.GetById(order.Id);
            var info = new OrderCheckin();

            info.ClientInfo = checkin.ClientInfo;
            info.PointsToSpend = checkin.PointsToSpend;

            // Payments may be null; the sum then stays 0.
            var paymentItems = order.Payments?.ToList();

            // сумма платежей бонусами
            decimal newPaymentSum = 0;
            if (paymentItems != null)
            {
                var processorPayments = PluginContext.Operations.GetActivePaymentTypes(_processor);
                // Only the first payment whose type belongs to the points processor counts; its
                // MaxSum is taken as the amount.
                var processorPayment = paymentItems.FirstOrDefault(
                    p => processorPayments.Any(t => t.Id == p.Type.Id)
                );
                newPaymentSum = processorPayment?.MaxSum ?? 0;
            }

            // A missing key gives 0, so a zero sum on the first notification for an order returns
            // without caching anything.
            _previousState.TryGetValue(order.Id, out var previousState);
            // Compares rounded values: Convert.ToInt32 rounds halves to even, so sums of 12.4 and
            // 12.5 both become 12 and count as unchanged.
            if (previousState == Convert.ToInt32(newPaymentSum))
            {
                return;
            }

            _previousState[order.Id] = Convert.ToInt32(newPaymentSum);

            // The cache is rewritten only when the new sum differs from the stored PointsToSpend.
            if (newPaymentSum != checkin.PointsToSpend)
            {
                info.PointsToSpend = Convert.ToInt32(newPaymentSum);

                Tseh85Plugin.CheckinCache.AddOrUpdate(order.Id, info);
            }
        }

        /// <summary>
        /// Creates a task for the send and returns at once; the result is only logged or shown as a
        /// warning.
        /// </summary>
        private void SendOrderAsync(IOrder order, OrderCheckin info)
        {
            PluginContext.Log.Info("SendOrdersAsync");

            var task = new Task(
                () =>
                {
                    ApiResponse response;

                    if (Tseh85Plugin.IsWorksViaWebSocket)
                    {
                        response = Tseh85Plugin.WebSocket.AddPurchase(info, order);
                    }
                    else
                    {
                        response = Tseh85WebApiClient.AddPurchase(info.ClientInfo.Id, info.PointsToSpend, order, info.ClientInfo.OrderFlag, info.ClientInfo.Type);
                    }

                    // Result 0 is success; -1 is logged as no connection, with the order going to
                    // the pool; any other result means points will not be credited.
                    switch (response.Result)
                    {
                        case 0:
                            {
                                PluginContext.Log.Info($"Closed order {order.Number} successfully submitted.");
                            }
                            break;
                        case -1:
                            PluginContext.Log.Info($"No internet connection. Closed order {order.Number} sent to the pull.");
                            break;
                        default:
                            {
                                PluginContext.Log.Warn($"Error sending order #{order.Number} ({response.ErrorMessage}). Points will not be credited.");
                                PluginContext.Operations.AddWarningMessage($"Ошибка при отправке заказа #{order.Number} ({response.ErrorMessage}). Баллы не будут зачислены.");
                            }
                            break;
                    }

                    // The pool is flushed after every send, whatever the result was.
                    Tseh85WebApiClient.SendPool();
                });

            // A send that throws is logged and reported, and the pool is still flushed.
            task.ContinueWith(t =>
            {
                PluginContext.Log.Error($"Error sending order #{order.Number}", t.Exception);
                PluginContext.Operations.AddWarningMessage($"Ошибка при отправке заказа #{order.Number}.");
                Tseh85WebApiClient.SendPool();
            }, TaskContinuationOptions.OnlyOnFaulted);
            // Starts on the default scheduler; the continuation is already attached, so a fault is
            // caught.
            task.Start();
        }
    }
}
