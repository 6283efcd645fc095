// Stand-in for the POS front host's API (Resto.Front.Api): the services, contracts, exceptions
// and attributes the plug-in uses. Not the host's own code; written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Common;
using Resto.Front.Api.Data;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>What the host hands its plug-ins. The host fills it before it creates a plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static INotificationService Notifications { get; private set; }
        public static ILog Log { get; private set; }
        public static IPluginIntegrationService Integration { get; private set; }

        public static void Initialize(IOperationService operations, INotificationService notifications, ILog log, IPluginIntegrationService integration)
        {
            Operations = operations;
            Notifications = notifications;
            Log = log;
            Integration = integration;
        }
    }

    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        IObservable<IScreen> ScreenChanged { get; }
        HandlerNotification<(CardInputDialogResult result, IOrder order, IOperationService os, IViewManager vm)> OrderEditCardSlided { get; }
        IObservable<EventArgs> ProductsRemainingAmountsChanged { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening { get; }
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentId, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    public interface IOperationService
    {
        void AddNotificationMessage(string message, string source, TimeSpan? duration = null);
        void AddErrorMessage(string message, string source, TimeSpan? duration = null);
        void AddWarningMessage(string message, string source, TimeSpan? duration = null);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentsSilently);
        ICredentials AuthenticateByPin(string pin);

        IRestaurant GetHostRestaurant();
        ITerminal GetHostTerminal();
        object GetHostTerminalSettings();
        ITerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();
        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group);
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister);
        FrontDeliverySettings GetFrontDeliverySettings();
        IPrinterRef TryGetReceiptChequePrinter();
        void Print(IPrinterRef printer, XElement document);

        IReadOnlyList<IProduct> GetActiveProducts();
        IProduct GetProductById(Guid id);
        IProduct TryGetProductById(Guid id);
        IProductGroup TryGetProductGroupById(Guid id);
        IProductGroup TryGetParentByProduct(IProduct product);
        IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product, IPriceCategory priceCategory = null);
        IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IPriceCategory priceCategory = null);
        IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product);
        IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale);
        Dictionary<IProduct, decimal> GetProductsRemainingAmounts();
        bool IsProductSellingRestricted(IProduct product);

        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor processor);
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IDiscountType TryGetDiscountTypeById(Guid id);
        IReadOnlyList<IOrderType> GetOrderTypes();
        IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
        IReadOnlyList<IDeliveryCancelCause> GetDeliveryCancelCauses();
        IClient TryGetClientById(Guid id);
        IClient TryGetClientByPhone(ICredentials credentials, string phone);

        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool onlyOpen);
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);
        IDeliveryOrder GetDeliveryOrderById(Guid id);

        IEditSession CreateEditSession();
        IEditSessionResult SubmitChanges(ICredentials credentials, IEditSession session);
        void ChangeOrderOriginName(string originName, IOrder order, ICredentials credentials);
        void DeleteOrderItem(IOrder order, IOrderItem item, ICredentials credentials);
        void DeletePrintedOrderItems(string comment, WriteoffOptions options, IOrder order, IReadOnlyList<IOrderItem> items, ICredentials credentials);
        void AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);
        void AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string silentData, IPaymentType paymentType, IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal? cardSum, decimal? tipsSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials);
        void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials);
        void PayOrder(ICredentials credentials, IOrder order);
        void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items);
        void SendDelivery(ICredentials credentials, IDeliveryOrder order);
        void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, IDeliveryCancelCause cause, string comment);
    }

    /// <summary>A notification whose handlers answer whether they took the event.</summary>
    public sealed class HandlerNotification<T>
    {
        private readonly List<Func<T, bool>> _handlers = new List<Func<T, bool>>();

        public IDisposable Subscribe(Func<T, bool> handler)
        {
            lock (_handlers) _handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (_handlers) _handlers.Remove(handler); });
        }

        /// <summary>Raises the event; true when any handler took it.</summary>
        public bool Raise(T args)
        {
            Func<T, bool>[] handlers;
            lock (_handlers) handlers = _handlers.ToArray();
            var handled = false;
            foreach (var handler in handlers) handled |= handler(args);
            return handled;
        }
    }
}

namespace Resto.Front.Api.Common
{
    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Changes are recorded and take effect together in SubmitChanges.</summary>
    public interface IEditSession
    {
        IClientStub CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated);
        IDeliveryOrderStub CreateDeliveryOrder(int? number, DateTime whenOrderCreated, string orderPhone, string deliveryAddress, DateTime whenDeliveryExpected, IOrderType orderType, IClientStub client, IClientStub orderedBy, DateTime? whenDeliverySchedulingStarted, bool trySetDefaultKitchenSpecification);
        void ChangeOrderOriginName(string originName, IOrderStub order);
        void ChangeOrderComment(string comment, IOrderStub order);
        void ChangeDeliveryComment(string comment, IDeliveryOrderStub order);
        IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
        INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size = null, OrderItemCourse course = OrderItemCourse.Default, decimal? price = null);
        IOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course);
        IOrderCompoundItemComponentStub AddPrimaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compound, decimal? price = null);
        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order);
        void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, IOrderStub order, IOrderCookingItemStub parent, IProductSize size = null, decimal? price = null);
        void AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrderStub order);
        INewPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string silentData, IPaymentType paymentType, IOrderStub order);
        void ChangePaymentItemSum(decimal sum, decimal? cardSum, decimal? tipsSum, IPaymentItemStub paymentItem, IOrderStub order);
    }

    public interface IEditSessionResult
    {
        IDeliveryOrder Get(IDeliveryOrderStub stub);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IReceiptPrinter { }

    /// <summary>The cashier's dialogs.</summary>
    public interface IViewManager
    {
        InputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings);
        InputDialogResult ShowInputDialog(string title, InputDialogTypes type, string initialValue);
        int ShowChooserPopup(string title, List<string> options);
        bool ShowYesNoPopup(string title, string message);
        void ChangeProgressBarMessage(string message);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
        ChequeAdditionalInfo ChequeAdditionalInfo { get; set; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception { public PaymentActionFailedException(string message) : base(message) { } }
    public class PaymentActionCancelledException : Exception { public PaymentActionCancelledException() : base("Payment action cancelled.") { } }
    public class LicenseRestrictionException : Exception { public LicenseRestrictionException(string message) : base(message) { } }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module the host checks before it lets the plug-in register a payment system.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute { }
}

namespace Resto.Front.Api.Extensions
{
    public static class ProductExtensions
    {
        public static IReadOnlyList<ISimpleModifier> GetSimpleModifiers(this IProduct product, IPriceCategory priceCategory) =>
            PluginContext.Operations.GetSimpleModifiers(product, priceCategory);

        public static IReadOnlyList<IGroupModifier> GetGroupModifiers(this IProduct product, IPriceCategory priceCategory) =>
            PluginContext.Operations.GetGroupModifiers(product, priceCategory);

        public static IProductGroup TryGetParent(this IProduct product) =>
            PluginContext.Operations.TryGetParentByProduct(product);
    }
}
