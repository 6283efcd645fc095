// Stand-in for the POS front host: a plain in-memory host behind PluginContext. It is not the
// host program; it holds the menu, payment types, terminal data, clients and orders that a
// host (the example or a test) puts in, applies the plug-in's changes to them, keeps messages,
// prints and log lines (also written to the console), and lets the host raise notifications,
// press the plug-in's buttons and answer its dialogs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Resto.Front.Api.Common;
using Resto.Front.Api.Data;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Orders.Payments;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class FrontHost : IOperationService, INotificationService, ILog, IPluginIntegrationService
    {
        private readonly object _sync = new object();
        private int _lastOrderNumber = 1000;

        public FrontHost(string dataDirectory)
        {
            DataDirectory = dataDirectory;
            Directory.CreateDirectory(dataDirectory);
            var priceCategory = new NamedEntity("Основная");
            TerminalsGroup = new TerminalsGroup("Зал", priceCategory);
            Terminal = new NamedEntity("Касса 1");
            Restaurant = new Restaurant("Пекарня") { LegalName = "ООО Пекарня", CompanyName = "Пекарня", TaxId = "7700000000", Address = "ул. Садовая, 1" };
            var cashRegister = new CashRegister { Number = 1 };
            PointOfSale = new PointOfSale("Касса 1", cashRegister);
            CafeSession = new CafeSession { Number = 1, OpenTime = DateTime.Today.AddHours(8) };
            User = new NamedEntity("Кассир");
            ReceiptPrinter = new NamedEntity("Чековый принтер");
        }

        /// <summary>Makes this host the one the plug-in sees through PluginContext.</summary>
        public FrontHost Install()
        {
            PluginContext.Initialize(this, this, this, this);
            return this;
        }

        public string DataDirectory { get; }
        public TerminalsGroup TerminalsGroup { get; }
        public NamedEntity Terminal { get; }
        public Restaurant Restaurant { get; }
        public PointOfSale PointOfSale { get; }
        public CafeSession CafeSession { get; set; }
        public NamedEntity User { get; }
        public IPrinterRef ReceiptPrinter { get; set; }
        public FrontDeliverySettings DeliverySettings { get; } = new FrontDeliverySettings { SelfServiceDeliveryDuration = TimeSpan.FromMinutes(15) };

        public List<Product> Products { get; } = new List<Product>();
        public List<Section> Sections { get; } = new List<Section>();
        public Dictionary<IProduct, decimal> RemainingAmounts { get; } = new Dictionary<IProduct, decimal>();
        public HashSet<Guid> RestrictedProducts { get; } = new HashSet<Guid>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<IDiscountType> DiscountTypes { get; } = new List<IDiscountType>();
        public List<IOrderType> OrderTypes { get; } = new List<IOrderType>();
        public List<IRemovalType> RemovalTypes { get; } = new List<IRemovalType>();
        public List<IDeliveryCancelCause> CancelCauses { get; } = new List<IDeliveryCancelCause>();
        public List<Client> Clients { get; } = new List<Client>();
        public List<Order> Orders { get; } = new List<Order>();

        public List<string> Messages { get; } = new List<string>();
        public List<string> LogLines { get; } = new List<string>();
        public List<PrintJob> Prints { get; } = new List<PrintJob>();
        public List<IOrderCookingItem> KitchenPrints { get; } = new List<IOrderCookingItem>();
        public Dictionary<string, Action<(IViewManager vm, IReceiptPrinter printer)>> PluginsMenu { get; } = new Dictionary<string, Action<(IViewManager vm, IReceiptPrinter printer)>>();
        public Dictionary<string, Action<(IOrder order, IOperationService os, IViewManager vm)>> OrderEditButtons { get; } = new Dictionary<string, Action<(IOrder order, IOperationService os, IViewManager vm)>>();

        #region Notifications

        public Subject<EntityChangedEventArgs<IOrder>> OrderChangedSubject { get; } = new Subject<EntityChangedEventArgs<IOrder>>();
        public Subject<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreenSubject { get; } = new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public Subject<IScreen> ScreenChangedSubject { get; } = new Subject<IScreen>();
        public Subject<EventArgs> RemainingAmountsChangedSubject { get; } = new Subject<EventArgs>();
        public Subject<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosingSubject { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public Subject<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpeningSubject { get; } = new Subject<(IReceiptPrinter, IViewManager)>();

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => OrderChangedSubject;
        public IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => NavigatingToPaymentScreenSubject;
        public IObservable<IScreen> ScreenChanged => ScreenChangedSubject;
        public HandlerNotification<(CardInputDialogResult result, IOrder order, IOperationService os, IViewManager vm)> OrderEditCardSlided { get; } = new HandlerNotification<(CardInputDialogResult, IOrder, IOperationService, IViewManager)>();
        public IObservable<EventArgs> ProductsRemainingAmountsChanged => RemainingAmountsChangedSubject;
        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing => CafeSessionClosingSubject;
        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening => CafeSessionOpeningSubject;

        /// <summary>Tells the plug-in that an order changed, as the host does after any edit.</summary>
        public void RaiseOrderChanged(IOrder order) => OrderChangedSubject.OnNext(new EntityChangedEventArgs<IOrder>(order));

        #endregion

        #region Log and integration

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);

        private void Write(string level, string message)
        {
            lock (LogLines) LogLines.Add(level + " " + message);
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
        }

        public string GetDataStorageDirectoryPath() => DataDirectory;

        #endregion

        #region Messages, buttons, licence

        public void AddNotificationMessage(string message, string source, TimeSpan? duration = null) => AddMessage("NOTIFICATION", message, source);
        public void AddErrorMessage(string message, string source, TimeSpan? duration = null) => AddMessage("ERROR", message, source);
        public void AddWarningMessage(string message, string source, TimeSpan? duration = null) => AddMessage("WARNING", message, source);

        private void AddMessage(string kind, string message, string source)
        {
            var text = $"{kind} [{source}] {message}";
            lock (Messages) Messages.Add(text);
            Console.WriteLine("MESSAGE " + text);
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            PluginsMenu.Add(caption, callback);
            return Disposable.Create(() => PluginsMenu.Remove(caption));
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
        {
            OrderEditButtons.Add(caption, callback);
            return Disposable.Create(() => OrderEditButtons.Remove(caption));
        }

        /// <summary>The licence of the plug-in's module is checked here; this host holds no licence, so it always refuses.</summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentsSilently)
        {
            throw new LicenseRestrictionException($"No licence for the payment system \"{processor.PaymentSystemName}\".");
        }

        /// <summary>
        /// The pin is ignored, and the credentials of User are always returned; the real front host
        /// refuses a pin it does not know.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials(User);

        #endregion

        #region Terminal and menu

        public IRestaurant GetHostRestaurant() => Restaurant;
        public ITerminal GetHostTerminal() => Terminal;
        public object GetHostTerminalSettings() => new { TerminalName = Terminal.Name, GroupName = TerminalsGroup.Name };
        public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;
        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => new[] { PointOfSale };
        /// <summary>
        /// The group argument is ignored, and every section in Sections is returned; the real host
        /// gives only the sections of the group it is asked about.
        /// </summary>
        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group) => Sections;
        /// <summary>
        /// The cash register argument is ignored, and the single CafeSession is always returned,
        /// even when it is null; the real host looks up the session of the register it is given.
        /// </summary>
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister) => CafeSession;
        public FrontDeliverySettings GetFrontDeliverySettings() => DeliverySettings;
        public IPrinterRef TryGetReceiptChequePrinter() => ReceiptPrinter;

        public void Print(IPrinterRef printer, XElement document)
        {
            var name = ((NamedEntity)printer).Name;
            lock (Prints) Prints.Add(new PrintJob(name, document));
            Console.WriteLine("PRINT " + name + Environment.NewLine + document);
        }

        public IReadOnlyList<IProduct> GetActiveProducts() => Products.Where(p => p.IsActive).ToList();
        public IProduct TryGetProductById(Guid id) => Products.FirstOrDefault(p => p.Id == id);
        public IProduct GetProductById(Guid id) => TryGetProductById(id) ?? throw new InvalidOperationException($"IProduct with id {id} not found.");
        public IProductGroup TryGetProductGroupById(Guid id) =>
            Products.SelectMany(p => p.GroupModifiers).Select(g => g.ProductGroup).FirstOrDefault(g => g.Id == id);
        public IProductGroup TryGetParentByProduct(IProduct product) => (product as Product)?.Parent;

        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product, IPriceCategory priceCategory = null) =>
            ((Product)product).SimpleModifiers.Select(p => (ISimpleModifier)new ModifierRef(p)).ToList();

        public IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IPriceCategory priceCategory = null) =>
            ((Product)product).GroupModifiers;

        public IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product) =>
            Sections.Where(s => s.Products.Contains(product)).ToList();

        /// <summary>
        /// An empty list is always returned, so a product scale never has sizes here; the real host
        /// returns the sizes defined for the scale.
        /// </summary>
        public IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale) => new IProductSize[0];
        public Dictionary<IProduct, decimal> GetProductsRemainingAmounts() => new Dictionary<IProduct, decimal>(RemainingAmounts);
        public bool IsProductSellingRestricted(IProduct product) => RestrictedProducts.Contains(product.Id);

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;
        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor processor) =>
            PaymentTypes.Where(t => t.Kind == PaymentTypeKind.External && t.ExternalKey == processor.PaymentSystemKey).ToList();
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;
        public IDiscountType TryGetDiscountTypeById(Guid id) => DiscountTypes.FirstOrDefault(d => d.Id == id);
        public IReadOnlyList<IOrderType> GetOrderTypes() => OrderTypes;
        public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => RemovalTypes;
        public IReadOnlyList<IDeliveryCancelCause> GetDeliveryCancelCauses() => CancelCauses;
        public IClient TryGetClientById(Guid id) { lock (_sync) return Clients.FirstOrDefault(c => c.Id == id); }
        public IClient TryGetClientByPhone(ICredentials credentials, string phone)
        {
            lock (_sync) return Clients.FirstOrDefault(c => c.Phones.Any(p => p.PhoneValue == phone));
        }

        #endregion

        #region Orders

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool onlyOpen)
        {
            lock (_sync)
                return Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (!onlyOpen || o.Status != OrderStatus.Closed)).ToList();
        }

        public IOrder TryGetOrderById(Guid id) { lock (_sync) return Orders.FirstOrDefault(o => o.Id == id); }
        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new InvalidOperationException($"IOrder with id {id} not found.");
        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted) =>
            GetOrders(includeDeleted, false).OfType<IDeliveryOrder>().ToList();
        public IDeliveryOrder GetDeliveryOrderById(Guid id) => (IDeliveryOrder)GetOrderById(id);

        /// <summary>Adds an order the cashier opened; it gets the next order number.</summary>
        public Order AddOrder(Order order)
        {
            lock (_sync)
            {
                if (order.Number == 0) order.Number = ++_lastOrderNumber;
                Orders.Add(order);
            }
            return order;
        }

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// The recorded changes are applied here, in the order they were recorded, but OrderChanged
        /// is not raised for the edited orders; a test must call RaiseOrderChanged itself, whereas
        /// the real host sends the notification on its own. Every new order is given the next
        /// number after _lastOrderNumber, whatever number the plug-in asked for.
        /// </summary>
        public IEditSessionResult SubmitChanges(ICredentials credentials, IEditSession session)
        {
            var edit = (EditSession)session;
            lock (_sync)
            {
                foreach (var order in edit.NewOrders)
                {
                    order.Number = ++_lastOrderNumber;
                    Orders.Add(order);
                }
                Clients.AddRange(edit.NewClients);
                foreach (var change in edit.Changes) change();
            }
            return edit;
        }

        private void Change(IOrder order, Action<Order> change)
        {
            lock (_sync) change((Order)order);
        }

        public void ChangeOrderOriginName(string originName, IOrder order, ICredentials credentials) => Change(order, o => o.OriginName = originName);

        public void DeleteOrderItem(IOrder order, IOrderItem item, ICredentials credentials) => Change(order, o => o.ItemList.Remove(item));

        public void DeletePrintedOrderItems(string comment, WriteoffOptions options, IOrder order, IReadOnlyList<IOrderItem> items, ICredentials credentials) =>
            Change(order, o => { foreach (var item in items.OfType<CookingItem>()) item.Deleted = true; });

        public void AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials) =>
            Change(order, o => o.PaymentList.Add(new PaymentItem { Type = paymentType, Sum = sum }));

        public void AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string silentData, IPaymentType paymentType, IOrder order, ICredentials credentials) =>
            Change(order, o => o.PaymentList.Add(new PaymentItem { Type = paymentType, Sum = sum, IsProcessed = isProcessed, IsExternal = true }));

        public void ChangePaymentItemSum(decimal sum, decimal? cardSum, decimal? tipsSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            Change(order, o => ((PaymentItem)paymentItem).Sum = sum);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => Change(order, o => o.PaymentList.Remove(paymentItem));
        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => Change(order, o => o.PaymentList.Remove(paymentItem));

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials) =>
            Change(order, o => o.DiscountList.Add(new DiscountItem { DiscountType = discountType, Sum = sum }));

        public void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials) => Change(order, o => o.DiscountList.Remove(discount));

        /// <summary>Closes the order; the payments must cover it.</summary>
        public void PayOrder(ICredentials credentials, IOrder order) => Change(order, o =>
        {
            if (o.Status == OrderStatus.Closed) throw new InvalidOperationException("Заказ уже закрыт");
            if (o.PaymentList.Sum(p => p.Sum) < o.ResultSum) throw new InvalidOperationException("Введенной суммы недостаточно для оплаты заказа");
            foreach (var payment in o.PaymentList.OfType<PaymentItem>()) payment.IsProcessed = true;
            o.Status = OrderStatus.Closed;
            if (o is DeliveryOrder delivery) delivery.DeliveryStatus = DeliveryStatus.Closed;
        });

        public void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items) => Change(order, o =>
        {
            foreach (var item in items.OfType<CookingItem>()) item.Status = OrderItemStatus.CookingStarted;
            KitchenPrints.AddRange(items);
        });

        public void SendDelivery(ICredentials credentials, IDeliveryOrder order) => Change(order, o => ((DeliveryOrder)o).DeliveryStatus = DeliveryStatus.OnWay);

        public void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, IDeliveryCancelCause cause, string comment) => Change(order, o =>
        {
            if (o.Status == OrderStatus.Closed) throw new InvalidOperationException("Заказ уже закрыт");
            o.Status = OrderStatus.Deleted;
            ((DeliveryOrder)o).DeliveryStatus = DeliveryStatus.Cancelled;
        });

        #endregion
    }

    /// <summary>Records the plug-in's changes; SubmitChanges applies them to the host's orders.</summary>
    public class EditSession : IEditSession, IEditSessionResult
    {
        internal List<Order> NewOrders { get; } = new List<Order>();
        internal List<Client> NewClients { get; } = new List<Client>();
        internal List<Action> Changes { get; } = new List<Action>();

        public IClientStub CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated)
        {
            var client = new Client(name, phones) { Id = id };
            NewClients.Add(client);
            return client;
        }

        public IDeliveryOrderStub CreateDeliveryOrder(int? number, DateTime whenOrderCreated, string orderPhone, string deliveryAddress, DateTime whenDeliveryExpected,
            IOrderType orderType, IClientStub client, IClientStub orderedBy, DateTime? whenDeliverySchedulingStarted, bool trySetDefaultKitchenSpecification)
        {
            // Of the arguments, only orderType, orderPhone and client are kept; the number, the
            // address, the creation and delivery times and the kitchen flag are ignored. The real
            // host stores all of them on the new delivery order.
            var order = new DeliveryOrder { OrderType = orderType, Phone = orderPhone, Client = client };
            NewOrders.Add(order);
            return order;
        }

        public void ChangeOrderOriginName(string originName, IOrderStub order) => Changes.Add(() => ((Order)order).OriginName = originName);
        public void ChangeOrderComment(string comment, IOrderStub order) => Changes.Add(() => ((Order)order).Comment = comment);
        public void ChangeDeliveryComment(string comment, IDeliveryOrderStub order) => Changes.Add(() => ((DeliveryOrder)order).DeliveryComment = comment);

        public IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
        {
            var guest = new NamedEntity(name);
            Changes.Add(() => ((Order)order).GuestList.Add(guest));
            return guest;
        }

        public INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size = null,
            OrderItemCourse course = OrderItemCourse.Default, decimal? price = null)
        {
            var item = new ProductItem { Product = product, Amount = amount, Price = price ?? product.Price, Guest = (IOrderGuestItem)guest };
            Changes.Add(() => ((Order)order).ItemList.Add(item));
            return item;
        }

        public IOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course)
        {
            var item = new CompoundItem { Product = product, Amount = 1 };
            Changes.Add(() => ((Order)order).ItemList.Add(item));
            return item;
        }

        public IOrderCompoundItemComponentStub AddPrimaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compound, decimal? price = null)
        {
            var component = new CompoundComponent { Product = product, Amount = 1, Price = price ?? product.Price };
            Changes.Add(() => ((CompoundItem)compound).Primary = component);
            return component;
        }

        public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order) => Changes.Add(() => ((CookingItem)item).Amount = amount);

        public void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, IOrderStub order, IOrderCookingItemStub parent, IProductSize size = null, decimal? price = null)
        {
            var modifier = new ModifierItem { Product = product, Group = productGroup, Amount = amount, Price = price ?? product.Price };
            Changes.Add(() => ((CookingItem)parent).Modifiers.Add(modifier));
        }

        public void AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrderStub order) =>
            Changes.Add(() => ((Order)order).PaymentList.Add(new PaymentItem { Type = paymentType, Sum = sum }));

        public INewPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string silentData, IPaymentType paymentType, IOrderStub order)
        {
            var payment = new PaymentItem { Type = paymentType, Sum = sum, IsProcessed = isProcessed, IsExternal = true };
            Changes.Add(() => ((Order)order).PaymentList.Add(payment));
            return payment;
        }

        public void ChangePaymentItemSum(decimal sum, decimal? cardSum, decimal? tipsSum, IPaymentItemStub paymentItem, IOrderStub order) =>
            Changes.Add(() => ((PaymentItem)paymentItem).Sum = sum);

        public IDeliveryOrder Get(IDeliveryOrderStub stub) => (IDeliveryOrder)stub;
    }

    /// <summary>
    /// The cashier at the till: each dialog takes the next answer the host queued (a dialog
    /// result, a chooser index or a yes/no); with none queued the cashier closes the dialog.
    /// </summary>
    public class ViewManager : IViewManager
    {
        public Queue<object> Answers { get; } = new Queue<object>();
        public List<string> ProgressMessages { get; } = new List<string>();

        public ViewManager(params object[] answers)
        {
            foreach (var answer in answers) Answers.Enqueue(answer);
        }

        private object Next() { lock (Answers) return Answers.Count > 0 ? Answers.Dequeue() : null; }

        public InputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings) => Next() as InputDialogResult;
        public InputDialogResult ShowInputDialog(string title, InputDialogTypes type, string initialValue) => Next() as InputDialogResult;
        public int ShowChooserPopup(string title, List<string> options) => Next() as int? ?? -1;
        public bool ShowYesNoPopup(string title, string message) => Next() as bool? ?? false;

        public void ChangeProgressBarMessage(string message)
        {
            lock (ProgressMessages) ProgressMessages.Add(message);
            Console.WriteLine("PROGRESS " + message);
        }
    }

    /// <summary>The payment screen's context the host hands the plug-in.</summary>
    public class PaymentScreenContext : INavigatingToPaymentScreenOperationContext
    {
        public ChequeAdditionalInfo ChequeAdditionalInfo { get; set; }
    }

    /// <summary>The order edit screen with its order.</summary>
    public class OrderEditScreen : IScreenWithOrder, IOrderEditScreen
    {
        public OrderEditScreen(IOrder order) { Order = order; }
        public IOrder Order { get; }
    }
}
