// Stand-in for the store host's Nop.Core.Domain.*: the entities, enums and settings classes the plug-in and the stand-in services use.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
    public enum RecurringProductCyclePeriod { Days = 0, Weeks = 10, Months = 20, Years = 30 }

    public partial class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public decimal OldPrice { get; set; }
        public bool IsTaxExempt { get; set; }
        public bool IsShipEnabled { get; set; }
        /// <summary>
        /// Defaults to true in this stub, while the host's Product starts as false, so a product
        /// built without setting it counts as published.
        /// </summary>
        public bool Published { get; set; } = true;
        public bool Deleted { get; set; }
        public bool IsRecurring { get; set; }
        public int RecurringCycleLength { get; set; }
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }
        public int RecurringTotalCycles { get; set; }
    }

    public partial class ProductAttributeCombination : BaseEntity
    {
        public string Sku { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public partial class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
        public string FaxNumber { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
        public DateTime? CreatedOrUpdatedDateUTC { get; set; }
    }

    public partial class AddressSettings : ISettings
    {
        public bool CompanyEnabled { get; set; }
        public bool CompanyRequired { get; set; }
        public bool StreetAddressEnabled { get; set; }
        public bool StreetAddressRequired { get; set; }
        public bool StreetAddress2Enabled { get; set; }
        public bool StreetAddress2Required { get; set; }
        public bool ZipPostalCodeEnabled { get; set; }
        public bool ZipPostalCodeRequired { get; set; }
        public bool CityEnabled { get; set; }
        public bool CityRequired { get; set; }
        public bool CountyEnabled { get; set; }
        public bool CountyRequired { get; set; }
        public bool CountryEnabled { get; set; }
        public bool PhoneEnabled { get; set; }
        public bool PhoneRequired { get; set; }
        public bool FaxEnabled { get; set; }
        public bool FaxRequired { get; set; }
    }

    public partial class CommonSettings : ISettings
    {
        public bool PopupForTermsOfServiceLinks { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public partial class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public partial class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Starts as true in this stub; the host's Customer starts as false until code sets it.
        /// </summary>
        public bool Active { get; set; } = true;
        public DateTime CreatedOnUtc { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
    }

    public partial class CustomerSettings : ISettings
    {
        public bool FirstNameEnabled { get; set; }
        public bool FirstNameRequired { get; set; }
        public bool LastNameEnabled { get; set; }
        public bool LastNameRequired { get; set; }
    }

    public static partial class NopCustomerDefaults
    {
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
        public static string CheckoutAttributes => "CheckoutAttributes";
        public static string CurrencyIdAttribute => "CurrencyId";
    }
}

namespace Nop.Core.Domain.Directory
{
    public partial class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        /// <summary>
        /// A new currency has a rate of 1 in this stub; the host's Currency starts at 0.
        /// </summary>
        public decimal Rate { get; set; } = 1;
        public string DisplayLocale { get; set; }
        public string CustomFormatting { get; set; }
        /// <summary>
        /// Starts as true in this stub, false in the host's Currency, so WebWorkContext's Published
        /// checks accept a currency built without setting it.
        /// </summary>
        public bool Published { get; set; } = true;
    }

    public partial class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }

    public partial class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
    }

    public partial class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    public partial class Discount : BaseEntity { }
}

namespace Nop.Core.Domain.Localization
{
    public partial class Language : BaseEntity { }

    public partial class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel { Debug = 10, Information = 20, Warning = 30, Error = 40, Fatal = 50 }

    public partial class Log : BaseEntity
    {
        public LogLevel LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public string PageUrl { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public partial class TaxSettings : ISettings
    {
        public bool DisplayTaxSuffix { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    public enum ShippingStatus { ShippingNotRequired = 10, NotYetShipped = 20, PartiallyShipped = 25, Shipped = 30, Delivered = 40 }

    public partial class ShippingSettings : ISettings
    {
        public int ShippingOriginAddressId { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public partial class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool SslEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, PartiallyRefunded = 35, Refunded = 40, Voided = 50 }

    public partial class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Orders
{
    using Nop.Core.Domain.Catalog;
    using Nop.Core.Domain.Payments;
    using Nop.Core.Domain.Shipping;

    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

    public enum ShoppingCartType { ShoppingCart = 1, Wishlist = 2 }

    public partial class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public ShippingStatus ShippingStatus { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string SubscriptionTransactionId { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public string CustomOrderNumber { get; set; }
    }

    public partial class OrderItem : BaseEntity
    {
        public Guid OrderItemGuid { get; set; }
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
        public string AttributesXml { get; set; }
    }

    public partial class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class OrderSettings : ISettings
    {
        public bool AnonymousCheckoutAllowed { get; set; }
        public bool TermsOfServiceOnOrderConfirmPage { get; set; }
        public decimal MinOrderSubtotalAmount { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
    }

    public partial class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }
    }

    public partial class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; }
    }

    public partial class CheckoutAttribute : BaseEntity
    {
        public string Name { get; set; }
        public bool IsTaxExempt { get; set; }
    }

    public partial class CheckoutAttributeValue : BaseEntity
    {
        public string Name { get; set; }
        public decimal PriceAdjustment { get; set; }
    }

    public partial class RecurringPayment : BaseEntity
    {
        public int CycleLength { get; set; }
        public RecurringProductCyclePeriod CyclePeriod { get; set; }
        public int TotalCycles { get; set; }
        public DateTime StartDateUtc { get; set; }
        public bool IsActive { get; set; }
        public bool LastPaymentFailed { get; set; }
        public bool Deleted { get; set; }
        public int InitialOrderId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class RecurringPaymentHistory : BaseEntity
    {
        public int RecurringPaymentId { get; set; }
        public int OrderId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}
