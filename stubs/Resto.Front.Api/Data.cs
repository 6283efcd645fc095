// Stand-in for the POS front host's API (Resto.Front.Api): the data types the plug-in reads.
// Not the host's own code; only the members the plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity { Guid Id { get; } }
}

namespace Resto.Front.Api.Data.Assortment
{
    using Resto.Front.Api.Data.Common;

    public enum ProductType { DISH, GOODS, MODIFIER, SERVICE }

    public interface IProductCategory : IEntity { string Name { get; } }
    public interface IProductGroup : IEntity { }
    public interface IProductScale : IEntity { }
    public interface IProductSize : IEntity { }

    public interface IProduct : IEntity
    {
        string Name { get; }
        string Number { get; }
        decimal Price { get; }
        bool IsActive { get; }
        ProductType Type { get; }
        IProductCategory Category { get; }
        ICompoundItemTemplate Template { get; }
        IProductScale Scale { get; }
    }

    public interface ISimpleModifier { IProduct Product { get; } }
    public interface IChildModifier { IProduct Product { get; } }
    public interface IGroupModifier
    {
        IProductGroup ProductGroup { get; }
        IReadOnlyList<IChildModifier> Items { get; }
    }

    public interface ICompoundItemTemplate : IEntity
    {
        IReadOnlyList<ISimpleModifier> GetCommonSimpleModifiers(IPriceCategory priceCategory);
        IReadOnlyList<ISimpleModifier> GetSplittableSimpleModifiers(IPriceCategory priceCategory);
        IReadOnlyList<IGroupModifier> GetCommonGroupModifiers(IPriceCategory priceCategory);
        IReadOnlyList<IGroupModifier> GetSplittableGroupModifiers(IPriceCategory priceCategory);
    }
}

namespace Resto.Front.Api.Data.Organization
{
    using Resto.Front.Api.Data.Common;

    public interface IPriceCategory : IEntity { }
    public interface ITable : IEntity { }
    public interface IRestaurantSection : IEntity { IReadOnlyList<ITable> Tables { get; } }
    public interface ITerminalsGroup : IEntity { string Name { get; } IPriceCategory PriceCategory { get; } }
    public interface ITerminal : IEntity { string Name { get; } }
    public interface IRestaurant : IEntity
    {
        string Name { get; }
        string LegalName { get; }
        string CompanyName { get; }
        string TaxId { get; }
        string Address { get; }
    }
    public interface ICashRegister : IEntity { int Number { get; } }
    public interface IPointOfSale : IEntity { ICashRegister CashRegister { get; } }
    public interface ICafeSession : IEntity { int Number { get; } DateTime OpenTime { get; } }
}

namespace Resto.Front.Api.Data.Payments
{
    using Resto.Front.Api.Data.Common;

    public enum PaymentTypeKind { Cash, Card, Credit, Writeoff, Voucher, External }

    public interface IPaymentType : IEntity { string Name { get; } PaymentTypeKind Kind { get; } }
    public interface IPaymentItem : IEntity, IPaymentItemStub
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        decimal MaxSum { get; }
    }
    public interface IDiscountType : IEntity { string Name { get; } }
    public interface IDiscountItem : IEntity { IDiscountType DiscountType { get; } }
    /// <summary>What the host hands a payment processor beside the order; the plug-in only passes it on.</summary>
    public interface IPaymentDataContext { }

    /// <summary>Cheque options the plug-in sets on the way to payment.</summary>
    public class ChequeAdditionalInfo
    {
        /// <summary>
        /// This stub's constructor keeps only needPrint and email and drops the phone and comment
        /// arguments, so nothing set through them can be read back here. The public class is built
        /// from all four values.
        /// </summary>
        public ChequeAdditionalInfo(bool needPrint, string phone, string email, string comment)
        {
            NeedPrint = needPrint;
            Email = email;
        }

        public bool NeedPrint { get; }
        public string Email { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    using Resto.Front.Api.Data.Common;

    public enum OrderStatus { New, Bill, Closed, Deleted }
    public enum OrderItemStatus { Added, PrintedNotCooking, CookingStarted, CookingCompleted, Served }
    public enum DeliveryStatus { Unconfirmed, New, Waiting, OnWay, Delivered, Closed, Cancelled }
    public enum OrderServiceTypes { Common, DeliveryByCourier, DeliveryByClient }
    public enum OrderItemCourse { Default, VIP, First, Second, Third }
    public enum WriteoffType { None, Cafe, Waiter, User }

    public interface IOrderType : IEntity { OrderServiceTypes OrderServiceType { get; } }
    public interface IRemovalType : IEntity { WriteoffType WriteoffType { get; } }
    public interface IDeliveryCancelCause : IEntity { }

    /// <summary>How removed items are written off.</summary>
    public sealed class WriteoffOptions
    {
        private WriteoffOptions(IRemovalType removalType, bool writeoff)
        {
            RemovalType = removalType;
            Writeoff = writeoff;
        }

        public IRemovalType RemovalType { get; }
        public bool Writeoff { get; }

        public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new WriteoffOptions(removalType, false);
    }

    public interface IOrderItem : IEntity { bool Deleted { get; } OrderItemStatus Status { get; } }
    public interface IOrderCookingItem : IOrderItem { decimal Amount { get; } decimal ResultSum { get; } }
    public interface IOrderModifierItem : IEntity { IProduct Product { get; } decimal Amount { get; } decimal ResultSum { get; } }
    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }
    public interface IOrderCompoundItemComponent : IEntity { IProduct Product { get; } decimal ResultSum { get; } }
    public interface IOrderCompoundItem : IOrderCookingItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }
    public interface IOrderServiceItem : IOrderItem { IProduct Service { get; } decimal ResultSum { get; } }
    public interface IOrderGuestItem : IEntity, IOrderGuestItemStub { }

    public interface IOrder : IEntity, IOrderStub
    {
        int Number { get; }
        OrderStatus Status { get; }
        string OriginName { get; }
        string Comment { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface IDeliveryOrder : IOrder, IDeliveryOrderStub
    {
        DeliveryStatus DeliveryStatus { get; }
        IOrderType OrderType { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    using Resto.Front.Api.Data.Common;

    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }

    public interface IClient : IEntity, IClientStub { }
}

namespace Resto.Front.Api.Data.Security
{
    using Resto.Front.Api.Data.Common;

    public interface IUser : IEntity { }
    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Print
{
    public interface IPrinterRef { }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }
    public interface IScreenWithOrder : IScreen { IOrder Order { get; } }
    public interface IOrderEditScreen : IScreen { }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes { Number }

    public class InputDialogResult { }
    public class NumberInputDialogResult : InputDialogResult { public NumberInputDialogResult(int number) { Number = number; } public int Number { get; } }
    public class PhoneInputDialogResult : InputDialogResult { public PhoneInputDialogResult(string phone) { PhoneNumber = phone; } public string PhoneNumber { get; } }
    public class CardInputDialogResult : InputDialogResult { public CardInputDialogResult(string track2) { Track2 = track2; } public string Track2 { get; } }

    /// <summary>Which input tabs the extended input dialog offers.</summary>
    public class ExtendedInputDialogSettings
    {
        public bool EnableCardSlider { get; set; }
        public bool EnablePhone { get; set; }
        public bool EnableBarcode { get; set; }
        public string TabTitlePhone { get; set; }
        public string TabTitleBarcode { get; set; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub { }
    public interface IDeliveryOrderStub : IOrderStub { }
    public interface IOrderGuestItemStub { }
    public interface IOrderCookingItemStub { }
    public interface IOrderProductItemStub : IOrderCookingItemStub { }
    public interface INewOrderProductItemStub : IOrderProductItemStub { }
    public interface IOrderCompoundItemStub : IOrderCookingItemStub { }
    public interface IOrderCompoundItemComponentStub : IOrderCookingItemStub { }
    public interface IPaymentItemStub { }
    public interface INewPaymentItemStub : IPaymentItemStub { }
    public interface IClientStub { }
}
