// Stand-in for the store host's Nop.* API surface the plug-in calls (types, interfaces, entities, settings).
// Minimal Nop.* surface called by the plug-in (38 in-scope files). Compile-checked on net10.0 + Microsoft.AspNetCore.App + Newtonsoft.Json.
// Bodies are placeholders; services are interfaces (fakes supply behaviour).
using System.Linq.Expressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core
{
    public abstract partial class BaseEntity { public int Id { get; set; } }
    public partial interface IPagedList<T> : IList<T> { }
    public partial interface IWebHelper { string GetStoreLocation(bool? useSsl = null); }
    public partial interface IWorkContext
    {
        Task<Domain.Customers.Customer> GetCurrentCustomerAsync();
        Task<Domain.Directory.Currency> GetWorkingCurrencyAsync();
    }
    public partial interface IStoreContext
    {
        Task<Domain.Stores.Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }
    public partial class CommonHelper { public static bool IsValidEmail(string email) => throw new NotImplementedException(); }
    public partial class NopException : Exception { public NopException(string message) : base(message) { } }
}

namespace Nop.Core.Caching
{
    public partial class CacheKey { public CacheKey(string key, params string[] prefixes) { } }
    public partial interface IStaticCacheManager { Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters); }
}

namespace Nop.Core.Configuration { public partial interface ISettings { } }

namespace Nop.Core.Domain.Catalog
{
    public enum RecurringProductCyclePeriod { Days = 0, Weeks = 10, Months = 20, Years = 30 }
    public partial class Product : BaseEntity
    {
        public string Name { get; set; } public string Sku { get; set; }
        public decimal Price { get; set; } public decimal OldPrice { get; set; } public bool IsTaxExempt { get; set; }
        public bool IsRecurring { get; set; } public int RecurringCycleLength { get; set; }
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; } public int RecurringTotalCycles { get; set; }
    }
    public partial class ProductAttributeCombination : BaseEntity { public string Sku { get; set; } }
}

namespace Nop.Core.Domain.Common
{
    public partial class Address : BaseEntity
    {
        public string FirstName { get; set; } public string LastName { get; set; } public string Email { get; set; } public string Company { get; set; }
        public int? CountryId { get; set; } public int? StateProvinceId { get; set; } public string County { get; set; } public string City { get; set; }
        public string Address1 { get; set; } public string Address2 { get; set; } public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; } public string FaxNumber { get; set; }
    }
    public partial class AddressSettings : Configuration.ISettings
    {
        public bool CompanyEnabled { get; set; } public bool CompanyRequired { get; set; }
        public bool StreetAddressEnabled { get; set; } public bool StreetAddressRequired { get; set; }
        public bool StreetAddress2Enabled { get; set; } public bool StreetAddress2Required { get; set; }
        public bool ZipPostalCodeEnabled { get; set; } public bool ZipPostalCodeRequired { get; set; }
        public bool CityEnabled { get; set; } public bool CityRequired { get; set; }
        public bool CountyEnabled { get; set; } public bool CountyRequired { get; set; }
        public bool CountryEnabled { get; set; }
        public bool PhoneEnabled { get; set; } public bool PhoneRequired { get; set; }
        public bool FaxEnabled { get; set; } public bool FaxRequired { get; set; }
    }
    public partial class CommonSettings : Configuration.ISettings { public bool PopupForTermsOfServiceLinks { get; set; } }
}

namespace Nop.Core.Domain.Customers
{
    public partial class Customer : BaseEntity { public int? BillingAddressId { get; set; } public int? ShippingAddressId { get; set; } }
    public partial class CustomerSettings : Configuration.ISettings
    { public bool FirstNameEnabled { get; set; } public bool FirstNameRequired { get; set; } public bool LastNameEnabled { get; set; } public bool LastNameRequired { get; set; } }
    public static partial class NopCustomerDefaults
    {
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
        public static string CheckoutAttributes => "CheckoutAttributes";
    }
}

namespace Nop.Core.Domain.Directory
{
    public partial class Currency : BaseEntity { public string CurrencyCode { get; set; } }
    public partial class CurrencySettings : Configuration.ISettings { public int PrimaryStoreCurrencyId { get; set; } }
    public partial class Country : BaseEntity { public string TwoLetterIsoCode { get; set; } }
    public partial class StateProvince : BaseEntity { public string Name { get; set; } public string Abbreviation { get; set; } }
}

namespace Nop.Core.Domain.Discounts { public partial class Discount : BaseEntity { } }          // only as tuple element type
namespace Nop.Core.Domain.Localization { public partial class Language : BaseEntity { } }      // namespace must exist (using)
namespace Nop.Core.Domain.Logging { public partial class Log : BaseEntity { } }                // namespace must exist (using)
namespace Nop.Core.Domain.Tax { public partial class TaxSettings : Configuration.ISettings { } } // namespace must exist (using)
namespace Nop.Core.Domain.Shipping { public partial class ShippingSettings : Configuration.ISettings { public int ShippingOriginAddressId { get; set; } } }
namespace Nop.Core.Domain.Stores { public partial class Store : BaseEntity { public string Name { get; set; } public string Url { get; set; } public bool SslEnabled { get; set; } } }

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, PartiallyRefunded = 35, Refunded = 40, Voided = 50 }
    public partial class PaymentSettings : Configuration.ISettings { public List<string> ActivePaymentMethodSystemNames { get; set; } = new(); }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 } // only as a parameter type (null passed)
    public enum ShoppingCartType { ShoppingCart = 1, Wishlist = 2 }
    public partial class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; } public int StoreId { get; set; }
        public string CustomerCurrencyCode { get; set; } public decimal CurrencyRate { get; set; } public decimal OrderTotal { get; set; }
        public string AuthorizationTransactionId { get; set; } public string CaptureTransactionId { get; set; } public string CaptureTransactionResult { get; set; }
        public string SubscriptionTransactionId { get; set; } public string CustomOrderNumber { get; set; }
    }
    public partial class OrderItem : BaseEntity { public int ProductId { get; set; } }
    public partial class OrderNote : BaseEntity { public int OrderId { get; set; } public string Note { get; set; } public bool DisplayToCustomer { get; set; } public DateTime CreatedOnUtc { get; set; } }
    public partial class OrderSettings : Configuration.ISettings
    { public bool AnonymousCheckoutAllowed { get; set; } public bool TermsOfServiceOnOrderConfirmPage { get; set; } public decimal MinOrderSubtotalAmount { get; set; } public decimal MinOrderTotalAmount { get; set; } }
    public partial class ShoppingCartItem : BaseEntity
    {
        public int CustomerId { get; set; } public int ProductId { get; set; } public int Quantity { get; set; }
        public string AttributesXml { get; set; } public decimal CustomerEnteredPrice { get; set; }
        public DateTime? RentalStartDateUtc { get; set; } public DateTime? RentalEndDateUtc { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
    }
    public partial class ShoppingCartSettings : Configuration.ISettings { public bool RoundPricesDuringCalculation { get; set; } }
    public partial class CheckoutAttribute : BaseEntity { public string Name { get; set; } }
    public partial class CheckoutAttributeValue : BaseEntity { public string Name { get; set; } }
    public partial class RecurringPayment : BaseEntity { }
    public partial class RecurringPaymentHistory : BaseEntity { public int RecurringPaymentId { get; set; } public int OrderId { get; set; } public DateTime CreatedOnUtc { get; set; } }
}

namespace Nop.Core.Http { public static partial class NopHttpDefaults { } } // namespace must exist (using)

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static Task SetAsync<T>(this ISession session, string key, T value) => throw new NotImplementedException();
        public static Task<T> GetAsync<T>(this ISession session, string key) => throw new NotImplementedException();
        public static Task RemoveAsync(this ISession session, string key) => throw new NotImplementedException();
    }
}

namespace Nop.Core.Infrastructure
{
    public partial interface IEngine { T Resolve<T>(IServiceScope scope = null) where T : class; }
    public partial class EngineContext { public static IEngine Current { get; set; } } // setter = test hook (plug-in only reads)
    public partial interface INopFileProvider { string MapPath(string path); }
    public partial interface INopStartup { void ConfigureServices(IServiceCollection services, IConfiguration configuration); void Configure(IApplicationBuilder application); int Order { get; } }
}

namespace Nop.Data { public partial interface INopDataProvider { } } // namespace must exist (using)

namespace System.Linq // real host: Nop.Core ships AsyncIEnumerableExtensions in namespace System.Linq
{
    public static class AsyncIEnumerableExtensions
    {
        public static IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector) => throw new NotImplementedException();
    }
}

namespace Nop.Services
{
    public static partial class Extensions
    {
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true, int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
            => throw new NotImplementedException();
    }
}

namespace Nop.Services.Attributes
{
    public partial interface IAttributeParser<TAttribute, TAttributeValue>
    { IAsyncEnumerable<(TAttribute attribute, IAsyncEnumerable<TAttributeValue> values)> ParseAttributeValues(string attributesXml, int attributeId = 0); }
}

namespace Nop.Services.Catalog
{
    using Nop.Core.Domain.Catalog; using Nop.Core.Domain.Directory;
    public partial interface IProductService { Task<Product> GetProductByIdAsync(int productId); }
    public partial interface IProductAttributeParser { Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml, bool ignoreNonCombinableAttributes = true); }
    public partial interface IPriceCalculationService { Task<decimal> RoundPriceAsync(decimal value, Currency currency = null); }
    public partial interface IPriceFormatter { Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax); }
}

namespace Nop.Services.Common
{
    using Nop.Core; using Nop.Core.Domain.Common;
    public partial interface IAddressService { Task<Address> GetAddressByIdAsync(int addressId); Task<IList<Address>> GetAddressesByIdsAsync(int[] addressIds); Task UpdateAddressAsync(Address address); }
    public partial interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }
}

namespace Nop.Services.Configuration
{
    using Nop.Core.Caching; using Nop.Core.Configuration;
    public partial interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }
    public static partial class NopSettingsDefaults { public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary."); }
}

namespace Nop.Services.Customers
{
    using Nop.Core.Domain.Customers;
    public partial interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true);
        Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true);
    }
}

namespace Nop.Services.Directory
{
    using Nop.Core.Domain.Directory;
    public partial interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }
    public partial interface ICountryService { Task<Country> GetCountryByIdAsync(int countryId); }
    public partial interface IStateProvinceService { Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId); }
}

// namespaces that must exist because of using directives only
namespace Nop.Services.Discounts { public partial interface IDiscountService { } }
namespace Nop.Services.Finance { internal static class NamespaceMarker { } } // not a real host namespace, but imported by PayPalService.3.cs
namespace Nop.Services.Helpers { public partial interface IDateTimeHelper { } }
namespace Nop.Services.Html { public partial interface IHtmlFormatter { } }
namespace Nop.Services.Shipping { public partial interface IShippingService { } }

namespace Nop.Services.Stores { public partial interface IStoreService { Task<Nop.Core.Domain.Stores.Store> GetStoreByIdAsync(int storeId); } }
namespace Nop.Services.Localization { public partial interface ILocalizationService { Task<string> GetResourceAsync(string resourceKey); } }

namespace Nop.Services.Logging
{
    using Nop.Core.Domain.Customers;
    public partial interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
    }
}

namespace Nop.Services.Messages
{
    public partial interface INotificationService { void SuccessNotification(string message, bool encode = true); void ErrorNotification(string message, bool encode = true); }
}

namespace Nop.Services.Events { public partial interface IConsumer<T> { Task HandleEventAsync(T eventMessage); } }

namespace Nop.Services.Security
{
    public partial class StandardPermission { public partial class Configuration { public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods"; } }
}

namespace Nop.Services.Plugins
{
    public partial class PluginDescriptor { public string SystemName { get; set; } }
    public partial interface IPlugin { string GetConfigurationPageUrl(); PluginDescriptor PluginDescriptor { get; set; } Task InstallAsync(); Task UninstallAsync(); }
    public abstract partial class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Payments
{
    using Nop.Core.Domain.Catalog; using Nop.Core.Domain.Orders; using Nop.Core.Domain.Payments; using Nop.Services.Plugins;
    public enum RecurringPaymentType { NotSupported = 0, Manual = 10, Automatic = 20 }
    public enum PaymentMethodType { Unknown = 0, Standard = 10, Redirection = 15, Button = 20 }
    public partial class ProcessPaymentRequest
    {
        public int StoreId { get; set; } public int CustomerId { get; set; } public Guid OrderGuid { get; set; } public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; } public Order InitialOrder { get; set; }
        public int RecurringCycleLength { get; set; } public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; } public int RecurringTotalCycles { get; set; }
    }
    public partial class ProcessPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>(); public void AddError(string error) => Errors.Add(error);
        public string AvsResult { get; set; } public string Cvv2Result { get; set; }
        public string AuthorizationTransactionId { get; set; } public string AuthorizationTransactionCode { get; set; } public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; } public string CaptureTransactionResult { get; set; } public string SubscriptionTransactionId { get; set; }
        public bool RecurringPaymentFailed { get; set; } public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }
    public partial class PostProcessPaymentRequest { public Order Order { get; set; } }
    public partial class CapturePaymentRequest { public Order Order { get; set; } }
    public partial class CapturePaymentResult
    { public IList<string> Errors { get; } = new List<string>(); public void AddError(string error) => Errors.Add(error); public string CaptureTransactionId { get; set; } public string CaptureTransactionResult { get; set; } public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending; }
    public partial class RefundPaymentRequest { public Order Order { get; set; } public decimal AmountToRefund { get; set; } public bool IsPartialRefund { get; set; } }
    public partial class RefundPaymentResult { public IList<string> Errors { get; } = new List<string>(); public void AddError(string error) => Errors.Add(error); public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending; }
    public partial class VoidPaymentRequest { public Order Order { get; set; } }
    public partial class VoidPaymentResult { public IList<string> Errors { get; } = new List<string>(); public void AddError(string error) => Errors.Add(error); public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending; }
    public partial class CancelRecurringPaymentRequest { public Order Order { get; set; } }
    public partial class CancelRecurringPaymentResult { public IList<string> Errors { get; } = new List<string>(); public void AddError(string error) => Errors.Add(error); }

    public partial interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportCapture { get; } bool SupportPartiallyRefund { get; } bool SupportRefund { get; } bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; } PaymentMethodType PaymentMethodType { get; } bool SkipPaymentInfo { get; }
    }
    public partial interface IPaymentService { Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName); }
}

namespace Nop.Services.Orders
{
    using Nop.Core; using Nop.Core.Domain.Catalog; using Nop.Core.Domain.Customers; using Nop.Core.Domain.Discounts; using Nop.Core.Domain.Orders; using Nop.Services.Payments;
    public partial class AppliedGiftCard { } // only as tuple element type
    public partial class PlaceOrderResult { public IList<string> Errors { get; set; } = new List<string>(); public bool Success => !Errors.Any(); public Order PlacedOrder { get; set; } }
    public partial interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);
        Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);
        Task UpdateOrderAsync(Order order);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task<IPagedList<RecurringPayment>> SearchRecurringPaymentsAsync(int storeId = 0, int customerId = 0, int initialOrderId = 0, OrderStatus? initialOrderStatus = null, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);
        Task<IList<RecurringPaymentHistory>> GetRecurringPaymentHistoryAsync(RecurringPayment recurringPayment);
        Task InsertRecurringPaymentHistoryAsync(RecurringPaymentHistory recurringPaymentHistory);
    }
    public partial interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        Task<IEnumerable<string>> ProcessNextRecurringPaymentAsync(RecurringPayment recurringPayment, ProcessPaymentResult paymentResult = null);
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);
    }
    public partial interface IOrderTotalCalculationService
    {
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
        Task<(decimal? shippingTotal, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
        Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true);
        // host: decimal? shoppingCartTotal. Controller.10.cs calls .shoppingCartTotal.ToString("0.00", ci), which only compiles with non-nullable decimal.
        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
        Task<(decimal discountAmountInclTax, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
    }
    public partial interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0, int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
        Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart);
        Task<(string error, int cycleLength, RecurringProductCyclePeriod cyclePeriod, int totalCycles)> GetRecurringCycleInfoAsync(IList<ShoppingCartItem> shoppingCart);
        Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
        Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes);
        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId, string attributesXml, decimal customerEnteredPrice,
            DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0,
            bool getStandardWarnings = true, bool getAttributesWarnings = true, bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true, bool getRentalWarnings = true);
    }
}

namespace Nop.Services.Tax
{
    using Nop.Core.Domain.Catalog; using Nop.Core.Domain.Customers; using Nop.Core.Domain.Orders;
    public partial interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetCheckoutAttributePriceAsync(CheckoutAttribute ca, CheckoutAttributeValue cav, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
    }
}

namespace Nop.Web.Framework { public static partial class AreaNames { public const string ADMIN = "Admin"; } }
namespace Nop.Web.Framework.Components { public abstract partial class NopViewComponent : ViewComponent { } }
namespace Nop.Web.Framework.Controllers
{
    public abstract partial class BaseController : Controller { }               // host hierarchy: BaseController : Controller
    public abstract partial class BasePaymentController : BaseController { }     // host: BasePaymentController : BasePluginController : BaseController
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public partial class FormValueRequiredAttribute : Microsoft.AspNetCore.Mvc.ActionConstraints.ActionMethodSelectorAttribute
    {
        public FormValueRequiredAttribute(params string[] submitButtonNames) { }
        public override bool IsValidForRequest(RouteContext routeContext, Microsoft.AspNetCore.Mvc.Abstractions.ActionDescriptor action) => throw new NotImplementedException();
    }
}
namespace Nop.Web.Framework.Filters { internal static class NamespaceMarker { } }                  // using only
namespace Nop.Web.Framework.Infrastructure { public static partial class PublicWidgetZones { } }  // using only
namespace Nop.Web.Framework.Infrastructure.Extensions { internal static class NamespaceMarker { } } // using only
namespace Nop.Web.Framework.Models
{
    public partial record BaseNopModel { }
    public partial interface ISettingsModel { int ActiveStoreScopeConfiguration { get; set; } }
}
namespace Nop.Web.Framework.Mvc.Filters
{
    public sealed partial class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter)) { Arguments = new object[] { permissionSystemName }; }
        private class CheckPermissionFilter : IAsyncAuthorizationFilter { public CheckPermissionFilter(string p) { } public Task OnAuthorizationAsync(AuthorizationFilterContext c) => Task.CompletedTask; }
    }
}
namespace Nop.Web.Framework.Mvc.ModelBinding
{ public sealed partial class NopResourceDisplayNameAttribute : System.ComponentModel.DisplayNameAttribute { public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) { } } }
namespace Nop.Web.Framework.Mvc.Routing { public partial interface IRouteProvider { void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder); int Priority { get; } } }
namespace Nop.Web.Models.Checkout { public partial record CheckoutPaymentInfoModel : Nop.Web.Framework.Models.BaseNopModel { } } // using only
namespace Nop.Web.Models.Common { public partial record AddressModel : Nop.Web.Framework.Models.BaseNopModel { } }            // using only
namespace Nop.Web.Models.Order { public partial record OrderDetailsModel : Nop.Web.Framework.Models.BaseNopModel { } }        // using only
namespace Nop.Web.Areas.Admin.Controllers { public abstract partial class BaseAdminController : Nop.Web.Framework.Controllers.BaseController { } }
namespace Nop.Web.Areas.Admin.Models.Orders { public partial record OrderModel : Nop.Web.Framework.Models.BaseNopModel { } } // using only
namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel { Pass, Recommendation, CopyrightRemovalKey, Warning, Fail }
    public partial record SystemWarningModel : Nop.Web.Framework.Models.BaseNopModel { public SystemWarningLevel Level { get; set; } public string Text { get; set; } public bool DontEncode { get; set; } }
    public partial class SystemWarningCreatedEvent { public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>(); }
}
