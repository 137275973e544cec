/*
 * Implements PayPal payments over the classic PayPal REST SDK: one-off payments that are created
 * with an approval redirect and executed when the buyer returns, refunds, captures, payment
 * lookup, and recurring billing through plans and agreements. The create methods build items and
 * amount details from the nopCommerce cart, tax and order-total services. The order GUID goes into
 * the PayPal request so that the execute and get methods can read it back. Each public method
 * loads the relevant store's PayPal settings, builds an APIContext and converts PayPal exceptions
 * into errors on its result; missing customer, store, cart or required ids throw. Debug logging
 * goes through LogMessage, gated by a flag read once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalStandardPro.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Tax;
using RefundPaymentRequest = Nop.Services.Payments.RefundPaymentRequest;
using RefundPaymentResult = Nop.Services.Payments.RefundPaymentResult;
using Address = Nop.Core.Domain.Common.Address;
using Currency = Nop.Core.Domain.Directory.Currency;
using PayPal;
using PayPal.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Common;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Services
{
    /// <summary>
    /// PayPal service
    /// </summary>
    public class PayPalService : IPayPalService
    {
        #region Fields

        /// <summary>
        /// Only PrimaryStoreCurrencyId is read, as the default currency for payments, refunds and
        /// captures.
        /// </summary>
        private readonly CurrencySettings _currencySettings;
        private readonly ICheckoutAttributeParser _checkoutAttributeParser;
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
        private readonly IStoreService _storeService;
        private readonly IAddressService _addressService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IStoreContext _storeContext;
        private readonly ITaxService _taxService;
        /// <summary>
        /// Its RoundPricesDuringCalculation flag decides whether converted multi-currency amounts
        /// go through the price calculation service's rounding.
        /// </summary>
        private readonly ShoppingCartSettings _shoppingCartSettings;
        /// <summary>
        /// Supplies ShippingOriginAddressId, the country fallback used by GetTwoLetterIsoCode.
        /// </summary>
        private readonly ShippingSettings _shippingSettings;
        private readonly IWebHelper _webHelper;
        private readonly IWorkContext _workContext;
        /// <summary>
        /// Taken once from the settings injected at construction. Per-store settings loaded later
        /// by the methods do not change it.
        /// </summary>
        private readonly bool _showDebugInfo;
        /// <summary>
        /// Constructed here rather than injected, and given the same debug flag.
        /// </summary>
        private readonly ZENDATRALogger _logger;

        #endregion

        #region Ctor

        /// <summary>
        /// From the injected PayPal settings only the debug flag is read. Every method reloads the
        /// settings for its store through _settingService.
        /// </summary>
        public PayPalService(CurrencySettings currencySettings,
            ICheckoutAttributeParser checkoutAttributeParser,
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
            IAddressService addressService,
            IGenericAttributeService genericAttributeService,
            IShoppingCartService shoppingCartService,
            IStoreContext storeContext,
            ITaxService taxService,
            ShippingSettings shippingSettings,
            IWorkContext workContext,
            IWebHelper webHelper,
            ShoppingCartSettings shoppingCartSettings,
            PayPalStandardProPaymentSettings paypalPaymentSettings)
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
            _storeService = storeService;
            _addressService = addressService;
            _genericAttributeService = genericAttributeService;
            _shoppingCartService = shoppingCartService;
            _storeContext = storeContext;
            _taxService = taxService;
            _shoppingCartSettings = shoppingCartSettings;
            _shippingSettings = shippingSettings;
            _workContext = workContext;
            _webHelper = webHelper;
            _showDebugInfo = paypalPaymentSettings.showDebugInfo;
            _logger = new ZENDATRALogger(_showDebugInfo);
        }

        #endregion

        #region Utilities

        /// <summary>
		/// Logs the specified message.
		/// </summary>
		/// <param name="message">The message.</param>
        private async Task LogMessage(string message)
        {
            // Messages are dropped unless debug output is on, so the callers' own _showDebugInfo
            // checks only avoid building the message text.
            if (_showDebugInfo && _logger != null)
                await _logger.LogMessageAsync(message);
        }

        /// <summary>
        /// Convert unicode to utf8
        /// </summary>
        /// <param name="text">The text.</param>
        private string Unicode2Utf8(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // Round-tripping a valid string through UTF-8 returns equal text. Unpaired surrogates
            // are replaced by the encoder's default replacement character.
            var bytes = Encoding.UTF8.GetBytes(text);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Convert string value
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="max">The max length.</param>
        private string ParseValue(string value, int max = 100)
        {
            // Null or empty comes back unchanged. Otherwise the value is trimmed and then
            // truncated, so "  Main Street  " with max 5 becomes "Main ". Whitespace-only input
            // becomes an empty string.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            value = value.Trim();

            if (value.Length > max)
            {
                value = value.Substring(0, max);
            }

            return Unicode2Utf8(value);
        }

        /// <summary>
        /// Convert phone value
        /// </summary>
        /// <param name="phoneNumber">The phone number.</param>
        private async Task<string> ParsePhoneValue(string phoneNumber)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                return phoneNumber;
            }

            string result = null;

            try
            {
                // The two anchored alternatives remove those exact suffixes whole, digits
                // included, at the end of the string; the character class then drops every other
                // non-digit. Without them the digits of a suffix would stay in the result.
                var phoneTrimRegex = new Regex(@"10>$|8>$|[^\d]");
                result = phoneTrimRegex.Replace(phoneNumber, "");
            }
            catch (ArgumentException ex)
            {
                // On failure result stays null, so the caller gets null instead of the raw number.
                // Blank input, by contrast, is returned unchanged.
                await LogMessage(string.Format(@"Invalid regex: {0}", ex.Message));
            }

            return result;
        }

        /// <summary>
        /// Get country
        /// </summary>
        /// <param name="address">The addresss value.</param>
        private async Task<string> GetTwoLetterIsoCode(Address address)
        {
            // Tries the address's own country first, then the country of the shipping origin
            // address. A null CountryId becomes 0, and null is returned when neither source
            // resolves.
            Country country = null;

            if (address != null)
            {
                country = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
                if (country != null)
                    return country.TwoLetterIsoCode;
            }

            if (_shippingSettings.ShippingOriginAddressId > 0)
            {
                var originAddress = await _addressService.GetAddressByIdAsync(_shippingSettings.ShippingOriginAddressId);
                if (originAddress != null)
                {
                    country = await _countryService.GetCountryByIdAsync(originAddress.CountryId ?? 0);
                    if (country != null)
                        return country.TwoLetterIsoCode;
                }
            }

            return null;
        }

        /// <summary>
        /// Get the state/province code for paypal
        /// </summary>
        /// <param name="address">The addresss value.</param>
        private async Task<string> GetStateProvinceStr(Address address)
        {
            // A null address or a missing or zero state id means there is no state to send.
            if (address == null || address.StateProvinceId == null || address.StateProvinceId == 0)
            {
                return null;
            }

            // The country must resolve before the state is looked up; if it does not, null is
            // returned even for a valid state.
            var country = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
            if (country == null)
            {
                return null;
            }

            var state = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId ?? 0);
            if (state != null)
            {
                // The abbreviation is preferred, with the full name as the fallback when the
                // abbreviation is blank.
                if (!string.IsNullOrWhiteSpace(state.Abbreviation))
                {
                    return state.Abbreviation;
                }
                return state.Name;
            }

            return null;
        }

        /// <summary>
        /// Get start date for recurring payment
        /// </summary>
        /// <param name="period">The recurring period.</param>
        /// <param name="length">The length value.</param>
        protected string GetStartDate(RecurringProductCyclePeriod period, int length)
        {
            // The base is UTC moved back seven hours, and only its calendar date is kept with a
            // fixed midnight UTC time. At 03:00 UTC on a Tuesday with Weeks and length 2, the
            // shifted date is Monday, so the result is the Monday two weeks later at T00:00:00Z.
            // An unlisted period adds nothing.
            var date = DateTime.UtcNow.AddHours(-7);

            switch (period)
            {
                case RecurringProductCyclePeriod.Days:
                    date = date.AddDays(length);
                    break;
                case RecurringProductCyclePeriod.Weeks:
                    date = date.AddDays(length * 7);
                    break;
                case RecurringProductCyclePeriod.Months:
                    date = date.AddMonths(length);
                    break;
                case RecurringProductCyclePeriod.Years:
                    date = date.AddYears(length);
                    break;
                default:
                    break;
            }

            return string.Format(@"{0}T00:00:00Z", date.ToString(@"yyyy-MM-dd"));
        }

        /// <summary>
        /// Sets up a web experience profile
        /// </summary>
        /// <param name="apiContext">The api context value.</param>
        /// <param name="paypalPaymentSettings">The paypal payment settings value.</param>
        private async Task SetupWebExperienceProfileAsync(APIContext apiContext, PayPalStandardProPaymentSettings paypalPaymentSettings, int storeId)
        {
            // A GUID name keeps each created profile's name unique. The existing comments below
            // describe the two input fields.
            var profile = new WebProfile()
            {
                name = Guid.NewGuid().ToString(),
                input_fields = new InputFields()
                {
                    // Determines whether or not PayPal displays shipping
                    no_shipping = 0,
                    // Determines whether or not the PayPal pages should display the shipping address and not the shipping address on file with PayPal for this buyer.
                    address_override = 0
                }
            };
            // Create calls PayPal synchronously. An exception here propagates to the caller's
            // catch and no id is saved.
            var createdProfile = profile.Create(apiContext);
            paypalPaymentSettings.WebProfileId = createdProfile.id;
            // The id is saved for the given store with cache clearing, so later requests for that
            // store find WebProfileId set and skip creating another profile.
            await _settingService.SaveSettingOverridablePerStoreAsync(paypalPaymentSettings, s => s.WebProfileId, true, storeId: storeId, clearCache: true);
        }

        /// <summary>
        /// Create the commodities list
        /// </summary>
        /// <param name="shoppingCart">The shopping cart.</param>
        /// <param name="customer">The customer.</param>
        /// <param name="storeId">The store identifier.</param>
        /// <param name="currency">The currency.</param>
        protected async Task<List<Item>> GetItemsAsync(IList<ShoppingCartItem> shoppingCart, Customer customer, int storeId, Currency currency)
        {
            // Cart lines come first, then priced checkout attributes, the payment fee, the
            // subtotal discount and the total-level deductions. The fee and discount helpers
            // return null when they do not apply, and CreateItemsAsync returns null for missing
            // products.
            var items = new List<Item>();

            items.AddRange(await CreateItemsAsync(shoppingCart));
            items.AddRange(await CreateItemsForCheckoutAttributesAsync(customer, storeId));
            items.Add(await CreateItemForPaymentAdditionalFeeAsync(shoppingCart, customer));
            items.Add(await CreateItemForSubtotalDiscountAsync(shoppingCart));
            items.AddRange(await CreateItemForTotalDiscountAsync(shoppingCart));

            // Nulls must be removed before the currency loop, which would otherwise dereference
            // them.
            items.RemoveAll(item => item == null);
            items.ForEach(item => { item.currency = currency.CurrencyCode;  });

            return items;
        }

        /// <summary>
        /// Create a list of Order details including the items being ordered(shopping cart items).
        /// </summary>
        /// <returns>List of items ordered.</returns>
        /// <param name="shoppingCart">the shopping cart.</param>
        protected async Task<IEnumerable<Item>> CreateItemsAsync(IEnumerable<ShoppingCartItem> shoppingCart)
        {
            // Each cart line becomes one item with a per-unit price and its quantity as a string.
            // A line whose product cannot be loaded yields null, and GetItemsAsync removes it.
            return await shoppingCart.SelectAwait(async sci =>
            {
                var product = await _productService.GetProductByIdAsync(sci.ProductId);
                if (product == null)
                {
                    return null;
                }

                Item item = new Item();

                // Name
                // sku: Stock keeping unit corresponding to the Item. (optional)
                item.name = product.Name;

                // SKU
                if (!string.IsNullOrEmpty(sci.AttributesXml))
                {
                    // For a line with selected attributes, the matching combination's SKU is used
                    // when it exists and is non-empty; otherwise the product SKU is used.
                    var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, sci.AttributesXml);
                    item.sku = combination != null && !string.IsNullOrEmpty(combination.Sku) ? combination.Sku : product.Sku;
                }
                else
                {
                    item.sku = product.Sku;
                }

                // Product price
                var unitPrice = (await _shoppingCartService.GetUnitPriceAsync(sci, true)).unitPrice;
                // The customer is loaded from each line's CustomerId because the method receives
                // only the cart.
                var customer = await _customerService.GetCustomerByIdAsync(sci.CustomerId);
                // The product price is requested excluding tax and formatted "F" with the
                // invariant culture, so 19.5 becomes "19.50".
                var (productPrice, _) = await _taxService.GetProductPriceAsync(product, unitPrice, false, customer);
                item.price = productPrice.ToString("F", CultureInfo.InvariantCulture);

                // Quantity
                item.quantity = sci.Quantity.ToString();

                return item;
            }).ToListAsync();
        }

        /// <summary>
        /// Create a list items included the custom-selected options.
        /// </summary>
        /// <returns>List of items ordered.</returns>
        /// <param name="customer">the customer.</param>
        /// <param name="storeId">the store identifier.</param>
        protected async Task<IEnumerable<Item>> CreateItemsForCheckoutAttributesAsync(Customer customer, int storeId)
        {
            // Checkout attribute selections are read from the customer's generic attribute for the
            // store. When nothing is stored, an empty list is returned.
            var attributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId);
            var items = new List<Item>();

            if (string.IsNullOrEmpty(attributesXml))
            {
                return items;
            }

            var checkoutAttributeValues = _checkoutAttributeParser.ParseCheckoutAttributeValues(attributesXml);
            // ignore empty or free attributes
            if (checkoutAttributeValues != null)
            {
                await foreach (var (attribute, values) in checkoutAttributeValues)
                {
                    await foreach (var attributeValue in values)
                    {
                        var (attributePrice, _) = await _taxService.GetCheckoutAttributePriceAsync(attribute, attributeValue, false, customer);
                        // Only non-zero prices are listed, so free options are left out. Each
                        // priced value becomes one item of quantity 1, named "attribute - value".
                        if (attributePrice != decimal.Zero)
                        {
                            items.Add(new Item()
                            {
                                name = string.Format("{0} - {1}", attribute.Name, attributeValue.Name),
                                price = attributePrice.ToString("F", CultureInfo.InvariantCulture),
                                quantity = "1"
                            });
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Create a one-item list representing any additional fee associated with the payment method.
        /// </summary>
        /// <returns>One-item list representing any additional fee associated with the payment method or list.</returns>
        /// <param name="shoppingCart">the shopping cart.</param>
        protected async Task<Item> CreateItemForPaymentAdditionalFeeAsync(IList<ShoppingCartItem> shoppingCart, Customer customer)
        {
            var paymentAdditionalFee = await _paymentService.GetAdditionalHandlingFeeAsync(shoppingCart, PayPalStandardProDefaults.SystemName);
            var (paymentPrice, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentAdditionalFee, false, customer);

            // A zero or negative fee produces no item. The null is removed by GetItemsAsync.
            if (paymentPrice <= decimal.Zero)
            {
                return null;
            }

            return new Item
            {
                name = string.Format("Payment method fee"),
                price = paymentPrice.ToString("F", CultureInfo.InvariantCulture),
                quantity = "1"
            };
        }

        /// <summary>
        /// Create a one-item list representing the discount applied for the order's entire sub-total.
        /// </summary>
        /// <returns>One-item list representing the discount applied for the order's entire sub-total or list.</returns>
        /// <param name="shoppingCart">the shopping cart.</param>
        protected async Task<Item> CreateItemForSubtotalDiscountAsync(IList<ShoppingCartItem> shoppingCart)
        {
            // Only the discount part of the subtotal calculation is used. A zero or negative
            // discount produces no item.
            var subTotalDiscountAmount = (await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(shoppingCart, false)).discountAmount;

            if (subTotalDiscountAmount <= decimal.Zero)
            {
                return null;
            }

            // The discount is sent as a negative price, so a 5.00 discount becomes "-5.00" and the
            // item sum already nets it out.
            return new Item
            {
                name = "Discounts",
                price = (-subTotalDiscountAmount).ToString("F", CultureInfo.InvariantCulture),
                quantity = "1"
            };
        }

        /// <summary>
        /// Create a one-item list representing the discount applied for the order as a total.
        /// </summary>
        /// <returns>One-item list representing the discount applied for the order as a total or list.</returns>
        /// <param name="shoppingCart">the shopping cart.</param>
        protected async Task<IList<Item>> CreateItemForTotalDiscountAsync(IList<ShoppingCartItem> shoppingCart)
        {
            var result = new List<Item>();
            // The tuple is taken apart by position: the second, fourth and sixth elements are
            // used, under the names given here, and the others are discarded.
            var (_, discountAmount, _, appliedGiftCards, _, redeemedRewardPoints) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(shoppingCart);

            //order totals
            if (appliedGiftCards != null && appliedGiftCards.Any())
            {
                // Each applied gift card becomes its own negative item for the amount it can
                // cover.
                foreach (var appliedGiftCard in appliedGiftCards)
                {
                    result.Add(new Item
                    {
                        name = "Gift Card",
                        price = (-appliedGiftCard.AmountCanBeUsed).ToString("F", CultureInfo.InvariantCulture),
                        quantity = "1"
                    });
                }
            }

            // The order-level discount and the sixth tuple value each become a negative item only
            // when positive.
            if (discountAmount > decimal.Zero)
            {
                result.Add(new Item
                {
                    name = "Total Discounts",
                    price = (-discountAmount).ToString("F", CultureInfo.InvariantCulture),
                    quantity = "1"
                });
            }

            if (redeemedRewardPoints > decimal.Zero)
            {
                result.Add(new Item
                {
                    name = "Reward Points",
                    price = (-redeemedRewardPoints).ToString("F", CultureInfo.InvariantCulture),
                    quantity = "1"
                });
            }

            return result;
        }

        /// <summary>
        /// Create the amount summary for the purchase
        /// </summary>
        /// <param name="paymentRequest">the payment request.</param>
        /// <param name="shoppingCart">the shopping cart.</param>
        /// <param name="items">the list of commodities.</param>
        /// <param name="currency">the currency.</param>
        /// <param name="supportMultiCurrency">support multiple currency.</param>
        protected async Task<Details> GetAmountDetailsAsync(Customer customer, 
            PayPalPaymentRequest paymentRequest, 
            IList<ShoppingCartItem> shoppingCart,
            IList<Item> items, 
            Currency currency, 
            bool supportMultiCurrency)
        {
            // Shipping cost
            var shippingTotal = (await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(shoppingCart, false)).shippingTotal ?? decimal.Zero;

            // Sales Tax
            var taxTotal = (await _orderTotalCalculationService.GetTaxTotalAsync(shoppingCart)).taxTotal;

            // info
            if (_showDebugInfo)
            {
                // Logs the values before rounding and conversion, so they can differ from what is
                // sent.
                await LogMessage(string.Format(@"[GetAmountDetails]OrderTotal:{0},Tax:{1},Shipping:{2}", paymentRequest.OrderTotal, taxTotal, shippingTotal));
            }

            // The request's OrderTotal is overwritten in place. CreatePaymentAsync and
            // CreateRecurringPaymentAsync read it afterwards, so they send this rounded (and, with
            // multi-currency, converted) total. For example, 107.499 becomes 107.50.
            paymentRequest.OrderTotal = Math.Round(paymentRequest.OrderTotal, 2);
            shippingTotal = Math.Round(shippingTotal, 2);
            taxTotal = Math.Round(taxTotal, 2);

            decimal subtotal;

            // Subtotal (sum of all shopping cart items and Item for Discounts)
            if (items != null && items.Any())
            {
                // With items, the subtotal is the sum of price times quantity, parsed back from
                // the item strings. An item whose price or quantity does not parse adds zero. For
                // example, "19.50" × 2 plus "-5.00" × 1 gives 34.00.
                var tmpPrice = decimal.Zero;
                var tmpQuantity = 0;
                subtotal = items.Sum(item =>
                {
                    if (!decimal.TryParse(item.price, NumberStyles.Any, CultureInfo.InvariantCulture, out tmpPrice)
                        || !int.TryParse(item.quantity, NumberStyles.Any, CultureInfo.InvariantCulture, out tmpQuantity))
                    {
                        return decimal.Zero;
                    }
                    return tmpPrice * Convert.ToDecimal(tmpQuantity);
                });
            }
            else
            {
                // Without items the subtotal is what remains after shipping and tax, which keeps
                // subtotal + shipping + tax equal to the total. For example, 107.50 − 5.00 − 7.50
                // = 95.00.
                subtotal = paymentRequest.OrderTotal - shippingTotal - taxTotal;
            }

            // In multi-currency mode the three amounts are converted from the primary currency and
            // rounded again. The subtotal is then always rederived from them, replacing any item
            // sum, so the details add up to the converted total.
            if (supportMultiCurrency)
            {
                paymentRequest.OrderTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(paymentRequest.OrderTotal, currency) ;
                shippingTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(shippingTotal, currency);
                taxTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(taxTotal, currency);
                
                if (_shoppingCartSettings.RoundPricesDuringCalculation)
                {
                    // The price calculation service is resolved from the engine container at call
                    // time rather than injected. Its rounding receives the currency; otherwise
                    // plain two-decimal rounding applies.
                    var priceCalculationService = EngineContext.Current.Resolve<IPriceCalculationService>();
                    paymentRequest.OrderTotal = await priceCalculationService.RoundPriceAsync(paymentRequest.OrderTotal, currency);
                    shippingTotal = await priceCalculationService.RoundPriceAsync(shippingTotal, currency);
                    taxTotal = await priceCalculationService.RoundPriceAsync(taxTotal, currency);
                }
                else
                {
                    paymentRequest.OrderTotal = Math.Round(paymentRequest.OrderTotal, 2);
                    shippingTotal = Math.Round(shippingTotal, 2);
                    taxTotal = Math.Round(taxTotal, 2);
                }

                subtotal = paymentRequest.OrderTotal - shippingTotal - taxTotal;
            }

            // Each value is formatted "F" with the invariant culture, so 95 becomes "95.00" with a
            // period separator.
            var amountDetails = new PayPal.Api.Details()
            {
                shipping = shippingTotal.ToString("F", CultureInfo.InvariantCulture),
                subtotal = subtotal.ToString("F", CultureInfo.InvariantCulture),
                tax = taxTotal.ToString("F", CultureInfo.InvariantCulture)
            };

            return amountDetails;
        }

        /// <summary>
        /// Get the effective paypal address
        /// </summary>
        /// <param name="addressId1">The address id value 1.</param>
        /// <param name="addressId2">The address id value 2.</param>
        private async Task<Address> GetEffectivePayPalAddress(int? addressId1, int? addressId2)
        {
            // Same first-then-second fallback as GetShipAddressAsync: a null id becomes 0, and the
            // second id is tried only when the first gives no address.
            var address = await _addressService.GetAddressByIdAsync(addressId1 ?? 0);

            if (address == null)
            {
                address = await _addressService.GetAddressByIdAsync(addressId2 ?? 0);
            }

            return address;
        }

        #endregion
        #region Standard payments

        /// <summary>
        /// Gets the PaymentStatus from the "state" value
        /// </summary>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        public virtual PaymentStatus GetPaymentStatus(string state)
        {
            // Null is treated as empty, and matching is case-insensitive through ToLowerInvariant.
            // Any unlisted state, including empty, stays Pending. Failed and expired both map to
            // Voided; completed and captured both map to Paid.
            state = state ?? string.Empty;
            var result = PaymentStatus.Pending;

			switch (state.ToLowerInvariant())
			{
				case "pending":
					result = PaymentStatus.Pending;
					break;
				case "authorized":
					result = PaymentStatus.Authorized;
					break;
				case "completed":
					result = PaymentStatus.Paid;
					break;
				case "captured":
					result = PaymentStatus.Paid;
					break;
				case "failed":
					result = PaymentStatus.Voided;
					break;
				case "expired":
					result = PaymentStatus.Voided;
					break;
				case "refunded":
					result = PaymentStatus.Refunded;
					break;
				case "partially_refunded":
					result = PaymentStatus.PartiallyRefunded;
					break;
            }

			return result;
        }

        /// <summary>
        /// Creates the payment
        /// </summary>
        /// <param name="processPaymentRequest">The process payment request.</param>
        public async Task<PayPalPaymentResult> CreatePaymentAsync(PayPalPaymentRequest processPaymentRequest)
        {
            // Lookups before the try throw to the caller. Failures after that point become errors
            // on this result.
            var result = new PayPalPaymentResult();

            // Set first because it is sent to PayPal as both invoice_number and custom.
            // ExecutePaymentAsync and GetPaymentAsync read it back from invoice_number.
            result.OrderGuid = processPaymentRequest.OrderGuid;
            //get customer info
            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            if (customer == null)
                throw new Exception("Customer cannot be loaded");

            //get store info
            var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId);
            if (store == null)
                throw new Exception("Store cannot be loaded");

            //get currency info
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            //get cart info
            IList<ShoppingCartItem> shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            // An empty cart throws because items, amount details and the shipping check are all
            // built from it.
            if (!shoppingCart.Any())
                throw new Exception("Cart is empty");

            //get paypal setting info
            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(processPaymentRequest.StoreId);
            // With multi-currency support the working currency replaces the primary one, and
            // GetAmountDetailsAsync converts the amounts into it.
            if (paypalPaymentSettings.SupportMultiCurrency)
            {
                currency = await _workContext.GetWorkingCurrencyAsync();
            }

            try
            {
                //apiContext
                var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

                // A web experience profile is created once per store and saved. Later payments
                // reuse its id.
                if (string.IsNullOrWhiteSpace(paypalPaymentSettings.WebProfileId))
                {
                    await SetupWebExperienceProfileAsync(apiContext, paypalPaymentSettings, processPaymentRequest.StoreId);
                }

                if (_showDebugInfo)
                {
                    await LogMessage(@"•Redirect to PayPal website.");
                }

                //commodities
                var items = new List<Item>();

                //payment's commodities
                //Sum of (amount_each × quantity) + shipping + handling + insurance + tax = amount_total
                //Include order items list, unless all of them are merged into one item
                if (!paypalPaymentSettings.IgnoreOrderItems && !paypalPaymentSettings.SupportMultiCurrency)
                {
                    // Itemized lines are sent only when order items are not ignored and
                    // multi-currency is off. Otherwise items stays empty, so GetAmountDetailsAsync
                    // derives the subtotal from the totals.
                    items = await GetItemsAsync(shoppingCart, customer, processPaymentRequest.StoreId, currency);
                }

                //get transaction amount info
                //OrderTotal: Amount out of the merchant's account.（Payment generated）
                //subtotal, shipping, tax: several parts of the payment that might be wave of discounts
                var amountDetails = await GetAmountDetailsAsync(customer, processPaymentRequest, shoppingCart, items, currency, paypalPaymentSettings.SupportMultiCurrency);
                // In those modes a single "Order Items" line carries the derived subtotal, so the
                // item prices still sum to the details subtotal. For example, a total of 110.00
                // with 8.00 shipping and 2.00 tax gives one item priced "100.00".
                if (paypalPaymentSettings.IgnoreOrderItems || paypalPaymentSettings.SupportMultiCurrency)   //merge into one item
                {
                    items.Add(new Item() { name = "Order Items", price = amountDetails.subtotal, quantity = "1", currency = currency.CurrencyCode });
                }

                // Read after GetAmountDetailsAsync because that call rounds, and may convert,
                // processPaymentRequest.OrderTotal in place.
                result.OrderTotal = processPaymentRequest.OrderTotal;

                //payment's shippingAddress
                var shippingAddress = await GetEffectivePayPalAddress(customer.ShippingAddressId, customer.BillingAddressId);
                var billingAddress = await GetEffectivePayPalAddress(customer.BillingAddressId, customer.ShippingAddressId);

                // A cart that needs no shipping reuses the billing address as the shipping
                // address.
                if (!await _shoppingCartService.ShoppingCartRequiresShippingAsync(shoppingCart))
                {
                    shippingAddress = billingAddress;
                }

                if (billingAddress != null)
                {
                    // A billing address whose country cannot be resolved, even through the
                    // shipping origin fallback, is replaced by the shipping address when one
                    // exists.
                    if (string.IsNullOrWhiteSpace(await GetTwoLetterIsoCode(billingAddress)) && shippingAddress != null)
                    {
                        billingAddress = shippingAddress;
                    }
                }

                // Email and names come from billing. Each blank field is filled separately from
                // shipping.
                var email = billingAddress?.Email;
                var first_name = billingAddress?.FirstName;
                var last_name = billingAddress?.LastName;
                if (string.IsNullOrWhiteSpace(email)) email = shippingAddress?.Email;
                if (string.IsNullOrWhiteSpace(first_name)) first_name = shippingAddress?.FirstName;
                if (string.IsNullOrWhiteSpace(last_name)) last_name = shippingAddress?.LastName;

                if (_showDebugInfo)
                {
                    await LogMessage(@"[shippingAddress]");
                }

                ShippingAddress paypalShippingAddress = null;

                if (shippingAddress != null)
                {
                    // Text fields go through ParseValue (trimmed, at most 100 characters). The
                    // postal code is only trimmed, with null becoming empty. Country and state may
                    // be null when lookups fail.
                    paypalShippingAddress = new ShippingAddress()
                    {
                        country_code = await GetTwoLetterIsoCode(shippingAddress),
                        state = await GetStateProvinceStr(shippingAddress),
                        city = ParseValue(shippingAddress.City, 100),
                        line1 = ParseValue(shippingAddress.Address1, 100),
                        line2 = ParseValue(shippingAddress.Address2, 100),
                        phone = await ParsePhoneValue(shippingAddress.PhoneNumber),
                        postal_code = (shippingAddress.ZipPostalCode ?? "").Trim(),
                        recipient_name = ParseValue(string.Format("{0} {1}", shippingAddress.FirstName, shippingAddress.LastName), 100)
                    };
                }

                // The shipping address travels on the item list and is null when no address was
                // found.
                var itemList = new ItemList()
                {
                    items = items,
                    shipping_address = paypalShippingAddress
                };

                //payment's payerInfo
                //Email: payer's email address
                var payerInfo = new PayerInfo();

                if (billingAddress != null)
                {
                    // The billing address goes on the payer info. State and country come from the
                    // lookup helpers.
                    payerInfo.billing_address = new PayPal.Api.Address
                    {
                        country_code = await GetTwoLetterIsoCode(billingAddress),
                        state = await GetStateProvinceStr(billingAddress),
                        city = billingAddress.City,
                        line1 = ParseValue(billingAddress.Address1, 100),
                        line2 = ParseValue(billingAddress.Address2, 100),
                        phone = await ParsePhoneValue(billingAddress.PhoneNumber),
                        postal_code = (billingAddress.ZipPostalCode ?? "").Trim()
                    };
                }

                // Names are trimmed and cut to 100 characters. Email is passed unchanged and may
                // be null.
                payerInfo.email = email;
                payerInfo.first_name = ParseValue(first_name, 100);
                payerInfo.last_name = ParseValue(last_name, 100);

                //payment's payer
                //Payment method: PayPal account payment, available payment methods: credit_card, bank, paypal
                var payerPaypal = new Payer()
                {
                    payment_method = "paypal",
                    payer_info = payerInfo
                };

                //return and cancel
                var storeLocation = _webHelper.GetStoreLocation(store.SslEnabled);
                // PayPal sends the buyer to these store-relative paths after approval or
                // cancellation. The store location honours the store's SSL flag.
                var returnUrl = storeLocation + "Plugins/PaymentPayPalStandardPro/PdtHandler";
                var cancelUrl = storeLocation + "Plugins/PaymentPayPalStandardPro/CancelOrder";

                var redirectUrls = new RedirectUrls()
                {
                    cancel_url = cancelUrl,
                    return_url = returnUrl
                };

                //payment's transactions
                var amount = new Amount()
                {
                    currency = currency != null ? currency.CurrencyCode : null,
                    total = result.OrderTotal.ToString("F", CultureInfo.InvariantCulture),
                    details = amountDetails
                };

                // Exactly one transaction is sent. Its amount total is the rounded request total,
                // and its details carry the shipping, subtotal and tax strings from
                // GetAmountDetailsAsync. The description falls back to a fixed text when the
                // setting is blank.
                var transationList = new List<Transaction>();

                //order guid
                var transaction = new Transaction()
                {
                    description = !string.IsNullOrWhiteSpace(paypalPaymentSettings.DescriptionTransaction) ? paypalPaymentSettings.DescriptionTransaction : "MelveVo.com",
                    invoice_number = result.OrderGuid.ToString(),
                    amount = amount,
                    item_list = itemList,
                    custom = result.OrderGuid.ToString()
                };

                transationList.Add(transaction);

                if (_showDebugInfo)
                {
                    await LogMessage(@"transaction=");
                }

                //Payment
                var payment = new Payment()
                {
                    intent = paypalPaymentSettings.TransactMode == TransactMode.Authorize ? "authorize" : "sale",
                    payer = payerPaypal,
                    transactions = transationList,
                    redirect_urls = redirectUrls
                };

                // The profile id is attached only when one is stored. A failure to create it above
                // has already moved control to a catch.
                if (!string.IsNullOrWhiteSpace(paypalPaymentSettings.WebProfileId))
                {
                    payment.experience_profile_id = paypalPaymentSettings.WebProfileId;
                }

                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"Paypal request:{0}", payment.ConvertToJson()));
                }

                // Create calls PayPal synchronously. The returned payment carries the approval
                // link for the buyer and the id needed to execute it later.
                var createPayment = payment.Create(apiContext);

                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"Payment created:{0}", createPayment.ConvertToJson()));
                }

                //url of paypal display to customer
                result.ApprovalUrl = createPayment.GetApprovalUrl(false);
                // This id becomes the TransactionId that ExecutePaymentAsync requires, together
                // with the PayerId.
                result.TransactionId = createPayment.id;

                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"ApprovalUrl=[{0}];TransactionId=[{1}]", result.ApprovalUrl, result.TransactionId));
                }
            }
            catch (PayPal.PayPalException ex)
            {
                // The connection exception that carries PayPal's JSON response may be the thrown
                // exception itself or its inner exception, so both are checked.
                PayPal.ConnectionException connExp = null;
                if (ex is PayPal.ConnectionException)
                {
                    connExp = ex as PayPal.ConnectionException;
                }
                else if (ex.InnerException is PayPal.ConnectionException)
                {
                    connExp = ex.InnerException as PayPal.ConnectionException;
                }

                if (connExp != null)
                {
                    if (_showDebugInfo)
                    {
                        await LogMessage(string.Format(@"•PayPalException:{0}, ConnectionException:{1}", ex.InnerException != null ? ex.InnerException.Message : ex.Message, connExp.Response));
                    }

                    // The response body is parsed as a PayPal error. Its message and name become
                    // one error, and each field issue becomes another.
                    var authorizationError = JsonFormatter.ConvertFromJson<Error>(connExp.Response);

                    if (authorizationError != null)
                    {
                        result.AddError(string.Format(@"Message:{0},Name:{1}.", authorizationError.message, authorizationError.name));
                        if (authorizationError.details != null)
                        {
                            authorizationError.details.ForEach(x =>
                            {
                                result.AddError(string.Format(@"{0}:{1}", x.field, x.issue));
                            });
                        }
                    }
                }

                // If the parsing above added nothing, the inner exception message, or the outer
                // one, becomes the only error.
                if (result.Success)
                {
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }

                if (_showDebugInfo)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(string.Format(@">Creation errors"));
                    foreach (var itemErr in result.Errors)
                    {
                        sb.AppendLine(string.Format(@"-error:[{0}]", itemErr));
                    }
                    await LogMessage(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                // Any other exception adds its message as an error. The stack trace is logged only
                // in debug mode.
                if (_showDebugInfo)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(@">Creation exception");
                    sb.AppendLine($"Message:{ex.Message}");
                    sb.AppendLine($"StackTrace:{ex.StackTrace}");
                    await LogMessage(sb.ToString());
                }

                result.AddError(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Executes the payment, when the buyers come back to store
        /// </summary>
        /// <param name="processPaymentRequest">The process payment request.</param>
        public async Task<PayPalPaymentResult> ExecutePaymentAsync(PayPalPaymentRequest processPaymentRequest)
        {
            var result = new PayPalPaymentResult();

            // The payment id from CreatePaymentAsync and the payer id are both required. Either
            // one missing throws instead of producing a result error.
            if (string.IsNullOrWhiteSpace(processPaymentRequest.TransactionId))
            {
                throw new Exception("ExecutePayment: PayPal Transaction Id is required.");
            }

            if (string.IsNullOrWhiteSpace(processPaymentRequest.PayerId))
            {
                throw new Exception("ExecutePayment: PayPal Payer Id is required.");
            }

            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(processPaymentRequest.StoreId);

            try
            {
                //AP Context
                var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

                // Execution sends the payer id for the stored payment id. The SDK call is
                // synchronous.
                var paymentExecution = new PaymentExecution()
                {
                    payer_id = processPaymentRequest.PayerId
                };

                var paymentInit = new Payment() { id = processPaymentRequest.TransactionId };

                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"Execute Payment Id={0}", paymentInit.ConvertToJson()));
                }

                var payment = paymentInit.Execute(apiContext, paymentExecution);

                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"Payment Executed.{0}", payment.ConvertToJson()));
                }

				result.OrderTotal = decimal.Zero;
				result.OrderSubTotal = decimal.Zero;
				// payer and payer_info are dereferenced without checks. A null here throws and
				// ends in the general catch as an error.
				result.Email = payment.payer.payer_info.email;

                string currencyCode = "";

                //both sale & authorize payment, we can get the succ_count & fail_count from transaction.related_resources's sale or authorize.
                //1.suss_count=1&fail_count=0 
                //If the buyer's payment succeeds, then in return, PayPal returns:
                //For an immediate payment, which has  intent set to sale, the process will get the new complete state in the sale.state of the transaction.related_resources object.
                //For an authorize payment, which has  intent set to authorize, you get the new approved state in the authorization.state.

                //2.suss_count=0 & fail_count=1 
                //If the buyer's payment fails due to the Instant Payment Notification (IPN) buyer engagement feature of the payment method, 
                //the related_resources sale and authorization objects return a state value of pending along with an fmf_details object containing the following information:
                //filter_status=PENDING & filter_type=PENDING_REVIEW

                if (payment.transactions[0].related_resources.Any() && payment.transactions[0].related_resources[0] != null)
                {
                    // Only the first transaction's first related resource is read. Whether its
                    // authorization or its sale is used depends on the store's TransactMode, not
                    // on the payment's intent.
                    Amount amount = null;
                    if (paypalPaymentSettings.TransactMode == TransactMode.Authorize)
                    {
                        var authorization = payment.transactions[0].related_resources[0].authorization;

                        if (authorization != null)
                        {
                            // When fmf_details carries a filter_id, the result text lists the
                            // filter type, name and description. The status then comes from a
                            // fresh Authorization.Get call rather than from the state in the
                            // execute response.
                            if (authorization.fmf_details != null && !string.IsNullOrEmpty(authorization.fmf_details.filter_id))
                            {
                                //filter_status=PENDING → authorization.state=pending
                                result.AuthorizationTransactionResult = string.Format(@">Further authorization needed.Transaction marked as under review by editable fmf: filter_type={0}, fmf name={1}, fmf description={2}",
                                        authorization.fmf_details.filter_type, authorization.fmf_details.name, authorization.fmf_details.description);

                                result.NewPaymentStatus = GetPaymentStatus(Authorization.Get(apiContext, authorization.id).state);
                            }
                            else
                            {
                                result.AuthorizationTransactionResult = authorization.state;
                                result.NewPaymentStatus = GetPaymentStatus(authorization.state);
                            }

                            // The id is recorded in both branches. CaptureAsync later fetches the
                            // authorization by this id.
                            result.AuthorizationTransactionId = authorization.id;
                            amount = authorization.amount;
                        }
                    }
                    else
                    {
                        var sale = payment.transactions[0].related_resources[0].sale;

                        if (sale != null)
                        {
                            // Same handling for a sale: a filter_id makes the status come from a
                            // fresh Sale.Get call.
                            if (sale.fmf_details != null && !string.IsNullOrEmpty(sale.fmf_details.filter_id))
                            {
                                //filter_status=PENDING → sale.state=pending
                                result.CaptureTransactionResult = string.Format(@">Further review needed. Transaction has been marked by editable fmf: filter_type={0}, fmf name={1}, fmf description={2}",
                                        sale.fmf_details.filter_type, sale.fmf_details.name, sale.fmf_details.description);

                                result.NewPaymentStatus = GetPaymentStatus(Sale.Get(apiContext, sale.id).state);
                            }
                            else
                            {
                                result.CaptureTransactionResult = sale.state;
                                result.NewPaymentStatus = GetPaymentStatus(sale.state);
                            }

                            // For a sale, the sale id is stored as the capture id. RefundAsync
                            // refunds it as a sale when the order has no authorization id.
                            result.CaptureTransactionId = sale.id;
                            // AvsResult is empty when there is no processor response.
                            result.AvsResult = sale.processor_response != null ? sale.processor_response.avs_code : string.Empty;
                            amount = sale.amount;
                        }
                    }

                    // Amount stays null when the expected authorization or sale is missing. The
                    // totals then remain zero and no error is added.
                    if (amount != null)
                    {
                        currencyCode = amount.currency;

                        // The total and the details subtotal are parsed with the invariant
                        // culture, so total "42.00" with subtotal "38.00" gives OrderTotal 42.00
                        // and OrderSubTotal 38.00.
                        if (decimal.TryParse(amount.total, NumberStyles.Any, CultureInfo.InvariantCulture, out var payPalOrderTotal))
                        {
                            result.OrderTotal = payPalOrderTotal;
                        }

                        if (amount.details != null && decimal.TryParse(amount.details.subtotal, NumberStyles.Any, CultureInfo.InvariantCulture, out var orderSubtotal))
                        {
                            result.OrderSubTotal = orderSubtotal;
                        }
                    }

                    //get order guid
                    if (!string.IsNullOrWhiteSpace(payment.transactions[0].invoice_number) && Guid.TryParse(payment.transactions[0].invoice_number, out var orderGuid))
                    {
                        // invoice_number holds the order GUID set in CreatePaymentAsync. A
                        // non-GUID value leaves OrderGuid empty.
                        result.OrderGuid = orderGuid;
                    }

                    if (_showDebugInfo)
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine(">Get Payment object from result");
                        sb.AppendLine(string.Format(@"Paypal.intent={0}", payment.intent));
                        sb.AppendLine(string.Format(@"Paypal.payer.status={0}", payment.payer.status));
                        sb.AppendLine(string.Format(@"Paypal.state={0}", payment.state));
                        sb.AppendLine(string.Format(@"Paypal.payer.payment_method={0}", payment.payer.payment_method));
                        sb.AppendLine(string.Format(@"Paypal.orderTotal={0}", result.OrderTotal));
                        sb.AppendLine(string.Format(@"Paypal.orderSubtotal={0}", result.OrderSubTotal));
                        sb.AppendLine(string.Format(@"Paypal.currency={0}", currencyCode));
                        sb.AppendLine(string.Format(@"Paypal.OrderGUID(invoice_number)={0}", result.OrderGuid));
                        sb.AppendLine(string.Format(@"Paypal.Email={0}", result.Email));

                        await LogMessage(sb.ToString());
                    }
                }
                else
                {
                    // An executed payment without a related resource is reported as a failure.
                    result.AddError("Failed to execute PayPal transaction.");
                }
            }
            catch (PayPal.PayPalException ex)
            {
                await LogMessage(string.Format(@"•PayPalException:{0}", ex.InnerException != null ? ex.InnerException.Message : ex.Message));

                // Here only a ConnectionException thrown directly is parsed. When it is wrapped as
                // an inner exception, only the plain message is added below.
                if (ex is ConnectionException exConnection)
                {
                    var authorizationError = JsonFormatter.ConvertFromJson<Error>(exConnection.Response);

                    if (authorizationError != null)
                    {
                        result.AddError(string.Format(@"Message:{0},Name:{1}.", authorizationError.message, authorizationError.name));
                        if (authorizationError.details != null)
                        {
                            authorizationError.details.ForEach(x =>
                            {
                                result.AddError(string.Format(@"{0}:{1}", x.field, x.issue));
                            });
                        }
                    }
                }

                if (result.Success)
                {
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }
            }
            catch (Exception ex)
            {
                await LogMessage(string.Format(@"•Exception:{0}", ex.Message));
                result.AddError(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Refunds the specified refund payment request.
        /// </summary>
        /// <param name="refundPaymentRequest">The refund payment request.</param>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            // Order.StoreId picks the settings. This runs before the try, so an exception here
            // reaches the caller.
            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(refundPaymentRequest.Order.StoreId);
            var result = new Nop.Services.Payments.RefundPaymentResult();

            // Without a capture id there is nothing to refund, so a localized error is returned
            // without contacting PayPal.
            if (string.IsNullOrWhiteSpace(refundPaymentRequest.Order.CaptureTransactionId))
            {
                result.AddError(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandard.RefundNotAvailable"));
                return result;
            }
            try
            {
                //AP Context
                var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

                //get currency info
                var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
                // AmountToRefund is in the primary currency. With multi-currency support it is
                // converted to the currency stored on the order and optionally price-rounded, then
                // always rounded to two decimals. For example, 10.005 becomes 10.00 under the
                // default to-even rounding of Math.Round.
                var refundAmount = refundPaymentRequest.AmountToRefund;
                if (paypalPaymentSettings.SupportMultiCurrency)
                {
                    currency = await _currencyService.GetCurrencyByCodeAsync(refundPaymentRequest.Order.CustomerCurrencyCode);
                    refundAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(refundAmount, currency);

                    if (_shoppingCartSettings.RoundPricesDuringCalculation)
                    {
                        var priceCalculationService = EngineContext.Current.Resolve<IPriceCalculationService>();
                        refundAmount = await priceCalculationService.RoundPriceAsync(refundAmount, currency);
                    }
                }

                refundAmount = Math.Round(refundAmount, 2);

                var refund = new Refund()
                {
                    amount = new Amount()
                    {
                        total = refundAmount.ToString("F", CultureInfo.InvariantCulture),
                        currency = currency?.CurrencyCode
                    }
                };

                // Create refund for the sale (sale mode: the capture transaction id is the sale's id, as no authorization was made)
                if (string.IsNullOrEmpty(refundPaymentRequest.Order.AuthorizationTransactionId))
                {
                    // Sale mode: the refund targets the sale, and the sale is then fetched again
                    // so the status reflects the refund, such as refunded or partially_refunded.
                    Sale.Refund(apiContext, refundPaymentRequest.Order.CaptureTransactionId, refund);
                    result.NewPaymentStatus = GetPaymentStatus(Sale.Get(apiContext, refundPaymentRequest.Order.CaptureTransactionId).state);
                }
                else
                {
                    // When the order has an authorization id, the capture id refers to a capture
                    // made from that authorization, so the capture refund endpoint is used.
                    PayPal.Api.Capture.Refund(apiContext, refundPaymentRequest.Order.CaptureTransactionId, refund);

                    // Fetch the sale to get the status
                    var capture = PayPal.Api.Capture.Get(apiContext, refundPaymentRequest.Order.CaptureTransactionId);
                    result.NewPaymentStatus = GetPaymentStatus(capture.state);
                }
            }
            catch (PayPal.PayPalException ex)
            {
                // Only PayPal exceptions are caught here. Any other exception propagates to the
                // caller.
                if (ex is ConnectionException exConnection)
                {
                    var authorizationError = JsonFormatter.ConvertFromJson<Error>(exConnection.Response);

                    if (authorizationError != null)
                    {
                        result.AddError(string.Format(@"Message:{0},Name:{1}.", authorizationError.message, authorizationError.name));
                        if (authorizationError.details != null)
                        {
                            authorizationError.details.ForEach(x =>
                            {
                                result.AddError(string.Format(@"{0}:{1}", x.field, x.issue));
                            });
                        }
                    }
                }

                if (result.Success)
                {
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Captures the specified capture payment request.
        /// </summary>
        /// <param name="capturePaymentRequest">The capture payment request.</param>
        public async Task<CapturePaymentResult> CaptureAsync(Nop.Services.Payments.CapturePaymentRequest capturePaymentRequest)
        {
            var result = new Nop.Services.Payments.CapturePaymentResult();
            var order = capturePaymentRequest.Order;
            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(order.StoreId);

            try
            {
                //AP Context
                var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

                // The authorization is fetched by the order's stored AuthorizationTransactionId,
                // and the capture is made on the fetched object.
                var authorization = Authorization.Get(apiContext, order.AuthorizationTransactionId);

                //get currency info
                var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
                // The whole order total is captured. With multi-currency support it is converted
                // to the order's stored currency and price-rounded when that setting is on.
                var orderTotal = capturePaymentRequest.Order.OrderTotal;
                if (paypalPaymentSettings.SupportMultiCurrency)
                {
                    currency = await _currencyService.GetCurrencyByCodeAsync(capturePaymentRequest.Order.CustomerCurrencyCode);
                    orderTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotal, currency);

                    if (_shoppingCartSettings.RoundPricesDuringCalculation)
                    {
                        var priceCalculationService = EngineContext.Current.Resolve<IPriceCalculationService>();
                        orderTotal = await priceCalculationService.RoundPriceAsync(orderTotal, currency);
                    }
                }

                // is_final_capture marks this as the last capture on the authorization. The amount
                // is formatted "F" with the invariant culture.
                var capture = new PayPal.Api.Capture()
                {
                    amount = new Amount()
                    {
                        total = orderTotal.ToString("F", CultureInfo.InvariantCulture),
                        currency = currency?.CurrencyCode
                    },
                    is_final_capture = true
                };
                // The created capture replaces the request object in the same variable. Its id and
                // state fill the result.
                capture = authorization.Capture(apiContext, capture);

                result.CaptureTransactionId = capture.id;
                result.CaptureTransactionResult = capture.state;
                result.NewPaymentStatus = GetPaymentStatus(capture.state);
            }
            catch (PayPal.PayPalException ex)
            {
                // Only PayPal exceptions are caught. Any other exception propagates to the caller.
                if (ex is ConnectionException exConnection)
                {
                    var authorizationError = JsonFormatter.ConvertFromJson<Error>(exConnection.Response);

                    if (authorizationError != null)
                    {
                        result.AddError(string.Format(@"Message:{0},Name:{1}.", authorizationError.message, authorizationError.name));
                        if (authorizationError.details != null)
                        {
                            authorizationError.details.ForEach(x =>
                            {
                                result.AddError(string.Format(@"{0}:{1}", x.field, x.issue));
                            });
                        }
                    }
                }

                if (result.Success)
                {
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }
            }

            return result;
        }


        /// <summary>
        /// Gets the payment details for a specific paypal transaction
        /// </summary>
        /// <param name="paymentId">The payment id.</param>
        public async Task<PayPalPaymentResult> GetPaymentAsync(int storeId, string paymentId)
        {
            var result = new PayPalPaymentResult();

            // A blank id throws before any settings load or PayPal call.
            if (string.IsNullOrWhiteSpace(paymentId))
            {
                throw new Exception("GetPayment: PayPal Transaction Id is required.");
            }

            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(storeId);

            try
            {
                //AP Context
                var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

                //Get Payment object from result
                var resultPayment = Payment.Get(apiContext, paymentId);

                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"Get resultPayment.Id: {0}", resultPayment.ConvertToJson()));
                }

				// Totals start at zero and stay zero when the payment has no transactions or no
				// amount.
				result.OrderTotal = decimal.Zero;
				result.OrderSubTotal = decimal.Zero;

                string currencyCode = "";

                // The variable named authorization holds the first transaction. Its amount and
                // invoice_number supply the total, subtotal, currency and order GUID.
                if (resultPayment.transactions != null && resultPayment.transactions.Any())
                {
                    var authorization = resultPayment.transactions[0];

                    if (authorization.amount != null)
                    {
                        currencyCode = authorization.amount.currency;

                        if (decimal.TryParse(authorization.amount.total, NumberStyles.Any, CultureInfo.InvariantCulture, out var payPalOrderTotal))
                        {
                            result.OrderTotal = payPalOrderTotal;
                        }

                        if (authorization.amount.details != null && decimal.TryParse(authorization.amount.details.subtotal, NumberStyles.Any, CultureInfo.InvariantCulture, out var orderSubtotal))
                        {
                            result.OrderSubTotal = orderSubtotal;
                        }
                    }

                    //get order guid
                    if (!string.IsNullOrWhiteSpace(authorization.invoice_number) && Guid.TryParse(authorization.invoice_number, out var orderGuid))
                    {
                        // Filled only when invoice_number parses as a GUID, as CreatePaymentAsync
                        // sets it.
                        result.OrderGuid = orderGuid;
                    }

                    if (_showDebugInfo)
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine(">Payment");
                        sb.AppendLine(string.Format(@"Paypal.intent={0}", resultPayment.intent));
                        // payer is dereferenced only when debug logging is on.
                        sb.AppendLine(string.Format(@"Paypal.payer.status={0}", resultPayment.payer.status));
                        sb.AppendLine(string.Format(@"Paypal.state={0}", resultPayment.state));
                        sb.AppendLine(string.Format(@"Paypal.payer.payment_method={0}", resultPayment.payer.payment_method));
                        sb.AppendLine(string.Format(@"Paypal.orderTotal={0}", result.OrderTotal));
                        sb.AppendLine(string.Format(@"Paypal.orderSubtotal={0}", result.OrderSubTotal));
                        sb.AppendLine(string.Format(@"Paypal.currency={0}", currencyCode));
                        sb.AppendLine(string.Format(@"Paypal.OrderGUID(invoice_number)={0}", result.OrderGuid));
                        await LogMessage(sb.ToString());
                    }
                }
            }
            catch (PayPal.PayPalException ex)
            {
                // The exception is always handed to LogMessage, which still writes only in debug
                // mode.
                await LogMessage(string.Format(@"Exception:{0}", ex.InnerException != null ? ex.InnerException.Message : ex.Message));

                if (ex is ConnectionException exConnection)
                {
                    var authorizationError = JsonFormatter.ConvertFromJson<Error>(exConnection.Response);

                    if (authorizationError != null)
                    {
                        result.AddError(string.Format(@"Message:{0},Name:{1}.", authorizationError.message, authorizationError.name));
                        if (authorizationError.details != null)
                        {
                            authorizationError.details.ForEach(x =>
                            {
                                result.AddError(string.Format(@"{0}:{1}", x.field, x.issue));
                            });
                        }
                    }
                }

                if (result.Success)
                {
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }

            }
            catch (Exception ex)
            {
                await LogMessage(string.Format(@"Exception:{0}", ex.Message));
                result.AddError(ex.Message);
            }

            return result;
        }

        #endregion

        #region Recurring payments


        /// <summary>
        /// Creates the recurring payment
        /// </summary>
        /// <param name="processPaymentRequest">The payment request.</param>
        public async Task<PayPalPaymentResult> CreateRecurringPaymentAsync(PayPalPaymentRequest processPaymentRequest)
        {
            var result = new PayPalPaymentResult();

            // The order GUID names the billing plan and appears in the return URL. The agreement
            // description carries it too, and ExecuteBillingAgreementAsync reads it back from the
            // description and the plan name.
            result.OrderGuid = processPaymentRequest.OrderGuid;
            //get customer info
            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            if (customer == null)
                throw new Exception("Customer cannot be loaded");

            //get store info
            var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId);
            if (store == null)
                throw new Exception("Store cannot be loaded");

            //get currency info
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            //get cart info
            var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            // Customer, store and cart are checked before the try, so these failures throw to the
            // caller.
            if (!shoppingCart.Any())
                throw new Exception("Cart is empty");

            //get paypal setting info
            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(processPaymentRequest.StoreId);
            if (paypalPaymentSettings.SupportMultiCurrency)
            {
                currency = await _workContext.GetWorkingCurrencyAsync();
            }

            // A webhook id must be configured, and its absence returns an error before any PayPal
            // call. Inside the try, Webhook.Get checks it exists, and an unknown id throws into
            // the catch.
            if (string.IsNullOrEmpty(paypalPaymentSettings.WebhookId))
            {
                result.AddError("Missing webhook id");
                return result;
            }

            if (_showDebugInfo)
            {
                await LogMessage(string.Format(@"•Create Recurring Payment.."));
            }

            try
            {
                //apiContext
                var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

                //make sure webhook id exists
                Webhook.Get(apiContext, paypalPaymentSettings.WebhookId);

                // Same once-per-store web profile creation as in CreatePaymentAsync.
                if (string.IsNullOrWhiteSpace(paypalPaymentSettings.WebProfileId))
                {
                    await SetupWebExperienceProfileAsync(apiContext, paypalPaymentSettings, processPaymentRequest.StoreId);
                }

                //commodities
                var items = await GetItemsAsync(shoppingCart, customer, processPaymentRequest.StoreId, currency);

                //get transaction amount info
                await GetAmountDetailsAsync(customer, processPaymentRequest, shoppingCart, items, currency, paypalPaymentSettings.SupportMultiCurrency);

                // Items are always built here, and the amount details are used only for their side
                // effect. GetAmountDetailsAsync rounds, and in multi-currency mode converts,
                // processPaymentRequest.OrderTotal, which becomes both the setup fee and the
                // regular amount.
                result.OrderTotal = processPaymentRequest.OrderTotal;

                var shippingAddress = await GetEffectivePayPalAddress(customer.ShippingAddressId, customer.BillingAddressId);
                var billingAddress = await GetEffectivePayPalAddress(customer.BillingAddressId, customer.ShippingAddressId);

                if (billingAddress != null)
                {
                    // When the billing country cannot be resolved, the shipping address is used
                    // for billing. Billing becomes null if no shipping address was found.
                    if (string.IsNullOrWhiteSpace(await GetTwoLetterIsoCode(billingAddress)))
                    {
                        billingAddress = shippingAddress;
                    }
                }

                // Email and names are read before the shipping override below, so they come from
                // the billing and shipping pair as found.
                var email = billingAddress?.Email;
                var first_name = billingAddress?.FirstName;
                var last_name = billingAddress?.LastName;
                if (string.IsNullOrWhiteSpace(email)) email = shippingAddress?.Email;
                if (string.IsNullOrWhiteSpace(first_name)) first_name = shippingAddress?.FirstName;
                if (string.IsNullOrWhiteSpace(last_name)) last_name = shippingAddress?.LastName;

                if (!await _shoppingCartService.ShoppingCartRequiresShippingAsync(shoppingCart))
                {
                    shippingAddress = billingAddress;
                }

                var store_location = _webHelper.GetStoreLocation(store.SslEnabled);
                // The return URL carries the order GUID in its path; the cancel URL has none.
                var return_url = store_location + "Plugins/PaymentPayPalStandardPro/Recurring/" + result.OrderGuid.ToString();
                var cancel_url = store_location + "Plugins/PaymentPayPalStandardPro/Recurring/";

                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"[store_location][{0}][return_url]{1}[cancel_url]{2}",
                                store_location, return_url, cancel_url));
                }

                // A FIXED plan charges the order total once as a setup fee and again on each
                // regular cycle, so the buyer pays the setup fee plus one amount per regular
                // cycle.
                var payPalPlan = new Plan()
                {
                    //name:     The name of the resource
                    //description:      The description of the resource.
                    name = result.OrderGuid.ToString(),
                    description = string.Format(@"Recurring payment for order #{0}", result.OrderGuid),
                    //type:     The type of plan. Value allowed are : 1) FIXED: Set for a fixed billing cycle; 2) INFINITE: Set for an indefinite billing cycle.
                    type = "FIXED",
                    //Create the billing Plan
                    merchant_preferences = new MerchantPreferences()
                    {
                        //return_url: When the user accepts a plan, they are redirected to this endpoint. For the transaction to be processed, you must execute the agreement.
                        //cancel_url: When the user doesn't accept a plan, they are redirected to this endpoint.
                        return_url = return_url,
                        cancel_url = cancel_url,
                        auto_bill_amount = "YES",
                        setup_fee = new PayPal.Api.Currency()
                        {
                            currency = currency != null ? currency.CurrencyCode : null,
                            value = result.OrderTotal.ToString("F", CultureInfo.InvariantCulture)
                        }
                    },
                    payment_definitions = new List<PaymentDefinition>() { new PaymentDefinition()
                    {
                        // frequency is the period name without its trailing s, so Days, Weeks,
                        // Months and Years become Day, Week, Month and Year. cycles is
                        // RecurringTotalCycles minus 1: 12 total cycles gives "11" regular
                        // payments after the setup fee.
                        name = "Regular payment definition",
                        type = "REGULAR",
                        frequency = processPaymentRequest.RecurringCyclePeriod.ToString().TrimEnd('s'),
                        frequency_interval = processPaymentRequest.RecurringCycleLength.ToString(),
                        cycles = (processPaymentRequest.RecurringTotalCycles - 1).ToString(),
                        amount = new PayPal.Api.Currency()
                        {
                            currency = currency != null ? currency.CurrencyCode : null,
                            value = result.OrderTotal.ToString("F", CultureInfo.InvariantCulture)
                        }
                    }}
                };

                //insert plan into paypal
                var billingPlan = payPalPlan.Create(apiContext);
                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"•Plan created:{0}", billingPlan.ConvertToJson()));
                }

                //update plan status to active
                var patchRequest = new PatchRequest()
                {
                    new Patch() {
                        // The new plan is switched to ACTIVE with one replace patch at the root
                        // path before the agreement refers to it by id.
                        op = "replace",
                        path = "/",
                        value = new Plan()
                        {
                            state = "ACTIVE"
                        }
                    }
                };
                // The update's outcome is not read; a failure throws into the catch. The agreement
                // built next starts one cycle from now through GetStartDate and stores the order
                // GUID as its description.
                billingPlan.Update(apiContext, patchRequest);

                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"Plan patch:{0}", patchRequest.ConvertToJson()));
                }

                //create subscription based on plan
                //Create Agreement
                var agreement = new Agreement()
                {
                    //name:        The name of the resource.
                    //description:        The description of the resource.
                    name = string.Format("Recurring payment for order #{0}", processPaymentRequest.OrderGuid),
                    description = processPaymentRequest.OrderGuid.ToString(),
                    start_date = GetStartDate(processPaymentRequest.RecurringCyclePeriod, processPaymentRequest.RecurringCycleLength),
                    //payer: The payer value object.
                    payer = new Payer()
                    {
                        payment_method = "paypal",
                        payer_info = new PayerInfo()
                        {
                            billing_address = billingAddress != null ? new PayPal.Api.Address()
                            {
                                country_code = await GetTwoLetterIsoCode(billingAddress),
                                state = await GetStateProvinceStr(billingAddress),
                                city = ParseValue(billingAddress.City, 100),
                                line1 = ParseValue(billingAddress.Address1, 100),
                                line2 = ParseValue(billingAddress.Address2, 100),
                                phone = await ParsePhoneValue(billingAddress.PhoneNumber),
                                postal_code = billingAddress.ZipPostalCode
                            } : null,
                            email = email,
                            first_name = ParseValue(first_name, 100),
                            last_name = ParseValue(last_name, 100)
                        }
                    },
                    //shipping_address: The shipping address resource. or null
                    shipping_address = shippingAddress != null ? new ShippingAddress()
                    {
                        country_code = await GetTwoLetterIsoCode(shippingAddress),
                        state = await GetStateProvinceStr(shippingAddress),
                        city = ParseValue(shippingAddress.City, 100),
                        line1 = ParseValue(shippingAddress.Address1, 100),
                        line2 = ParseValue(shippingAddress.Address2, 100),
                        phone = await ParsePhoneValue(shippingAddress.PhoneNumber),
                        postal_code = shippingAddress.ZipPostalCode
                    } : null,
                    plan = new Plan() { id = billingPlan.id } //Default created plan and set it's id
                };

                //calls create method on agreement and finaly the agreenebt is created
                var subscription = agreement.Create(apiContext);

                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"•Subscription created:{0}", subscription.ConvertToJson()));
                }

                // The buyer must approve the agreement at ApprovalUrl. Token identifies it for
                // ExecuteBillingAgreementAsync.
                result.ApprovalUrl = subscription.GetApprovalUrl(false);
                result.Token = subscription.token;

                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"ApprovalUrl=[{0}];Token=[{1}]", result.ApprovalUrl, result.Token));
                }
            }
            catch (PayPal.PayPalException ex)
            {
                // As in CreatePaymentAsync, the connection exception is looked for both as the
                // thrown exception and as its inner exception.
                PayPal.ConnectionException connExp = null;
                if (ex is PayPal.ConnectionException)
                {
                    connExp = ex as PayPal.ConnectionException;
                }
                else if (ex.InnerException is PayPal.ConnectionException)
                {
                    connExp = ex.InnerException as PayPal.ConnectionException;
                }

                if (connExp != null)
                {
                    if (_showDebugInfo)
                    {
                        await LogMessage(string.Format(@"•ConnectionException: {0}", connExp.Response));
                    }

                    var authorizationError = JsonFormatter.ConvertFromJson<Error>(connExp.Response);

                    if (authorizationError != null)
                    {
                        result.AddError(string.Format(@"Message:{0},Name:{1}.", authorizationError.message, authorizationError.name));
                        if (authorizationError.details != null)
                        {
                            authorizationError.details.ForEach(x =>
                            {
                                result.AddError(string.Format(@"{0}:{1}", x.field, x.issue));
                            });
                        }
                    }
                }

                if (result.Success)
                {
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }

                if (_showDebugInfo)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(string.Format(@">Creation errors"));
                    foreach (var itemErr in result.Errors)
                    {
                        sb.AppendLine(string.Format(@"-error:[{0}]", itemErr));
                    }
                    await LogMessage(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                await LogMessage(string.Format(@"•Exception: {0}", ex.Message));
                result.AddError(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Executes the recurring payment, when the buyers come back to store
        /// </summary>
        /// <param name="processPaymentRequest">The process payment request.</param>
        public async Task<PayPalPaymentResult> ExecuteBillingAgreementAsync(PayPalPaymentRequest processPaymentRequest)
        {
            var result = new PayPalPaymentResult();

            // The token is checked first. Customer and store are then loaded and throw if missing,
            // although neither is used further.
            if (string.IsNullOrWhiteSpace(processPaymentRequest.Token))
            {
                throw new Exception("Required paypal token");
            }

            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            if (customer == null)
                throw new Exception("Customer cannot be loaded");

            var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId);
            if (store == null)
                throw new Exception("Store cannot be loaded");

            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(processPaymentRequest.StoreId);

            try
            {
                //AP Context
                var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

                var agreementTransaction = new Agreement
                {
                    token = processPaymentRequest.Token
                };

                // Execute turns the approved token into an agreement. agreement_details and payer
                // are dereferenced without null checks, so missing data surfaces as an error from
                // the general catch.
                var executedAgreement = agreementTransaction.Execute(apiContext);

                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"•Execute Subscription Id: {0}", executedAgreement.ConvertToJson()));
                }

                // Before any payment has been made, a non-zero outstanding balance is billed right
                // away.
                if (string.IsNullOrEmpty(executedAgreement.agreement_details.last_payment_date))
                {
                    //Get details of the subscription
                    var outstanding_balance = executedAgreement.agreement_details.outstanding_balance;

                    if (_showDebugInfo)
                    {
                        await LogMessage(string.Format(@"•outstanding_balance: {0}", outstanding_balance.ConvertToJson()));
                    }

                    // The comparison is an exact string match against "0.0". The billed amount is
                    // the outstanding balance object itself.
                    if (!outstanding_balance.value.Equals("0.0"))
                    {
                        //Bill the balance on user's email address
                        executedAgreement.BillBalance(apiContext, new AgreementStateDescriptor()
                        {
                            amount = outstanding_balance
                        });
                    }
                }

                if (_showDebugInfo)
                {
                    await LogMessage("•Subscription Billed");
                }

                // The agreement id is stored as the subscription id, which
                // CancelRecurringPaymentAsync later uses to fetch and cancel it.
                result.SubscriptionTransactionId = executedAgreement.id;
                result.OrderTotal = decimal.Zero;
                result.Email = executedAgreement.payer.payer_info.email;

                //get order guid
                if (!string.IsNullOrWhiteSpace(executedAgreement.description) && Guid.TryParse(executedAgreement.description, out var orderGuid))
                {
                    // The description carries the order GUID set when the agreement was created.
                    // The plan name read below overrides it when it also parses as a GUID.
                    result.OrderGuid = orderGuid;
                }

                if (_showDebugInfo)
                {
                    await LogMessage("•Checking exec. subscription info");
                }

                // The total comes from the first payment definition's amount, the per-cycle value
                // that CreateRecurringPaymentAsync set equal to the order total. It stays zero
                // when the plan or its definitions are missing.
                result.OrderTotal = decimal.Zero;
                if (executedAgreement.plan != null
                    && executedAgreement.plan.payment_definitions != null
                    && executedAgreement.plan.payment_definitions.Any())
                {
                    if (_showDebugInfo)
                    {
                        await LogMessage(@"│-Plan");
                    }

                    //if one plan, than the payment_definitions.amount = order total
                    //if multi money value, than the plan.merchant_preferences.setup_fee = order total
                    var paymentDefinition = executedAgreement.plan.payment_definitions[0];

                    if (paymentDefinition.amount != null && decimal.TryParse(paymentDefinition.amount.value, NumberStyles.Any, CultureInfo.InvariantCulture, out var orderTotal))
                    {
                        result.OrderTotal = orderTotal;
                    }

                    if (!string.IsNullOrWhiteSpace(executedAgreement.plan.name))
                    {
                        // The plan was named with the order GUID when it was created.
                        if (Guid.TryParse(executedAgreement.plan.name, out var orderGuidCustom))
                        {
                            result.OrderGuid = orderGuidCustom;
                        }
                    }

                    if (_showDebugInfo)
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine(">Agreement");
                        sb.AppendLine(string.Format(@"│Id: {0}", executedAgreement.id));
                        sb.AppendLine(string.Format(@"│TotalAmount: {0}", result.OrderTotal));
                        sb.AppendLine(string.Format(@"│OrderGuid(name): {0}", result.OrderGuid));
                        await LogMessage(sb.ToString());
                    }

                }
            }
            catch (PayPal.PayPalException ex)
            {
                if (_showDebugInfo)
                {
                    await LogMessage(string.Format(@"•PayPalException: {0}, InnerException:{1}, StackTrace：{2}", ex.Message, ex.InnerException?.Message, ex.StackTrace));
                }

                //InnerException: ConnectionException
                PayPal.ConnectionException connExp = null;
                // The connection exception is looked for both as the thrown exception and as its
                // inner exception.
                if (ex is PayPal.ConnectionException)
                {
                    connExp = ex as PayPal.ConnectionException;
                }
                else if (ex.InnerException is PayPal.ConnectionException)
                {
                    connExp = ex.InnerException as PayPal.ConnectionException;
                }

                if (connExp != null)
                {
                    if (_showDebugInfo)
                    {
                        await LogMessage(string.Format(@"•ConnectionException:{0}", connExp.Response));
                    }

                    var authorizationError = JsonFormatter.ConvertFromJson<Error>(connExp.Response);

                    if (authorizationError != null)
                    {
                        result.AddError(string.Format(@"Message:{0},Name:{1}", authorizationError.message, authorizationError.name));
                        if (authorizationError.details != null)
                        {
                            authorizationError.details.ForEach(x =>
                            {
                                result.AddError(string.Format(@"{0}:{1}", x.field, x.issue));
                            });
                        }
                    }

                    if (_showDebugInfo)
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine(string.Format(@">Creation errors"));
                        foreach (var itemErr in result.Errors)
                        {
                            sb.AppendLine(string.Format(@"-error:[{0}]", itemErr));
                        }
                        await LogMessage(sb.ToString());
                    }
                }

                // If nothing was parsed above, the inner exception message, or the outer one,
                // becomes the only error.
                if (result.Success)
                {
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }
            }
            catch (Exception ex)
            {
                await LogMessage(string.Format(@"•Exception:{0}", ex.Message));
                result.AddError(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Cancels the recurring payment.
        /// </summary>
        /// <param name="cancelPaymentRequest">The cancel payment request.</param>
        public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(Nop.Services.Payments.CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            var result = new Nop.Services.Payments.CancelRecurringPaymentResult();

            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(cancelPaymentRequest.Order.StoreId);

            // Debug output lists the order id and all stored transaction ids before the call.
            if (_showDebugInfo)
            {
                await LogMessage(string.Format(@"•CancelRecurringPaymentAsync > OrderId:{0}/SubscribeId:{1}/Auth:{2}/Capture:{3}"
                    , cancelPaymentRequest.Order.Id, cancelPaymentRequest.Order.SubscriptionTransactionId
                    , cancelPaymentRequest.Order.AuthorizationTransactionId, cancelPaymentRequest.Order.CaptureTransactionId));
            }

            // The agreement is fetched by the order's SubscriptionTransactionId and cancelled with
            // a note naming the order GUID. No status is set on the result when the call succeeds.
            try
            {
                //AP Context
                var apiContext = PaypalHelper.GetApiContext(paypalPaymentSettings);

                //get Subscription Id
                var agreementDetails = Agreement.Get(apiContext, cancelPaymentRequest.Order.SubscriptionTransactionId);

                //state descriptor
                var stateDescriptor = new AgreementStateDescriptor()
                {
                    note = $"Recurring payment for order #{cancelPaymentRequest.Order.OrderGuid} canceled"
                };

                //Cancel the subscription
                agreementDetails.Cancel(apiContext, stateDescriptor);
            }
            catch (PayPal.PayPalException ex)
            {
                // Only PayPal exceptions are caught. Any other exception propagates to the caller.
                if (ex is ConnectionException exConnection)
                {
                    var authorizationError = JsonFormatter.ConvertFromJson<Error>(exConnection.Response);

                    if (authorizationError != null)
                    {
                        result.AddError(string.Format(@"Message:{0},Name:{1}.", authorizationError.message, authorizationError.name));
                        if (authorizationError.details != null)
                        {
                            authorizationError.details.ForEach(x =>
                            {
                                result.AddError(string.Format(@"{0}:{1}", x.field, x.issue));
                            });
                        }
                    }
                }

                if (result.Success)
                {
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }
            }

            return result;
        }
        #endregion
    }
}
