using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System.Linq;
using Resto.Front.Plugins.Brilenor.Rpc.Methods;

namespace Resto.Front.Plugins.Brilenor
{
    /// <summary>
    /// Обработчик платежей плагина
    /// </summary>
    public sealed class AppPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Внутренний ключ системы оплаты.
        /// </summary>
        public string PaymentSystemKey { get; } = "Цех85 Приложение";


        /// <summary>
        /// Отображаемое название системы оплаты.
        /// </summary>
        public string PaymentSystemName { get; } = "Brilenor App Loyalty API";


        /// <summary>
        /// Метод для сбора данных перед проведением оплаты.
        /// Отменяет оплату, если заказ создан не плагином.
        /// </summary>
        /// <param name="orderId">Идентификатор заказа</param>
        /// <param name="paymentTypeId">Идентификатор типа платежа</param>
        /// <param name="cashier">Информация о кассире</param>
        /// <param name="printer">Принтер для печати</param>
        /// <param name="viewManager">Менеджер представлений</param>
        /// <param name="context">Контекст платежа</param>
        public void CollectData(Guid orderId,
                                       Guid paymentTypeId,
                                       IUser cashier,
                                       IReceiptPrinter printer,
                                       IViewManager viewManager,
                                       IPaymentDataContext context)
        {
            // The order id is logged before the check, so cancelled attempts are also recorded.
            PluginContext.Log.Info($"CollectData. OrderId:{orderId}");
            // The payment is blocked only when both checks fail: the order id is absent from the
            // plugin's cache of created deliveries and the order's OriginName differs from
            // RPCMethods.OriginName. The cache is checked first, so GetOrderById runs only on a
            // cache miss. The cache covers orders the plugin created itself, whose origin may not
            // carry the RPC origin name.
            if (!Tseh85Plugin.CreatedDeliverysCache.GetAllEntities().Any(x => x == orderId) && PluginContext.Operations.GetOrderById(orderId).OriginName != RPCMethods.OriginName)
                throw new PaymentActionCancelledException();
        }


        /// <summary>
        /// Метод для выполнения оплаты.
        /// </summary>
        /// <param name="sum">Сумма платежа</param>
        /// <param name="order">Информация о заказе</param>
        /// <param name="paymentItem">Информация о типе платежа</param>
        /// <param name="transactionId">Идентификатор транзакции</param>
        /// <param name="pointOfSale">Информация о точке продажи</param>
        /// <param name="cashier">Информация о кассире</param>
        /// <param name="operationService">Сервис операций</param>
        /// <param name="printer">Принтер</param>
        /// <param name="viewManager">Менеджер представлений</param>
        /// <param name="context">Контекст платежа</param>
        public void Pay(decimal sum,
                               IOrder order,
                               IPaymentItem paymentItem,
                               Guid transactionId,
                               IPointOfSale pointOfSale,
                               IUser cashier,
                               IOperationService operationService,
                               IReceiptPrinter printer,
                               IViewManager viewManager,
                               IPaymentDataContext context)
        {

        }


        /// <summary>
        /// Метод для экстренной отмены платежа.
        /// </summary>
        /// <param name="sum">Сумма к возврату</param>
        /// <param name="orderId">Id заказа (null, если отмена платежа без проведения)</param>
        /// <param name="paymentTypeId">Id типа оплаты</param>
        /// <param name="transactionId">Id транзакции</param>
        /// <param name="pos">Точка продаж</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Принтер</param>
        /// <param name="viewManager">Менеджер окон</param>
        /// <param name="context">Контекст платежа</param>
        public void EmergencyCancelPayment(decimal sum,
                                                  Guid? orderId,
                                                  Guid paymentTypeId,
                                                  Guid transactionId,
                                                  IPointOfSale pos,
                                                  IUser cashier,
                                                  IReceiptPrinter printer,
                                                  IViewManager viewManager,
                                                  IPaymentDataContext context)
        {

        }


        /// <summary>
        /// Реализует процесс возврата платежа.
        /// </summary>
        /// <param name="sum">Сумма к возврату</param>
        /// <param name="orderId">Id заказа</param>
        /// <param name="paymentTypeId">Id типа оплаты</param>
        /// <param name="transactionId">Id транзакции</param>
        /// <param name="pos">Точка продаж</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Принтер</param>
        /// <param name="viewManager">Менеджер окон</param>
        /// <param name="context">Контекст платежа</param>
        public void ReturnPayment(decimal sum,
                                         Guid? orderId,
                                         Guid paymentTypeId,
                                         Guid transactionId,
                                         IPointOfSale pos,
                                         IUser cashier,
                                         IReceiptPrinter printer,
                                         IViewManager viewManager,
                                         IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Реализует процесс возврата платежа не привязанного к заказу.
        /// </summary>
        /// <param name="sum">Сумма к возврату</param>
        /// <param name="orderId">Id заказа</param>
        /// <param name="paymentId">Id оплаты</param>
        /// <param name="pos">Точка продаж</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Принтер</param>
        /// <param name="viewManager">Менеджер окон</param>
        public void ReturnPaymentWithoutOrder(decimal sum,
                                                     Guid? orderId,
                                                     Guid paymentId,
                                                     IPointOfSale pos,
                                                     IUser cashier,
                                                     IReceiptPrinter printer,
                                                     IViewManager viewManager)
        {
            // orderId may be null here. Interpolation then prints an empty value.
            PluginContext.Log.Info($"ReturnPaymentWithoutOrder. OrderId:{orderId}");
            // With no order id the check is skipped and the return goes ahead. With an id, the
            // same two-part rule as in CollectData applies, and the order is fetched only after a
            // cache miss.
            if (orderId.HasValue && !Tseh85Plugin.CreatedDeliverysCache.GetAllEntities().Any(x => x == orderId.Value) && PluginContext.Operations.GetOrderById(orderId.Value).OriginName != RPCMethods.OriginName)
                throw new PaymentActionCancelledException();
        }


        /// <summary>
        /// Позволяет определить возможность тихой оплаты.
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="orderId">Id заказа</param>
        /// <param name="paymentId">Id оплаты</param>
        /// <param name="context">Контекст платежа</param>
        /// <returns>Возможность тихой оплаты</returns>
        public bool CanPaySilently(decimal sum,
                                          Guid? orderId,
                                          Guid paymentId,
                                          IPaymentDataContext context)
        {
            // Always true, for any sum, order or payment, so silent payment is offered every time.
            // The origin check therefore lives in CollectData and the cancel and return handlers,
            // not here.
            return true;
        }


        /// <summary>
        /// Позволяет произвести тихую оплату.
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="order">Заказ</param>
        /// <param name="paymentItem">Тип оплаты</param>
        /// <param name="transactionId">Id транзакции</param>
        /// <param name="pos">Точка продаж</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Печать</param>
        /// <param name="context">Контекст платежа</param>
        public void PaySilently(decimal sum,
                                       IOrder order,
                                       IPaymentItem paymentItem,
                                       Guid transactionId,
                                       IPointOfSale pos,
                                       IUser cashier,
                                       IReceiptPrinter printer,
                                       IPaymentDataContext context)
        {

        }


        /// <summary>
        /// Позволяет экстренно отменить тихую оплату.
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="orderId">Id заказа</param>
        /// <param name="paymentTypeId">Id типа оплаты</param>
        /// <param name="transactionId">Id транзакции</param>
        /// <param name="pointOfSale">Точка продаж</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Печать</param>
        /// <param name="context">Контекст платежа</param>
        public void EmergencyCancelPaymentSilently(decimal sum,
                                                          Guid? orderId,
                                                          Guid paymentTypeId,
                                                          Guid transactionId,
                                                          IPointOfSale pointOfSale,
                                                          IUser cashier,
                                                          IReceiptPrinter printer,
                                                          IPaymentDataContext context)
        {
            // As above, a null orderId is logged as empty.
            PluginContext.Log.Info($"EmergencyCancelPaymentSilently. OrderId:{orderId}");
            // This uses the same rule as ReturnPaymentWithoutOrder. A null order id never cancels,
            // and a foreign order raises PaymentActionCancelledException so the silent
            // cancellation is refused.
            if (orderId.HasValue && !Tseh85Plugin.CreatedDeliverysCache.GetAllEntities().Any(x => x == orderId.Value) && PluginContext.Operations.GetOrderById(orderId.Value).OriginName != RPCMethods.OriginName)
                throw new PaymentActionCancelledException();
        }


        /// <summary>
        /// Обработчик события добавления платёжного элемента.
        /// </summary>
        /// <param name="order">Заказ для оплаты</param>
        /// <param name="paymentItem">Платёжный элемент</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="operations">Сервис операций</param>
        /// <param name="printer">Сервис печати</param>
        /// <param name="viewManager">Сервис работы с окнами</param>
        /// <param name="context">Контекст операции добавления платежа</param>
        public void OnPaymentAdded(IOrder order,
                                          IPaymentItem paymentItem,
                                          IUser cashier,
                                          IOperationService operations,
                                          IReceiptPrinter printer,
                                          IViewManager viewManager,
                                          IPaymentDataContext context)
        {

        }


        /// <summary>
        /// Обработчик события перед сохранением отредактированного платежа предзаказа.
        /// </summary>
        /// <param name="order">Заказ для оплаты</param>
        /// <param name="paymentItem">Платежный элемент</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="operations">Сервис операций</param>
        /// <param name="printer">Сервис печати</param>
        /// <param name="viewManager">Сервис работы с окнами</param>
        /// <param name="context">Контекст операции обработки платежа</param>
        public bool OnPreliminaryPaymentEditing(IOrder order,
                                                       IPaymentItem paymentItem,
                                                       IUser cashier,
                                                       IOperationService operations,
                                                       IReceiptPrinter printer,
                                                       IViewManager viewManager,
                                                       IPaymentDataContext context)
        {
            // The number and origin are appended only when order is non-null. A null order logs an
            // empty id.
            PluginContext.Log.Info($"OnPreliminaryPaymentEditing. OrderId:{order?.Id}" + (order != null ? $", OrderNumber:{order.Number}, OriginName:{order.OriginName}" : ""));
            // A null order falls through to the throw below.
            if (order != null)
            {
                // Here the origin name is compared before the cache, the reverse of the other
                // checks. Either match alone is enough to allow the edit.
                if (order.OriginName == RPCMethods.OriginName || Tseh85Plugin.CreatedDeliverysCache.GetAllEntities().Any(x => x == order.Id))
                    return true;
            }
            // This is reached both for a null order and for an order that matches neither rule, so
            // a missing order also cancels the edit. Unlike the other checks, this one throws
            // OperationCanceledException rather than PaymentActionCancelledException.
            throw new OperationCanceledException();
        }

        /// <summary>
        /// There is nothing to release, because the processor holds no resources of its own.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Returning null gives this MarshalByRefObject an infinite remoting lease, so the host
        /// keeps reaching the processor across the domain boundary for the whole plugin lifetime
        /// instead of losing it when a lease expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // каждый будет бесконечно жить
            return null;
        }
    }
}
