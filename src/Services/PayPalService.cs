/*
 * Turns a shopping cart into the pieces of a PayPal order request: line items, an amount
 * breakdown, a payer address and a recurring start date, and it maps PayPal state strings back to
 * payment statuses. GetItemsAsync merges product lines, checkout-attribute lines and an optional
 * payment-fee line, then stamps one currency code on every unit amount. GetAmountDetailsAsync
 * takes those items with the order total, converts shipping, tax and total, and balances the parts
 * so that item total plus shipping plus tax minus discount equals the order total. Item prices are
 * taken excluding tax, because tax is reported as its own breakdown entry. The only state held
 * beyond the injected services is the debug flag, read once at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;
using OrderItem = MelveVo.Plugin.Payments.PayPalStandardPro.PayPal.OrderItem;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Services
{
    /// <summary>
    /// PayPal service
    /// </summary>
    public partial class PayPalService : IPayPalService
    {
        #region Fields

        #region Constants

        /// <summary>
        /// Order description prefix
        /// </summary>
        private const string OrderNumberPrefix = "Order #";

        #endregion

        #region Fields

        private readonly CurrencySettings _currencySettings;
        private readonly IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> _checkoutAttributeParser;
        private readonly IProductService _productService;
        private readonly ICurrencyService _currencyService;
        private readonly ICustomerService _customerService;
        private readonly ICountryService _countryService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IPaymentService _paymentService;
        private readonly IProductAttributeParser _productAttributeParser;

        private readonly ISettingService _settingService;
        private readonly IOrderService _orderService;
        private readonly IStoreService _storeService;
        private readonly IAddressService _addressService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IStoreContext _storeContext;
        private readonly ITaxService _taxService;
        private readonly IWorkContext _workContext;

        private readonly ShoppingCartSettings _shoppingCartSettings;
        private readonly ShippingSettings _shippingSettings;
        private readonly IWebHelper _webHelper;

        /// <summary>
        /// Read from the plugin settings once, in the constructor, so this instance keeps that
        /// value; it gates the debug line written while building the amount breakdown.
        /// </summary>
        private bool showDebugInfo;
        private readonly ZENDATRALogger zendatraLogger;

        #endregion

        #endregion

        #region Ctor

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="currencySettings">Currency settings</param>
        /// <param name="checkoutAttributeParser">Checkoout Attribute Parser</param>
        /// <param name="productService">Product Service</param>
        /// <param name="currencyService">Currency Service</param>
        /// <param name="customerService">Customer Service</param>
        /// <param name="countryService">Country Service</param>
        /// <param name="stateProvinceService">State Province Service</param>
        /// <param name="localizationService">Localization Service</param>
        /// <param name="orderTotalCalculationService">Order Total Calculation Service</param>
        /// <param name="paymentService">Payment Service</param>
        /// <param name="productAttributeParser">Product Attribute Parser</param> 
        /// <param name="settingService">Setting service</param>
        /// <param name="storeService">Store service</param>
        /// <param name="orderService">Order service</param>
        /// <param name="addressService">Address service</param>
        /// <param name="genericAttributeService">Generic attribute service</param>
        /// <param name="shoppingCartService">Shopping cart service</param>
        /// <param name="storeContext">Store context</param>
        /// <param name="taxService">Tax service</param>
        /// <param name="shippingSettings">Shipping settings</param>
        /// <param name="workContext">Work context</param>
        /// <param name="webHelper">Web helper</param>
        /// <param name="shoppingCartSettings">Shopping cart settings</param>
        /// <param name="paypalPaymentSettings">PayPal Standard Pro payment settings</param>
        /// <param name="zendatraLogger">Logger</param>
        public PayPalService(CurrencySettings currencySettings,
            IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> checkoutAttributeParser,
            IProductService productService,
            ICurrencyService currencyService,
            ICustomerService customerService,
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            ILocalizationService localizationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IPaymentService paymentService,
            IProductAttributeParser productAttributeParser,
            ISettingService settingService,
            IStoreService storeService,
            IOrderService orderService,
            IAddressService addressService, 
            IGenericAttributeService genericAttributeService, 
            IShoppingCartService shoppingCartService,
            IStoreContext storeContext,
            ITaxService taxService,
            ShippingSettings shippingSettings,
            IWorkContext workContext,
            IWebHelper webHelper,
            ShoppingCartSettings shoppingCartSettings,
            PayPalStandardProPaymentSettings paypalPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _currencySettings = currencySettings;
            _checkoutAttributeParser = checkoutAttributeParser;
            _productService = productService;
            _currencyService = currencyService;
            _customerService = customerService;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _localizationService = localizationService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _paymentService = paymentService;
            _productAttributeParser = productAttributeParser;

            _settingService = settingService;
            _orderService = orderService;
            _storeService = storeService;
            _addressService = addressService;
            _shoppingCartService = shoppingCartService;
            _genericAttributeService = genericAttributeService;
            _storeContext = storeContext;
            _shoppingCartSettings = shoppingCartSettings;
            _shippingSettings = shippingSettings;
            _workContext = workContext;
            _webHelper = webHelper;
            _taxService = taxService;

            // The settings object itself is not kept; only this flag is taken from it.
            this.showDebugInfo = paypalPaymentSettings.showDebugInfo;
            this.zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities

        #region Log

        /// <summary>
        /// Null or empty input is returned unchanged; otherwise the value is trimmed first and then
        /// cut, so surrounding spaces never count toward the limit. For example, "  Berlin  " with
        /// maxLength 3 trims to "Berlin" and returns "Ber".
        /// </summary>
        private string TruncateField(string value, int maxLength = 100)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            value = value.Trim();

            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }

        /// <summary>
        /// True when the code matches Germany, France or the United Kingdom through
        /// LegacyCountry.EqualsToNopName; any other code, including null, depends on that
        /// comparison and otherwise yields false.
        /// </summary>
        private static bool IsSupportedCountryCode(string countryCode)
        {
            return LegacyCountry.Germany.EqualsToNopName(countryCode) ||
                LegacyCountry.France.EqualsToNopName(countryCode) ||
                LegacyCountry.UnitedKingdom.EqualsToNopName(countryCode);
        }

        #endregion

        #region Subscription

        /// <summary>
        /// Gets custom start date for recurring payments
        /// </summary>
        /// <param name="period">Cycle period</param>
        /// <param name="length">Cycle length</param>
        /// <returns>Start date</returns>
        protected string GetStartDate(RecurringProductCyclePeriod period, int length)
        {
            // The start is one full cycle after the current UTC time, so the first scheduled
            // charge falls one period after signup.
            var startDate = DateTime.UtcNow;

            // A period outside the four handled cases leaves the start at the current time. For
            // example, Weeks with length 2 adds 14 days; Months uses AddMonths, so January 31 plus
            // one month lands on the last day of February.
            switch (period)
            {
                case RecurringProductCyclePeriod.Days:
                    startDate = startDate.AddDays(length);
                    break;
                case RecurringProductCyclePeriod.Weeks:
                    startDate = startDate.AddDays(length * 7);
                    break;
                case RecurringProductCyclePeriod.Months:
                    startDate = startDate.AddMonths(length);
                    break;
                case RecurringProductCyclePeriod.Years:
                    startDate = startDate.AddYears(length);
                    break;
            }

            // The result is an ISO 8601 UTC timestamp with a literal Z; the invariant culture
            // keeps the digits and separators the same on every server locale.
            return startDate.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        #endregion

        #region Payment

        /// <summary>
        /// A null address gives a null payer address rather than an empty one. Country and state
        /// come from the caller already resolved, while city and both address lines are trimmed and
        /// cut to 100 characters; the postal code is only trimmed, and a null one becomes an empty
        /// string.
        /// </summary>
        private AddressPortable GetPayerAddress(Address address, string countryCode, string state)
        {
            if (address is null)
            {
                return null;
            }

            return new AddressPortable
            {
                CountryCode = countryCode,
                AdminArea1 = state,
                AdminArea2 = TruncateField(address.City),
                AddressLine1 = TruncateField(address.Address1),
                AddressLine2 = TruncateField(address.Address2),
                PostalCode = (address.ZipPostalCode ?? string.Empty).Trim()
            };
        }

        /// <summary>
        /// Gets shopping cart items
        /// </summary>
        /// <param name="shoppingCart">Shopping cart</param>
        /// <param name="customer">Customer</param>
        /// <param name="storeId">Store id</param>
        /// <returns>Shopping cart items</returns>
        protected async Task<List<OrderItem>> GetItemsAsync(IList<ShoppingCartItem> shoppingCart, Customer customer, int storeId, Currency currency)
        {
            // Order of the list is product lines, then checkout-attribute lines, then the fee
            // line; the amount breakdown later sums them in whatever order they arrive.
            var items = new List<OrderItem>();
            // A null currency gives a null code, which then flows into every unit amount and the
            // formatting calls.
            var currencyCode = currency?.CurrencyCode;
            items.AddRange(await CreateItemsAsync(shoppingCart, currencyCode));
            items.AddRange(await CreateItemsForCheckoutAttributesAsync(customer, storeId, currencyCode));
            var feeItem = await CreateItemForPaymentAdditionalFeeAsync(shoppingCart, customer, currencyCode);
            if (feeItem != null)
            {
                items.Add(feeItem);
            }

            // CreateItemsAsync returns null for a cart line whose product cannot be found, so
            // those holes are removed here before the list is summed or sent.
            items.RemoveAll(item => item == null);
            // The item creators set only the unit amount value, so the currency code is filled in
            // here for every item in one place.
            items.ForEach(item =>
            {
                if (item.UnitAmount != null)
                {
                    item.UnitAmount.CurrencyCode = currencyCode;
                }
            });

            return items;
        }

        /// <summary>
        /// Gets amount breakdown for payment request
        /// </summary>
        /// <param name="customer">Customer</param>
        /// <param name="paymentRequest">Payment request</param>
        /// <param name="shoppingCart">Shopping cart items</param>
        /// <param name="items">Checkout items</param>
        /// <returns>Amount breakdown</returns>
        protected async Task<AmountBreakdown> GetAmountDetailsAsync(Customer customer, PayPalPaymentRequest paymentRequest, IList<ShoppingCartItem> shoppingCart, IList<OrderItem> items, Currency currency, bool supportMultiCurrency)
        {
            // A null shipping total (not yet calculable) is treated as zero so the breakdown
            // arithmetic below still works.
            var shippingTotalResult = (await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(shoppingCart, false)).Item1;
            decimal shippingTotal = shippingTotalResult ?? 0;
            // Tax is requested with the payment-method fee included, matching the fee line that
            // GetItemsAsync adds to the items.
            var taxTotal = (await _orderTotalCalculationService.GetTaxTotalAsync(shoppingCart, true)).taxTotal;

            // Values are logged before conversion, so the log shows amounts in the primary store
            // currency.
            if (showDebugInfo)
            {
                await LogDebugAsync($"GetAmountDetails: paymentRequest.OrderTotal={paymentRequest.OrderTotal}, taxTotal={taxTotal}, shippingTotal={shippingTotal}");
            }
            var currencyCode = currency?.CurrencyCode;

            //we don't use conversion handled by Paypal, because conversion rates may differ between Paypal and the application.
            //so we do it manually.
            paymentRequest.OrderTotal = await ConvertAmountForPaymentAsync(paymentRequest.OrderTotal, currency, supportMultiCurrency);
            // Shipping and tax go through the same conversion as the order total, so all parts of
            // the breakdown are in one currency before they are compared.
            shippingTotal = await ConvertAmountForPaymentAsync(shippingTotal, currency, supportMultiCurrency);
            taxTotal = await ConvertAmountForPaymentAsync(taxTotal, currency, supportMultiCurrency);

            // The item total is rebuilt from the already formatted item strings, so any rounding
            // done by FormatAmount is what gets summed and what PayPal will see.
            var itemTotal = decimal.Zero;
            if (items != null && items.Any())
            {
                itemTotal = items.Sum(item =>
                {
                    if (item.UnitAmount == null)
                    {
                        return decimal.Zero;
                    }

                    // Parsing uses the invariant culture to match how the values were formatted;
                    // an item whose amount or quantity fails to parse counts as zero instead of
                    // throwing. For example, unit "12.50" with quantity "3" contributes 37.50.
                    var hasAmount = decimal.TryParse(item.UnitAmount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount);
                    var hasQuantity = int.TryParse(item.Quantity, NumberStyles.Any, CultureInfo.InvariantCulture, out var qty);

                    return (hasAmount && hasQuantity) ? amount * qty : decimal.Zero;
                });
            }
            else
            {
                // NopCommerce sometimes sets some discount outside of ShoppingCart, so we should compensate for this.
                itemTotal = Math.Max(paymentRequest.OrderTotal - shippingTotal - taxTotal, decimal.Zero);
            }

            // IF negative OR Paypal MAY apply negative ItemTotal https://developer.paypal.com/api/nvp-soap/currency-codes/#link-supportedcurrencies
            // Paypal DOES NOT accept negative discount https://github.com/paypal/Checkout-PHP-SDK/issues/75
            // SO we fix discount by manipulating ItemTotal
            var discount = (itemTotal + shippingTotal + taxTotal) - paymentRequest.OrderTotal;
            // Worked case: items 100, shipping 10, tax 5, order total 105 gives discount 10, sent
            // as the Discount entry. With order total 120 the discount is -5, so a 5.00 item is
            // added, the item total becomes 105 and the discount is reset, keeping 105 + 10 + 5 =
            // 120.
            if (discount < decimal.Zero)
            {
                items.Add(new OrderItem
                {
                    Name = "paypalhelper-discount-fix",
                    UnitAmount = new Money
                    {
                        CurrencyCode = currencyCode,
                        Value = (-discount).FormatAmount(currencyCode)
                    },
                    Quantity = "1"
                });
                // Adjust ItemTotal with negative discount from itemTotal > Paypal will add [itemTotal + discountNegative] 
                itemTotal -= discount;
                // After this reset the Discount entry below is left null, because only a positive
                // discount is sent.
                discount = 0;
            }

            // Each entry uses the same currency code and FormatAmount, so PayPal can check that
            // the parts add up to the order amount it receives separately.
            return new AmountBreakdown
            {
                // subtotal of all the items
                ItemTotal = new Money
                {
                    CurrencyCode = currencyCode,
                    Value = itemTotal.FormatAmount(currencyCode)
                },

                // total shipping costs for this purchase
                Shipping = new Money
                {
                    CurrencyCode = currencyCode,
                    Value = shippingTotal.FormatAmount(currencyCode)
                },

                // total tax for the items in this request
                TaxTotal = new Money
                {
                    CurrencyCode = currencyCode,
                    Value = taxTotal.FormatAmount(currencyCode)
                },

                // discount for the entire transaction
                // curtesy https://paypalmsdn.tumblr.com/post/166837556917/paypal-orders-api-now-supports-discounts-and
                Discount = discount <= 0 ? null : new Money
                {
                    CurrencyCode = currencyCode,
                    Value = discount.FormatAmount(currencyCode)
                },
            };
        }

        /// <summary>
        /// Create items
        /// </summary>
        /// <param name="shoppingCart">Shopping cart</param>
        /// <returns>List of items</returns>
        protected async Task<IEnumerable<OrderItem>> CreateItemsAsync(IEnumerable<ShoppingCartItem> shoppingCart, string currencyCode)
        {
            // Each cart line is awaited in turn through SelectAwait, and the async sequence is
            // materialized into a list before returning.
            return await shoppingCart.SelectAwait(async sci =>
            {
                // A missing product yields a null entry instead of failing the whole cart;
                // GetItemsAsync removes it afterwards.
                var product = await _productService.GetProductByIdAsync(sci.ProductId);
                if (product == null)
                {
                    return null;
                }

                var item = new OrderItem
                {
                    Name = TruncateField(product.Name, 127)
                };

                // When the line carries attribute XML, the matching attribute combination's SKU is
                // preferred; if no combination matches or its SKU is empty, the product SKU is
                // used. Both names and SKUs are cut to 127 characters.
                if (!string.IsNullOrEmpty(sci.AttributesXml))
                {
                    var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, sci.AttributesXml, true);
                    item.Sku = TruncateField(combination != null && !string.IsNullOrEmpty(combination.Sku) ? combination.Sku : product.Sku, 127);
                }
                else
                {
                    item.Sku = TruncateField(product.Sku, 127);
                }

                // The unit price is requested with discounts included, then converted to a price
                // excluding tax, because tax is sent as its own breakdown entry.
                var unitPrice = (await _shoppingCartService.GetUnitPriceAsync(sci, true)).unitPrice;
                // The customer is looked up from the cart line itself for the tax calculation,
                // once per line.
                var customer = await _customerService.GetCustomerByIdAsync(sci.CustomerId);
                var productPriceExclTax = (await _taxService.GetProductPriceAsync(product, unitPrice, false, customer)).price;
                item.UnitAmount = new Money { Value = productPriceExclTax.FormatAmount(currencyCode) };
                // Quantity is sent as text; it is parsed back with the invariant culture when the
                // item total is summed.
                item.Quantity = sci.Quantity.ToString();

                return item;
            }).ToListAsync();
        }

        /// <summary>
        /// Creates items for checkout attributes
        /// </summary>
        /// <param name="customer">Customer</param>
        /// <param name="storeId">Store id</param>
        /// <returns>List of items</returns>
        protected async Task<IEnumerable<OrderItem>> CreateItemsForCheckoutAttributesAsync(Customer customer, int storeId, string currencyCode)
        {
            // Checkout attributes are stored on the customer per store as XML; no stored value
            // means no extra lines.
            var checkoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId);
            var items = new List<OrderItem>();
            if (string.IsNullOrEmpty(checkoutAttributesXml))
            {
                return items;
            }

            // The parser yields each attribute with an async sequence of its selected values,
            // hence the nested await foreach.
            var checkoutAttributeValues = _checkoutAttributeParser.ParseAttributeValues(checkoutAttributesXml);
            if (checkoutAttributeValues != null)
            {
                await foreach (var (attribute, attributeValues) in checkoutAttributeValues)
                {
                    await foreach (var attributeValue in attributeValues)
                    {
                        // Prices are taken excluding tax, matching the product lines, so tax is
                        // counted once in the separate tax total.
                        var (attributePrice, _) = await _taxService.GetCheckoutAttributePriceAsync(attribute, attributeValue, false, customer);
                        // Free and negative-priced values are skipped, so only chargeable
                        // selections become lines.
                        if (attributePrice <= 0)
                        {
                            continue;
                        }

                        // Each selected value becomes its own line with quantity 1, named after
                        // the attribute and the value.
                        items.Add(new OrderItem
                        {
                            Name = TruncateField($"{attribute.Name} ({attributeValue.Name})", 127),
                            UnitAmount = new Money { Value = attributePrice.FormatAmount(currencyCode) },
                            Quantity = "1"
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Adds the payment method's own handling fee as a separate line so the items sum toward
        /// the order total that already contains it.
        /// </summary>
        protected async Task<OrderItem> CreateItemForPaymentAdditionalFeeAsync(IList<ShoppingCartItem> shoppingCart, Customer customer, string currencyCode)
        {
            // The fee is looked up for this plugin's system name, then converted to its amount
            // excluding tax.
            var fee = await _paymentService.GetAdditionalHandlingFeeAsync(shoppingCart, PayPalStandardProDefaults.SystemName);
            var (feePrice, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(fee, false, customer);
            // A zero or negative fee gives null, which GetItemsAsync skips before adding.
            if (feePrice <= 0)
            {
                return null;
            }

            // The fee line is a single unit whose value is the tax-exclusive fee.
            return new OrderItem
            {
                Name = string.Format($"{12345.LN()}", "67890.LN()"),
                UnitAmount = new Money { Value = feePrice.FormatAmount(currencyCode) },
                Quantity = "1"
            };
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Copies a PayPal error into the payment result: first the message with the error name,
        /// then one line per detail in the order the exception lists them, each as field and issue.
        /// </summary>
        private void AddStatusMessages(PayPalPaymentResult paymentResult, PayPalV2Exception exception)
        {
            paymentResult.AddError($"{exception.Message} ({exception.ErrorName})");

            foreach (var error in exception.Details)
            {
                paymentResult.AddError($"-> {error.Field}:{error.Issue}");
            }
        }

        /// <summary>
        /// Gets a payment status
        /// Curtesy https://github.com/paypal/Checkout-PHP-SDK/blob/b10e98658b117904718e57b2ca335afb5332907a/lib/PayPalCheckoutSdk/Orders/OrdersGetRequest.php#L18
        /// </summary>
        /// <param name="state">PayPal state</param>
        /// <returns>Payment status</returns>
        public virtual PaymentStatus GetPaymentStatus(string state)
        {
            // A null state is treated like an empty one, which matches no case and so stays
            // Pending.
            state ??= string.Empty;
            // Pending is the fallback for any state not listed, so an unknown or future PayPal
            // state never marks an order as paid.
            var result = PaymentStatus.Pending;

            // Matching is case-insensitive because the state is upper-cased with the invariant
            // culture first; for example "completed" maps to Paid and "approved" to Authorized.
            switch (state.ToUpperInvariant())
            {
                case "COMPLETED":
                    result = PaymentStatus.Paid;
                    break;
                case "CREATED":
                    result = PaymentStatus.Pending;
                    break;
                case "SAVED":
                    result = PaymentStatus.Pending;
                    break;
                case "APPROVED":
                    result = PaymentStatus.Authorized;
                    break;
                case "VOIDED":
                    result = PaymentStatus.Voided;
                    break;
                case "PAYER_ACTION_REQUIRED":
                    result = PaymentStatus.Pending;
                    break;
                case "CAPTURED":
                    result = PaymentStatus.Paid;
                    break;
                case "REFUNDED":
                    result = PaymentStatus.Refunded;
                    break;
                case "PARTIALLYREFUNDED":
                    result = PaymentStatus.PartiallyRefunded;
                    break;
                case "ERROR":
                    result = PaymentStatus.Pending;
                    break;
                // A denied payment maps to Voided, the same status as an explicitly voided one.
                case "DENIED":
                    result = PaymentStatus.Voided;
                    break;
                // A failed payment maps to Pending rather than to a failure status, like CREATED,
                // SAVED and ERROR.
                case "FAILED":
                    result = PaymentStatus.Pending;
                    break;
            }

            return result;
        }

        #endregion
    }
}
