/*
 * Exposes JSON-RPC methods that create, close and cancel delivery orders in the point-of-sale
 * front through PluginContext.Operations. An external order id links the two sides. CreateDelivery
 * writes that id into the order and delivery comments and stores the mapping from id to order Guid
 * in Tseh85Plugin.CreatedDeliverysCache. CloseDelivery and CancelDelivery read that cache first,
 * fall back to scanning delivery orders by comment, and remove the entry once they finish.
 * Creation stages everything in one edit session and submits it once, while close and cancel edit
 * the live order step by step and reload it after each change. Every failure reaches the caller as
 * a JsonRpcException with code 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Collections.Concurrent;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Plugins.Brilenor.Properties;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;
using Resto.Front.Plugins.Brilenor.WebApiClient;
using Settings = Resto.Front.Plugins.Brilenor.Properties.Settings;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using AustinHarris.JsonRpc;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Plugins.Brilenor.Rpc.Methods
{
    /// <summary>
    /// Methods marked JsonRpcMethod are published through the JsonRpcService base and called by
    /// name with the listed parameters. The class keeps no instance state; it only has the static
    /// OriginName.
    /// </summary>
    internal class RPCMethods : JsonRpcService
    {
        /// <summary>
        /// Finds the delivery for the external orderId, removes every payment, deletes the
        /// remaining items without write-off and cancels the delivery with the first configured
        /// cancel cause. Returns the front's order number. The cache entry is removed on success
        /// and also when the order turns out to be already closed.
        /// </summary>
        [JsonRpcMethod()]
        public DeliveryObjToReturn CancelDelivery(long orderId)
        {
            // Holds the last error message and drives the do-while. Only the "objects already in
            // use" message makes the loop run again; every other path leaves it empty or exits by
            // break or throw.
            string exception = string.Empty;
            // Set once the order is found, so the "order open" warning can show its number. If the
            // lookup fails it stays 0.
            long orderNumber = 0;
            do
            {
                // Cleared at the start of each pass so that a successful retry ends the loop.
                exception = string.Empty;
                try
                {
                    PluginContext.Log.Info("Start cancel delivery...");
                    var credentials = PluginContext.Operations.GetCredentials();

                    var order = default(IOrder);
                    Guid existingOrderId;
                    // A cached Guid skips the scan, and the order is then fetched live by that id.
                    if (Tseh85Plugin.CreatedDeliverysCache.TryGetById(orderId, out existingOrderId))
                    {
                        order = PluginContext.Operations.GetOrderById(existingOrderId);
                    }
                    else
                    {
                        // Scan fallback over the result of GetDeliveryOrders(false).
                        // CreateDelivery writes orderId as the comment, so external id 1542
                        // matches the delivery whose Comment is "1542". The first match wins and
                        // is cached for later calls.
                        var delivList = PluginContext.Operations.GetDeliveryOrders(false);
                        if (delivList != null && delivList.Count > 0)
                        {
                            order = delivList.FirstOrDefault(x => !string.IsNullOrEmpty(x.Comment) && x.Comment == orderId.ToString());
                            if (order == null || !(order is IDeliveryOrder))
                                throw new Exception($"Order not found by id {orderId}");
                            Tseh85Plugin.CreatedDeliverysCache.AddOrUpdate(orderId, order.Id);
                        }
                        else
                        {
                            // A null or empty delivery list is treated the same as no match.
                            throw new Exception($"Order not found by id {orderId}");
                        }
                    }


                    PluginContext.Log.Info($"Order #{order.Number}({order.Id}).");
                    // Kept outside the try so the catch block and the final result can use it.
                    orderNumber = (order as IDeliveryOrder).Number;

                    // Tags the order with this plugin's OriginName, passing a freshly read copy of
                    // the order. A failure here is only logged, so it never stops the
                    // cancellation.
                    if (order.OriginName != OriginName)
                    {
                        try
                        {
                            PluginContext.Operations.ChangeOrderOriginName(OriginName, PluginContext.Operations.GetOrderById(order.Id), credentials);
                            PluginContext.Log.Info("Changed order origin name to " + OriginName);
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Warn(ex.Message ?? "");
                        }
                    }

                    // foreach evaluates order.Payments once, so reloading order inside the loop
                    // does not change which items are walked. The reload only hands the latest
                    // order state to the next delete call. Cash-kind items use DeletePaymentItem;
                    // all other kinds use DeleteExternalPaymentItem.
                    foreach (var itemPayment in order.Payments)
                    {
                        if (itemPayment.Type.Kind == PaymentTypeKind.Cash)
                        {
                            PluginContext.Operations.DeletePaymentItem(itemPayment, order, credentials);
                            order = PluginContext.Operations.GetOrderById(order.Id);
                        }
                        else
                        {
                            PluginContext.Operations.DeleteExternalPaymentItem(itemPayment, order, credentials);
                            order = PluginContext.Operations.GetOrderById(order.Id);
                        }
                    }

                    //списываем доставку
                    var removalType = PluginContext.Operations.GetActiveRemovalTypes().First(x => x.WriteoffType == WriteoffType.None);
                    // The removal type above is the first active one whose WriteoffType is None;
                    // First throws when none exists, which ends in the generic 500 error. Items
                    // are deleted only if some are still not marked Deleted, and WithoutWriteoff
                    // means no stock write-off is made.
                    if (order.Items.Where(x=>!x.Deleted).ToList().Count > 0)
                        PluginContext.Operations.DeletePrintedOrderItems("Cancel online", WriteoffOptions.WithoutWriteoff(removalType), order, order.Items.Where(x=>!x.Deleted).ToList(), credentials);
                    // Reloads after deleting items so CancelNewDelivery receives the current
                    // state.
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    // Uses the first cancel cause returned, with the same "Cancel online" text
                    // that was given as the reason for the item deletion.
                    PluginContext.Operations.CancelNewDelivery(credentials, order as IDeliveryOrder, PluginContext.Operations.GetDeliveryCancelCauses().First(), "Cancel online");



                }
                catch (JsonRpcException rpcex)
                {
                    // A JsonRpcException is re-wrapped with code 500 and its own message. It never
                    // reaches the generic handler below, so it is not retried.
                    throw new JsonRpcException(500, rpcex.message, null);
                }
                catch (Exception ex)
                {
                    // A lock message shows an error on the front, waits 10 seconds and continues.
                    // Continue jumps to the while condition, which sees the same message and
                    // restarts the pass from the lookup. These retries have no limit.
                    exception = ex.Message;
                    PluginContext.Log.Error($"{ex}");
                    if (ex.Message.Contains("One or more objects used in edit session are already in use"))
                    {
                        PluginContext.Operations.AddErrorMessage($"Не могу отменить заказ самовывоз {orderNumber}, т.к. он открыт в iikoFront ");
                        System.Threading.Thread.Sleep(10000);
                        continue;
                    }
                    else if (ex.Message.Contains("Заказ уже закрыт"))
                    {
                        // An already-closed order counts as done: break leaves the loop, the cache
                        // entry is removed and a normal result is returned.
                        break;
                    }

                    // Every other failure, including "order not found", becomes a 500 error, and
                    // the cache entry is kept.
                    throw new JsonRpcException(500, $"Cancel Delivery Exception. {ex.Message}", null);
                }
            }
            while (exception.Contains("One or more objects used in edit session are already in use"));

            // Reached only on success or when the order is already closed; drops the id mapping.
            Tseh85Plugin.CreatedDeliverysCache.Remove(orderId);
            return new DeliveryObjToReturn(orderNumber, orderId, "CancelDelivery");
        }

        /// <summary>
        /// Finds the delivery the same way as CancelDelivery. It prints unprinted kitchen items for
        /// new deliveries, sends courier deliveries, makes sure a payment exists and then pays the
        /// order. The retry and cache rules are the same as in CancelDelivery, and it returns the
        /// front order number.
        /// </summary>
        [JsonRpcMethod()]
        public DeliveryObjToReturn CloseDelivery(long orderId)
        {

            string exception = string.Empty;
            // Declared outside the loop so the lock warning and the final return can use the order
            // found in the last pass.
            IDeliveryOrder order = null;
            do
            {
                exception = string.Empty;
                try
                {
                    PluginContext.Log.Info("Start close delivery...");
                    var credentials = PluginContext.Operations.GetCredentials();
                    var eOrder = default(IOrder);
                    Guid existingOrderId;
                    if (Tseh85Plugin.CreatedDeliverysCache.TryGetById(orderId, out existingOrderId))
                    {
                        // The cached path uses GetDeliveryOrderById and the scan path reads the
                        // delivery list. Both yield eOrder, which is reloaded with GetOrderById
                        // after each later change.
                        eOrder = PluginContext.Operations.GetDeliveryOrderById(existingOrderId);
                    }
                    else
                    {
                        var delivList = PluginContext.Operations.GetDeliveryOrders(false);
                        if (delivList != null && delivList.Count > 0)
                        {
                            eOrder = delivList.FirstOrDefault(x => !string.IsNullOrEmpty(x.Comment) && x.Comment == orderId.ToString());
                            if (eOrder == null || !(eOrder is IDeliveryOrder))
                                throw new Exception($"Order not found by id {orderId}");
                            Tseh85Plugin.CreatedDeliverysCache.AddOrUpdate(orderId, eOrder.Id);
                        }
                        else
                        {
                            throw new Exception($"Order not found by id {orderId}");
                        }
                    }

                    // order keeps the delivery state read here. The status and order-type checks
                    // below use this first read, while eOrder is refreshed.
                    order = eOrder as IDeliveryOrder;

                    PluginContext.Log.Info($"Order #{eOrder.Number}({eOrder.Id}). Status: {order.DeliveryStatus}. OriginName: {order.OriginName}");

                    // Origin name tag as in CancelDelivery; a failure is only logged.
                    if (eOrder.OriginName != OriginName)
                    {
                        try
                        {
                            PluginContext.Operations.ChangeOrderOriginName(OriginName, PluginContext.Operations.GetOrderById(eOrder.Id), credentials);
                            PluginContext.Log.Info("Changed order origin name to " + OriginName);
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Warn(ex.Message ?? "");
                        }
                    }

                    //печать кухни
                    try
                    {
                        // Kitchen printing happens only for deliveries still New. Items that are
                        // Added or PrintedNotCooking are printed, and a print failure is logged as
                        // a warning so closing goes on.
                        if (order.DeliveryStatus == DeliveryStatus.New)
                        {
                            var cookingItems = eOrder.Items.Where(i => i.Status == OrderItemStatus.PrintedNotCooking || i.Status == OrderItemStatus.Added).Select(i => i as IOrderCookingItem).ToList();

                            if (cookingItems.Any())
                            {
                                PluginContext.Operations.PrintOrderItems(credentials, eOrder, cookingItems.AsReadOnly());
                                eOrder = PluginContext.Operations.GetOrderById(eOrder.Id);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Warn(ex.Message ?? "");
                    }

                    //подтверждаем доставку
                    try
                    {
                        // Courier deliveries not yet OnWay are sent first, and other service types
                        // skip this step. A failure is only logged.
                        if (order.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier && order.DeliveryStatus != DeliveryStatus.OnWay)
                        {
                            PluginContext.Operations.SendDelivery(credentials, order);
                            eOrder = PluginContext.Operations.GetOrderById(eOrder.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Warn(ex.Message ?? "");
                    }


                    PluginContext.Log.Info($"ResultSum {eOrder.ResultSum}");
                    //закрываем заказ
                    //always add a payment item in case of no payments
                    if (eOrder.Payments == null || eOrder.Payments.Count == 0)
                    {
                        // When the order has no payment, one external item for the full ResultSum
                        // is added with the first active payment type of
                        // Tseh85Plugin.AppPaymentProcessor, so PayOrder has something to pay with.
                        // For example, a ResultSum of 850 gives one item of 850. First throws if
                        // no such type exists.
                        var ptype = PluginContext.Operations.GetActivePaymentTypes(Tseh85Plugin.AppPaymentProcessor).First();
                        PluginContext.Operations.AddExternalPaymentItem(eOrder.ResultSum, false, null, null, ptype, eOrder, credentials);

                        eOrder = PluginContext.Operations.GetOrderById(eOrder.Id);
                    }

                    // Logging only; the payments are not changed here.
                    foreach (var itemPayment in eOrder.Payments)
                    {
                        PluginContext.Log.Info($"Payment {itemPayment.Type.Name} sum {itemPayment.Sum}");
                    }
                    PluginContext.Log.Info($"ProcessedPaymentsSum {eOrder.ProcessedPaymentsSum}");

                    // Holds, per payment type, the total of the items collected when PayOrder
                    // reports that payment items already exist. Those totals are written back as
                    // one item per type.
                    var saveDict = new Dictionary<IPaymentType, decimal>();
                    // Each pass waits one second, reloads the order and calls PayOrder, and
                    // success breaks out. The known messages are handled below, and anything else
                    // is rethrown to the outer handler.
                    while (true)
                    {
                        try
                        {
                            System.Threading.Thread.Sleep(1000);
                            eOrder = PluginContext.Operations.GetOrderById(eOrder.Id);
                            PluginContext.Operations.PayOrder(credentials, eOrder);
                            break;
                        }
                        catch (Exception exp)
                        {
                            PluginContext.Log.Warn($"{exp}");
                            // For the "order already has payment items" message, sums are grouped
                            // by type, every item is removed and one item per type is added back.
                            // For example, two cash items of 300 and 200 become one cash item of
                            // 500. PayOrder is then called once more, and a failure there goes to
                            // the outer handler.
                            if (exp.Message.Contains("В заказе уже есть элементы оплаты"))
                            {
                                eOrder = PluginContext.Operations.GetOrderById(eOrder.Id);
                                foreach (var itemPayment in eOrder.Payments)
                                {
                                    // Adds to the running total for this type or starts a new one.
                                    saveDict[itemPayment.Type] = saveDict.TryGetValue(itemPayment.Type, out var savedSum) ? savedSum + itemPayment.Sum : itemPayment.Sum;

                                    // Cash kinds use the regular payment calls; other kinds use
                                    // the external variants, matching how CreateDelivery added
                                    // them.
                                    if (itemPayment.Type.Kind == PaymentTypeKind.Cash)
                                    {
                                        PluginContext.Operations.DeletePaymentItem(itemPayment, eOrder, credentials);
                                        eOrder = PluginContext.Operations.GetOrderById(eOrder.Id);
                                    }
                                    else
                                    {
                                        PluginContext.Operations.DeleteExternalPaymentItem(itemPayment, eOrder, credentials);
                                        eOrder = PluginContext.Operations.GetOrderById(eOrder.Id);
                                    }
                                }
                               

                                // Re-adding starts only after every old item has been deleted,
                                // using the order reloaded after the last delete.
                                foreach (var dictVal in saveDict)
                                {
                                    if (dictVal.Key.Kind == PaymentTypeKind.Cash)
                                    {
                                        PluginContext.Operations.AddPaymentItem(dictVal.Value, null, dictVal.Key, eOrder, credentials);
                                        eOrder = PluginContext.Operations.GetOrderById(eOrder.Id);
                                    }
                                    else
                                    {
                                        PluginContext.Operations.AddExternalPaymentItem(dictVal.Value, false, null, null, dictVal.Key, eOrder, credentials);
                                        eOrder = PluginContext.Operations.GetOrderById(eOrder.Id);
                                    }
                                }
                                System.Threading.Thread.Sleep(1000);
                                PluginContext.Operations.PayOrder(credentials, eOrder);
                                break;

                            }
                            else if (exp.Message.Contains("Заказ не может быть заблокирован"))
                            {
                                // For the "order cannot be locked" message, the loop waits 5
                                // seconds and tries PayOrder again. This branch repeats without
                                // limit.
                                System.Threading.Thread.Sleep(5000);
                                continue;
                            }
                            else if (exp.Message.Contains("Введенной суммы недостаточно для оплаты"))
                            {
                                

                                 // For the "entered sum is insufficient" message, any totals held
                                 // in saveDict are added back as items, and PayOrder is called
                                 // once more without a further retry.
                                 foreach (var dictVal in saveDict)
                                {
                                    if (dictVal.Key.Kind == PaymentTypeKind.Cash)
                                    {
                                        PluginContext.Operations.AddPaymentItem(dictVal.Value, null, dictVal.Key, eOrder, credentials);
                                        eOrder = PluginContext.Operations.GetOrderById(eOrder.Id);
                                    }
                                    else
                                    {
                                        PluginContext.Operations.AddExternalPaymentItem(dictVal.Value, false, null, null, dictVal.Key, eOrder, credentials);
                                        eOrder = PluginContext.Operations.GetOrderById(eOrder.Id);
                                    }
                                }
                                PluginContext.Operations.PayOrder(credentials, eOrder);
                                break;
                            }
                            else
                            {
                                // Rethrown as a plain Exception with the same message, so the
                                // outer lock and already-closed checks apply.
                                throw new Exception(exp.Message);
                            }
                        }
                    }
                }
                catch (JsonRpcException rpcex)
                {
                    // Same re-wrapping as in CancelDelivery: code 500, original message, no retry.
                    throw new JsonRpcException(500, rpcex.message, null);
                }
                catch (Exception ex)
                {
                    // Same rules as CancelDelivery. The lock message waits 10 seconds and restarts
                    // from the lookup, and an already-closed order ends normally.
                    exception = ex.Message;
                    PluginContext.Log.Error($"{ex}");
                    if (ex.Message.Contains("One or more objects used in edit session are already in use"))
                    {
                        PluginContext.Operations.AddErrorMessage($"Не могу закрыть заказ самовывоз {order.Number}, т.к. он открыт в iikoFront ");
                        System.Threading.Thread.Sleep(10000);
                        continue;
                    }
                    else if (ex.Message.Contains("Заказ уже закрыт"))
                    {
                        break;
                    }

                    throw new JsonRpcException(500, $"Close Delivery Exception. {ex.Message}", null);
                }
            }
            while (exception.Contains("One or more objects used in edit session are already in use"));

            // Mapping dropped after success or an already-closed order. The returned number comes
            // from the order found in the last pass.
            Tseh85Plugin.CreatedDeliverysCache.Remove(orderId);
            return new DeliveryObjToReturn(order.Number, orderId, "CloseDelivery");
        }

        /// <summary>
        /// Builds a self-service delivery order from the external order: a client, a guest, product
        /// or compound items with modifiers, payments for card, cash and points, and the external
        /// orderId as comments. Everything is staged in one edit session and submitted once.
        /// Afterwards the mapping is cached, kitchen items are printed and, if enabled, a
        /// consignment note is printed. Returns the new front order number.
        /// </summary>
        [JsonRpcMethod()]
        public DeliveryObjToReturn CreateDelivery(long orderId, List<Product> products, List<PaymentType> typePayments, int points)
        {
            try
            {
                PluginContext.Log.Info("Start creating delivery...");

                var createdOrderId = Guid.Empty;
                // A cached id that still resolves to an order means this external order was
                // already created, so the call is refused with that order's number. A cached id
                // whose order no longer exists is ignored and overwritten after submission.
                Tseh85Plugin.CreatedDeliverysCache.TryGetById(orderId, out createdOrderId);

                if (createdOrderId != Guid.Empty)
                {
                    var existingOrder = PluginContext.Operations.TryGetOrderById(createdOrderId);
                    if (existingOrder != null)
                        throw new Exception($"The orderId({orderId}) has already been added to the cache, the number of the previously created order in IIKO is {existingOrder.Number}");
                }

                // Wraps the call parameters; its Products and TypePayments are what the loops
                // below read.
                var inputObj = new CreateDeliveryObj(orderId, products, typePayments, points);

                // Nothing staged in the session exists in the front until SubmitChanges, so a
                // throw before that point leaves no order behind.
                var session = PluginContext.Operations.CreateEditSession();

                #region Client

                // Every order uses this one phone, so all of them share a single client record.
                // paymentInfo is the WebSocketServiceName setting followed directly by "Plugin
                // Client", and it serves as both the client name and the guest name.
                var phone = "+70000000000";
                var paymentInfo = Resto.Front.Plugins.Brilenor.Properties.Settings.Default.WebSocketServiceName + "Plugin Client";

                // Takes the last order type whose service type is DeliveryByClient; Last throws
                // when none exists.
                var defaultOrderTypes = PluginContext.Operations.GetOrderTypes().Last(type => type.OrderServiceType == OrderServiceTypes.DeliveryByClient);

                var deliveryDate = DateTime.Now;

                IClientStub client;
                // Reuses the client with that phone. Otherwise a client is created inside the
                // session with a fresh Guid, drawn again while that Guid already belongs to a
                // client.
                if (!TryGetClientByPhone(phone, out client))
                {
                    var phoneList = new List<PhoneDto>();
                    Guid idClient;

                    do
                    {
                        idClient = Guid.NewGuid();
                    } while (TryGetClientById(idClient));

                    phoneList.Add(new PhoneDto { IsMain = true, PhoneValue = phone });
                    client = session.CreateClient(idClient, paymentInfo, phoneList, null, DateTime.Now);
                }
                #endregion

                #region Order

                // Expected time is now plus the configured self-service duration, or 15 minutes
                // when it is unset. For example, a 20-minute duration at 12:00 gives 12:20.
                var selfServiceDeliveryDuration = Resto.Front.Api.PluginContext.Operations.GetFrontDeliverySettings().SelfServiceDeliveryDuration;
                var totalMinutes = selfServiceDeliveryDuration.HasValue ? selfServiceDeliveryDuration.GetValueOrDefault().TotalMinutes : 15d;
                deliveryDate = deliveryDate.AddMinutes(totalMinutes);

                // The returned stub is the handle for every later staged change to this order, and
                // it is used after submission to fetch the created order.
                var deliveryOrderStub = session.CreateDeliveryOrder(number: null, whenOrderCreated: DateTime.Now, orderPhone: phone,
                        deliveryAddress: null, whenDeliveryExpected: deliveryDate, orderType: defaultOrderTypes, client: client,
                        orderedBy: null, whenDeliverySchedulingStarted: null, trySetDefaultKitchenSpecification: false);

                 // The origin name is set inside the session, so the created order already carries
                 // it and close or cancel skip the rename.
                 session.ChangeOrderOriginName(OriginName, deliveryOrderStub);

                // A single guest, to which every product item is assigned.
                var guest = session.AddOrderGuest(paymentInfo, deliveryOrderStub);

                IOrderProductItemStub prod;
                foreach (var i in inputObj.Products)
                {
                    // The id goes through ToString and Guid.Parse. A value that is not a Guid
                    // string throws a FormatException, which surfaces as the generic 500 error.
                    var productGuid = Guid.Parse(i.Id.ToString());
                    
                    // An empty Guid is rejected explicitly, with the product name in the message.
                    if (productGuid == Guid.Empty)
                    {
                        var error = $"Product \"{i.Name}\" id ({productGuid}) is invalid ";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }

                    var product = PluginContext.Operations.GetProductById(productGuid);
                    if (product == null)
                    {
                        var error = $"Didn't find product \"{i.Name}\" in iiko by id ({productGuid}).";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }


                    var template = product.Template;
                    IProductSize productSize = null;
                    // Scaled products get the first size only when the scale has more than one
                    // size. With one size or none, productSize stays null.
                    if (product.Scale != null)
                    {
                        var sizes = PluginContext.Operations.GetProductScaleSizes(product.Scale);
                        if (sizes != null && sizes.Count > 1)
                        {
                           productSize = sizes[0];
                        }
                    }
                    // Without a template, a plain product item is added with the requested
                    // quantity (0 when null) and price. With a template, a compound item is added
                    // whose primary component carries the price, and the compound amount is then
                    // set to the quantity.
                    if (template == null)
                    {
                        prod = session.AddOrderProductItem(i.Quantity.GetValueOrDefault(), product, deliveryOrderStub, guest, productSize, OrderItemCourse.Default, i.Price);

                        if (i.Modifiers != null && i.Modifiers.Count > 0)
                        {
                            // The plain-item overload attaches modifiers directly to this product
                            // item.
                            FillOrderItemModifiers(i.Modifiers, product, session, deliveryOrderStub, prod);
                        }
                    }
                    else
                    {
                        var compound = session.AddOrderCompoundItem(product, deliveryOrderStub, guest, productSize, OrderItemCourse.Default);
                        var primaryComponent = session.AddPrimaryComponent(product, deliveryOrderStub, compound, i.Price);
                        session.ChangeOrderCookingItemAmount(i.Quantity.GetValueOrDefault(), compound, deliveryOrderStub);

                        if (i.Modifiers != null && i.Modifiers.Count > 0)
                        {
                            // The compound overload receives the template so it can tell common
                            // modifiers from splittable ones.
                            FillOrderItemModifiers(i.Modifiers, product, session, primaryComponent, deliveryOrderStub, compound, template);
                        }
                    }
                }

                #endregion
                #region Payment

                IPaymentType paymentType = null;
                INewPaymentItemStub paymentItem = null;

                // Remembers the card sum so a points payment can be merged into the same external
                // item.
                var externalPointsPayment = 0;

                if (inputObj.TypePayments != null && inputObj.TypePayments.Count > 0)
                {
                    foreach (var typePayment in inputObj.TypePayments)
                    {
                        // Card entries add an external item of the first active
                        // AppPaymentProcessor type. With several card entries, paymentItem and
                        // externalPointsPayment end up holding the last one. Cash entries add a
                        // regular item of the first payment type whose Kind is Cash.
                        if (typePayment.PaymentTypeKind == ApiPaymentType.Card)
                        {
                            try
                            {
                                paymentType = PluginContext.Operations.GetActivePaymentTypes(Tseh85Plugin.AppPaymentProcessor).First();
                            }
                            catch (Exception)
                            {
                                throw new Exception($"Payment type not found by name {Settings.Default.PaymentName}, it was paid from the mobile application {points} by card and {points} by points");
                            }

                            paymentItem = session.AddExternalPaymentItem(typePayment.Sum, false, null, null, paymentType, deliveryOrderStub);
                            externalPointsPayment = typePayment.Sum;

                        }
                        else if (typePayment.PaymentTypeKind == ApiPaymentType.Cash)
                        {
                            var cash = PluginContext.Operations.GetPaymentTypes().First(x => x.Kind == PaymentTypeKind.Cash);
                            session.AddPaymentItem(typePayment.Sum, null, cash, deliveryOrderStub);
                        }
                    }
                }

                // Points are paid through the same external type. If a card item exists, its sum
                // becomes card plus points; for example, card 500 and points 120 give one item of
                // 620. Otherwise a separate external item is added for the points.
                if (points > 0)
                {
                    if (paymentType == null)
                    {
                        try
                        {
                            paymentType = PluginContext.Operations.GetActivePaymentTypes(Tseh85Plugin.AppPaymentProcessor).First();
                        }
                        catch (Exception)
                        {
                            throw new Exception($"Payment type not found by name {Settings.Default.PaymentName}, it was paid from the mobile application {points} by points");
                        }
                    }

                    if (paymentItem != null)
                    {
                        session.ChangePaymentItemSum(externalPointsPayment + points, null, null, paymentItem, deliveryOrderStub);
                    }
                    else
                    {
                        session.AddExternalPaymentItem(points, false, null, null, paymentType, deliveryOrderStub);
                    }
                }
                #endregion

                // The external orderId is written as both the delivery comment and the order
                // comment. CloseDelivery and CancelDelivery match on Comment when the cache has no
                // entry.
                session.ChangeDeliveryComment(orderId.ToString(), deliveryOrderStub);
                session.ChangeOrderComment(orderId.ToString(), deliveryOrderStub);

                var credentials = PluginContext.Operations.GetCredentials();

                // Submission creates the client, order, items and payments together; result.Get
                // then maps the stub to the created order.
                var result = PluginContext.Operations.SubmitChanges(credentials, session);

                var createdDeliveryOrder = result.Get(deliveryOrderStub);

                // From here on the order exists and is cached, so a repeat call with the same
                // orderId is refused by the check at the top.
                Tseh85Plugin.CreatedDeliverysCache.AddOrUpdate(inputObj.OrderId, createdDeliveryOrder.Id);

                #region Print Cooking

                // A print failure is only logged; the order remains created.
                try
                {
                    var printOrder = PluginContext.Operations.GetOrderById(createdDeliveryOrder.Id);
                    var printList = printOrder.Items.Where(i => i.Status == OrderItemStatus.PrintedNotCooking || i.Status == OrderItemStatus.Added).Select(i => i as IOrderCookingItem).ToList();

                    if (printList.Any())
                    {
                        PluginContext.Operations.PrintOrderItems(credentials, createdDeliveryOrder, printList.AsReadOnly());
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"{ex}");
                }

                #endregion

                // When the setting is on, PrintHelper prints the consignment note from the raw
                // request data.
                if (Brilenor.Properties.Settings.Default.PrintConsignmentNoteCheque)
                {
                    PrintHelper.PrintConsignmentNoteCheque(orderId, products, typePayments, points);
                }


                return new DeliveryObjToReturn(createdDeliveryOrder.Number, orderId, "CreateDelivery");
            }
            catch (JsonRpcException rpcex)
            {
                // JsonRpcExceptions raised above, such as invalid or unknown product ids, pass
                // through with code 500 and their own message.
                throw new JsonRpcException(500, rpcex.message, null);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");

                // When the message contains "IProduct with id", it is split on spaces. The first
                // token that parses as a Guid is matched against the request's product ids, then
                // against their modifiers, and the matching product or modifier name is appended.
                // Only that first Guid token is examined, because every branch breaks.
                var message = ex.Message;
                if (message.Contains("IProduct with id"))
                {
                    var mesProdsGuids = message.Split(' ');
                    foreach (var mesProdsGuid in mesProdsGuids)
                    {
                        if (Guid.TryParse(mesProdsGuid, out Guid parseGuid))
                        {
                            var prod = products.FirstOrDefault(x => Guid.Parse(x.Id.ToString()) == parseGuid);
                            if (prod != null)
                            {
                                message = $"{message} Product - {prod.Name}";
                                break;
                            }

                            // The ?. yields null for products without modifiers, and those nulls
                            // are filtered out, so mods holds each product's first modifier with
                            // this id.
                            var mods = products.Select(y => y.Modifiers?.FirstOrDefault(x => Guid.Parse(x.Id.ToString()) == parseGuid)).Where(x => x != null).ToList();
                            if (mods == null || mods.Count <= 0)
                                break;

                            message = $"{message} Modifier - {mods.First().Name}";
                            break;

                        }
                    }
                }


                throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {message}", null);
            }
        }

        #region Modifiers

        /// <summary>
        /// Adds requested modifiers to a plain product item in two passes, using price category
        /// Tseh85Plugin.PriceCategory. The simple pass runs only if the product has simple
        /// modifiers and skips any modifier belonging to one of its groups. The group pass adds
        /// those with their product group. If the product has neither kind, requested modifiers are
        /// ignored. The quantity cast to int truncates, so 2.5 becomes 2; prices come from the
        /// request.
        /// </summary>
        void FillOrderItemModifiers(List<Modifier> modifiers, IProduct product, IEditSession session, IOrderStub orderStub, IOrderProductItemStub productStub)
        {
            var simpleModList = product.GetSimpleModifiers(Tseh85Plugin.PriceCategory);
            var groupModList = product.GetGroupModifiers(Tseh85Plugin.PriceCategory);

            if (simpleModList != null && simpleModList.Count > 0)
            {
                foreach (var modifier in modifiers)
                {
                    var modifGuid = Guid.Parse(modifier.Id.ToString());

                    //Модификаторы из групп добавляются ниже
                    if (groupModList.Any(x => x.Items.Any(y => y.Product.Id == modifGuid)))
                        continue;

                    // Checked after the group test, so an empty id that is not in a group is
                    // rejected here with the product and modifier names.
                    if (modifGuid == Guid.Empty)
                    {
                        var error = $"Product (\"{product.Name}\") modifier \"{modifier.Name}\" id ({modifGuid}) is invalid ";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }
                    var modifierProduct = PluginContext.Operations.TryGetProductById(modifGuid);
                    if (modifierProduct == null)
                    {
                        var error = $"Didn't find product (\"{product.Name}\") modifier \"{modifier.Name}\" in iiko by id ({modifGuid}).";
                        PluginContext.Log.Error(error);

                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }

                    // Simple modifiers are added with a null product group.
                    session.AddOrderModifierItem((int)modifier.Quantity.Value, modifierProduct, null, orderStub, productStub, null, modifier.Price);
                }
            }

            // Each requested modifier is resolved again. A modifier that is in no group is skipped
            // when simple modifiers exist, because the simple pass added it. Otherwise it is an
            // error.
            if (groupModList != null && groupModList.Count > 0)
            {
                foreach (var modifier in modifiers)
                {
                    if (Guid.Parse(modifier.Id.ToString()) == Guid.Empty)
                    {
                        var error = $"Product (\"{product.Name}\") modifier \"{modifier.Name}\" id ({Guid.Parse(modifier.Id.ToString())}) is invalid ";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }
                    var modifGuid = Guid.Parse(modifier.Id.ToString());

                    var productModifier = PluginContext.Operations.TryGetProductById(modifGuid);
                    if (productModifier == null)
                    {
                        var error = $"Didn't find product (\"{product.Name}\") modifier \"{modifier.Name}\" in iiko by id ({modifGuid}).";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }

                    //Проверяет, есть ли у модификатора этот айтем в группе. if true, то надо добавить группу
                    var modifierGroup = groupModList.FirstOrDefault(x => x.Items.Any(y => y.Product.Id == productModifier.Id));
                    //Модификаторы вне групп добавлены выше
                    if (modifierGroup == null && simpleModList != null && simpleModList.Count > 0)
                        continue;
                    if (modifierGroup == null)
                    {
                        var error = $"Didn't find modifier group of product (\"{product.Name}\") modifier \"{modifier.Name}\" in iiko by id ({modifGuid}).";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }

                    // The group's product group is fetched again by id and passed along, so the
                    // modifier item is recorded under that group.
                    var modGroup = PluginContext.Operations.TryGetProductGroupById(modifierGroup.ProductGroup.Id);
                    if (modGroup == null)
                    {
                        var error = $"Didn't find product group of product (\"{product.Name}\") modifier \"{modifier.Name}\" in iiko by id ({modifGuid}).";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }

                    session.AddOrderModifierItem((int)modifier.Quantity.Value, productModifier, modGroup, orderStub, productStub, null, modifier.Price);
                }
            }
        }

        /// <summary>
        /// Adds requested modifiers to a compound item, in a simple pass and a group pass.
        /// Modifiers common to the template attach to the compound item, and splittable ones attach
        /// to the primary component. Prices are passed as null here. A modifier matching neither is
        /// only logged and not added. Empty or unknown modifier ids throw a JsonRpcException, as in
        /// the other overload.
        /// </summary>
        void FillOrderItemModifiers(List<Modifier> modifiers, IProduct product, IEditSession session, IOrderCompoundItemComponentStub primaryComponent, IOrderStub orderStub, IOrderCompoundItemStub cookingItemCompound, ICompoundItemTemplate template)
        {
            // ToList makes a copy, so the template's common modifiers can be appended to it
            // without touching the product's list.
            var simpleModList = product.GetSimpleModifiers(Tseh85Plugin.PriceCategory).ToList();
            var groupModList = product.GetGroupModifiers(Tseh85Plugin.PriceCategory);

            if (simpleModList != null && simpleModList.Count > 0)
            {
                foreach (var modifier in modifiers)
                {
                    IProduct modifierProduct;
                    var modifGuid = Guid.Parse(modifier.Id.ToString());

                    // Modifiers that belong to any of the product's groups are left to the group
                    // pass.
                    if (groupModList.Any(x => x.Items.Any( y => y.Product.Id ==  modifGuid)))
                        continue;

                    if (Guid.Parse(modifier.Id.ToString()) == Guid.Empty)
                    {
                        var error = $"Product (\"{product.Name}\") modifier \"{modifier.Name}\" id ({modifGuid}) is invalid ";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }
                    modifierProduct = PluginContext.Operations.TryGetProductById(modifGuid);

                    if (modifierProduct == null)
                    {
                        var error = $"Didn't find product (\"{product.Name}\") modifier \"{modifier.Name}\" in iiko by id ({modifGuid}).";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }

                    // totalModifs gathers the template's splittable simple modifiers, and
                    // simpleModList gets the template's common simple modifiers appended.
                    var totalModifs = new List<ISimpleModifier>();
                    if (product.Template != null)
                    {
                        var allSimPosModifs = template.GetCommonSimpleModifiers(Tseh85Plugin.PriceCategory);
                        simpleModList.AddRange(allSimPosModifs);
                        var splitSimP = template.GetSplittableSimpleModifiers(Tseh85Plugin.PriceCategory);
                        totalModifs.AddRange(splitSimP);
                    }

                    // Checks run in order: the product list plus common modifiers attach to the
                    // compound item, then splittable modifiers attach to primaryComponent.
                    if (product != null && primaryComponent != null && modifierProduct != null && simpleModList.Any(m => m.Product.Id == modifierProduct.Id))
                    {
                        PluginContext.Log.Info($"Trying to add {product.Name} | Mod Id: {modifier.Id.ToString()} | of count {modifier.Quantity.ToString()}.");
                        session.AddOrderModifierItem((int)modifier.Quantity.Value, modifierProduct, null, orderStub, cookingItemCompound, null, null);
                    }
                    else if (product != null && primaryComponent != null && modifierProduct != null && totalModifs.Any(m => m.Product.Id == modifierProduct.Id))
                    {
                        PluginContext.Log.Info($"Trying to add {product.Name} | Mod Id: {modifier.Id.ToString()} | of count {modifier.Quantity.ToString()}.");
                        session.AddOrderModifierItem((int)modifier.Quantity.Value, modifierProduct, null, orderStub, primaryComponent, null, null);
                    }
                    else
                    {
                        // Only logged; no item or comment is added on this path.
                        PluginContext.Log.Info($"No modifier found, trying to add Mod Id: {modifier.Id.ToString()} of count {modifier.Quantity.ToString()}. Adding modifier name as comment...");
                    }
                }
            }

            // Each requested modifier is checked against all product groups plus the template's
            // common groups, which attach to the compound item, then against splittable groups,
            // which attach to the primary component. The item is recorded under the modifier
            // product's parent from TryGetParent.
            if (groupModList != null && groupModList.Count > 0)
            {
                foreach (var modifier in modifiers)
                {
                    if (Guid.Parse(modifier.Id.ToString()) == Guid.Empty)
                    {
                        var error = $"Product (\"{product.Name}\") modifier \"{modifier.Name}\" id ({Guid.Parse(modifier.Id.ToString())}) is invalid ";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }
                    var modifierProduct = PluginContext.Operations.TryGetProductById(Guid.Parse(modifier.Id.ToString()));
                    if (modifierProduct == null)
                    {
                        var error = $"Didn't find product (\"{product.Name}\") modifier \"{modifier.Name}\" in iiko by id ({Guid.Parse(modifier.Id.ToString())}).";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }

                    // A copy of the product's group list, extended below with the template's
                    // common groups.
                    var modifierGroup = groupModList.ToList();

                    if (modifierGroup == null)
                    {
                        var error = $"Didn't find modifier group of product (\"{product.Name}\") modifier \"{modifier.Name}\" in iiko by id ({Guid.Parse(modifier.Id.ToString())}).";
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, $"Create DeliveyOrder Exception. {error}", null);
                    }


                    // Collects the template's splittable groups, which are tested only when the
                    // common and product groups do not match.
                    var totalGroups = new List<IGroupModifier>();
                    if (product.Template != null)
                    {
                        var allGroupMods = template.GetCommonGroupModifiers(Tseh85Plugin.PriceCategory).ToList();
                        modifierGroup.AddRange(allGroupMods);
                        var splitG = template.GetSplittableGroupModifiers(Tseh85Plugin.PriceCategory);
                        totalGroups.AddRange(splitG);
                    }

                    if (product != null && primaryComponent != null && modifierProduct != null && modifierGroup.Any(m => m.Items.Any(cm => cm.Product.Id == modifierProduct.Id)))
                    {
                        PluginContext.Log.Info($"Trying to add {product.Name} | Mod Id: {modifier.Id.ToString()} | of count {modifier.Quantity.ToString()}.");

                        session.AddOrderModifierItem((int)modifier.Quantity.Value, modifierProduct, modifierProduct.TryGetParent(), orderStub, cookingItemCompound, null, null);
                    }
                    else if (product != null && primaryComponent != null && modifierProduct != null && totalGroups.Any(m => m.Items.Any(cm => cm.Product.Id == modifierProduct.Id)))
                    {
                        PluginContext.Log.Info($"Trying to add {product.Name} | Mod Id: {modifier.Id.ToString()} | of count {modifier.Quantity.ToString()}.");

                        session.AddOrderModifierItem((int)modifier.Quantity.Value, modifierProduct, modifierProduct.TryGetParent(), orderStub, primaryComponent, null, null);
                    }
                    else
                    {
                        // Only logged, as in the simple pass. A modifier that is in no group ends
                        // up here.
                        PluginContext.Log.Info($"No modifier found, trying to add Mod Id: {modifier.Id.ToString()} of count {modifier.Quantity.ToString()}. Adding modifier name as comment...");
                    }

                }
            }

        }
        #endregion
        /// <summary>
        /// Parameterless constructor; there is nothing to initialise.
        /// </summary>
        public RPCMethods()
        {
            //
            // RPCMethods handles JSON-RPC calls.
            //
        }
        #region Private methods

        /// <summary>
        /// Returns true when a client with this id already exists. CreateDelivery uses it to draw a
        /// Guid that is not already taken.
        /// </summary>
        private bool TryGetClientById(Guid id)
        {
            if (PluginContext.Operations.TryGetClientById(id) == null)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Looks up a client by phone with the current credentials. It returns false, with a null
        /// out value, when no client matches.
        /// </summary>
        private bool TryGetClientByPhone(string phone, out IClientStub clientStub)
        {
            clientStub = PluginContext.Operations.TryGetClientByPhone(PluginContext.Operations.GetCredentials(), phone);

            if (clientStub == null)
            {
                return false;
            }
            return true;
        }

        #endregion
        /// <summary>
        /// The origin tag is "WS:" followed by the WebSocketServiceName setting. Being static
        /// readonly, it is built once when the class is first used and does not follow later
        /// changes to the setting while the process runs.
        /// </summary>
        public static readonly string OriginName = "WS:" + Resto.Front.Plugins.Brilenor.Properties.Settings.Default.WebSocketServiceName;
    }
}
