// Stand-in for the POS front host: the plain in-memory objects behind the API's data types.
// The host (the example or a test) creates and fills them; the plug-in sees only the interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Data.Orders.Payments;

namespace Resto.Front.Api.Host
{
    public class Entity : IEntity
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    /// <summary>Any host object that is only an id and a name.</summary>
    public class NamedEntity : Entity, IProductCategory, IProductGroup, IProductScale, IProductSize, IPriceCategory, ITerminal,
        IDiscountType, IDeliveryCancelCause, IUser, IPrinterRef, IOrderGuestItem
    {
        public NamedEntity(string name) { Name = name; }
        public string Name { get; set; }
    }

    public class Product : NamedEntity, IProduct
    {
        public Product(string name, decimal price, NamedEntity category = null) : base(name) { Price = price; Category = category; }
        public string Number { get; set; } = "";
        public decimal Price { get; set; }
        public bool IsActive { get; set; } = true;
        public ProductType Type { get; set; } = ProductType.DISH;
        public IProductCategory Category { get; set; }
        public ICompoundItemTemplate Template { get; set; }
        public IProductScale Scale { get; set; }
        public IProductGroup Parent { get; set; }
        public List<IProduct> SimpleModifiers { get; } = new List<IProduct>();
        public List<IGroupModifier> GroupModifiers { get; } = new List<IGroupModifier>();
    }

    public class ModifierRef : ISimpleModifier, IChildModifier
    {
        public ModifierRef(IProduct product) { Product = product; }
        public IProduct Product { get; }
    }

    public class GroupModifier : IGroupModifier
    {
        public GroupModifier(IProductGroup group, params IProduct[] items)
        {
            ProductGroup = group;
            Items = items.Select(p => (IChildModifier)new ModifierRef(p)).ToList();
        }
        public IProductGroup ProductGroup { get; }
        public IReadOnlyList<IChildModifier> Items { get; }
    }

    public class PaymentType : NamedEntity, IPaymentType
    {
        public PaymentType(string name, PaymentTypeKind kind, string externalKey = null) : base(name) { Kind = kind; ExternalKey = externalKey; }
        public PaymentTypeKind Kind { get; }
        /// <summary>For an external type: the key of the payment system that serves it.</summary>
        public string ExternalKey { get; }
    }

    public class OrderType : NamedEntity, IOrderType
    {
        public OrderType(string name, OrderServiceTypes serviceType) : base(name) { OrderServiceType = serviceType; }
        public OrderServiceTypes OrderServiceType { get; }
    }

    public class RemovalType : NamedEntity, IRemovalType
    {
        public RemovalType(string name, WriteoffType writeoffType) : base(name) { WriteoffType = writeoffType; }
        public WriteoffType WriteoffType { get; }
    }

    public class Table : Entity, ITable { public int Number { get; set; } }

    public class Section : NamedEntity, IRestaurantSection
    {
        public Section(string name) : base(name) { }
        public List<ITable> TableList { get; } = new List<ITable>();
        public IReadOnlyList<ITable> Tables => TableList;
        public List<IProduct> Products { get; } = new List<IProduct>();
    }

    public class TerminalsGroup : NamedEntity, ITerminalsGroup
    {
        public TerminalsGroup(string name, IPriceCategory priceCategory) : base(name) { PriceCategory = priceCategory; }
        public IPriceCategory PriceCategory { get; set; }
    }

    public class Restaurant : NamedEntity, IRestaurant
    {
        public Restaurant(string name) : base(name) { }
        public string LegalName { get; set; }
        public string CompanyName { get; set; }
        public string TaxId { get; set; }
        public string Address { get; set; }
    }

    public class CashRegister : Entity, ICashRegister { public int Number { get; set; } }

    public class PointOfSale : NamedEntity, IPointOfSale
    {
        public PointOfSale(string name, ICashRegister cashRegister) : base(name) { CashRegister = cashRegister; }
        public ICashRegister CashRegister { get; }
    }

    public class CafeSession : Entity, ICafeSession
    {
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
    }

    public class Client : NamedEntity, IClient
    {
        public Client(string name, IEnumerable<PhoneDto> phones) : base(name) { Phones = phones?.ToList() ?? new List<PhoneDto>(); }
        public IReadOnlyList<PhoneDto> Phones { get; }
    }

    public class Credentials : ICredentials
    {
        public Credentials(IUser user) { User = user; }
        public IUser User { get; }
    }

    public class ModifierItem : Entity, IOrderModifierItem
    {
        public IProduct Product { get; set; }
        public IProductGroup Group { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum => Price * Amount;
    }

    public abstract class CookingItem : Entity, IOrderCookingItem, IOrderCookingItemStub
    {
        public bool Deleted { get; set; }
        public OrderItemStatus Status { get; set; } = OrderItemStatus.Added;
        public decimal Amount { get; set; }
        public abstract decimal ResultSum { get; }
        public List<ModifierItem> Modifiers { get; } = new List<ModifierItem>();
        /// <summary>The line with its modifiers, as the order total counts it.</summary>
        public decimal Total => ResultSum + Modifiers.Sum(m => m.ResultSum);
    }

    public class ProductItem : CookingItem, IOrderProductItem, INewOrderProductItemStub
    {
        public IProduct Product { get; set; }
        public IOrderGuestItem Guest { get; set; }
        public decimal Price { get; set; }
        public override decimal ResultSum => Price * Amount;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
    }

    public class CompoundComponent : CookingItem, IOrderCompoundItemComponent, IOrderCompoundItemComponentStub
    {
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public override decimal ResultSum => Price;
    }

    public class CompoundItem : CookingItem, IOrderCompoundItem, IOrderCompoundItemStub
    {
        public IProduct Product { get; set; }
        public CompoundComponent Primary { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent => Primary;
        /// <summary>
        /// This stub always returns null here, so a compound item split into two halves never shows
        /// its second half. The public API returns the second component through this property when
        /// the item has one.
        /// </summary>
        public IOrderCompoundItemComponent SecondaryComponent => null;
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => Modifiers;
        public override decimal ResultSum => (Primary?.Price ?? 0) * Amount + (Primary?.Modifiers.Sum(m => m.ResultSum) ?? 0);
    }

    public class DiscountItem : Entity, IDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
        public decimal Sum { get; set; }
    }

    public class Order : Entity, IOrder
    {
        public int Number { get; set; }
        public OrderStatus Status { get; set; } = OrderStatus.New;
        public string OriginName { get; set; }
        public string Comment { get; set; }
        public List<IOrderItem> ItemList { get; } = new List<IOrderItem>();
        public List<IOrderGuestItem> GuestList { get; } = new List<IOrderGuestItem>();
        public List<IPaymentItem> PaymentList { get; } = new List<IPaymentItem>();
        public List<IDiscountItem> DiscountList { get; } = new List<IDiscountItem>();
        public List<ITable> TableList { get; } = new List<ITable>();
        public IReadOnlyList<IOrderItem> Items => ItemList.ToList();
        public IReadOnlyList<IOrderGuestItem> Guests => GuestList.ToList();
        public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToList();
        public IReadOnlyList<IDiscountItem> Discounts => DiscountList.ToList();
        public IReadOnlyList<ITable> Tables => TableList.ToList();
        public decimal FullSum => ItemList.OfType<CookingItem>().Where(i => !i.Deleted).Sum(i => i.Total);
        public decimal ResultSum => FullSum - DiscountList.OfType<DiscountItem>().Sum(d => d.Sum);
        public decimal ProcessedPaymentsSum => PaymentList.OfType<PaymentItem>().Where(p => p.IsProcessed).Sum(p => p.Sum);

        /// <summary>A new order with one guest, as the cashier opens it.</summary>
        public static Order Open(int number, params ProductItem[] items)
        {
            var order = new Order { Number = number };
            var guest = new NamedEntity("Гость 1");
            order.GuestList.Add(guest);
            foreach (var item in items)
            {
                item.Guest = guest;
                order.ItemList.Add(item);
            }
            return order;
        }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; set; } = DeliveryStatus.New;
        public IOrderType OrderType { get; set; }
        public string DeliveryComment { get; set; }
        public string Phone { get; set; }
        public IClientStub Client { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders.Payments
{
    public class PaymentItem : Resto.Front.Api.Host.Entity, IPaymentItem, INewPaymentItemStub
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public decimal MaxSum => Sum;
        public bool IsProcessed { get; set; }
        public bool IsExternal { get; set; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    /// <summary>A document the host printed.</summary>
    public class PrintJob
    {
        public PrintJob(string printer, XElement document) { Printer = printer; Document = document; }
        public string Printer { get; }
        public XElement Document { get; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    /// <summary>The host's receipt printer.</summary>
    public class ReceiptPrinter : Resto.Front.Api.Host.NamedEntity, Resto.Front.Api.UI.IReceiptPrinter
    {
        public ReceiptPrinter(string name) : base(name) { }
    }
}

namespace Resto.Front.Api.Data
{
    /// <summary>Delivery settings of the front.</summary>
    public class FrontDeliverySettings
    {
        public TimeSpan? SelfServiceDeliveryDuration { get; set; }
    }
}
