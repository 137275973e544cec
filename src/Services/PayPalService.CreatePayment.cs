/*
 * Creates a PayPal checkout order for the customer's current cart and returns the buyer's approval
 * link and the PayPal order id in a PayPalPaymentResult. Customer, store, cart and settings are
 * loaded first, outside the try block, so a missing customer, store or cart reaches the caller as
 * an exception. Everything after that runs inside the try block: line items, amount breakdown,
 * addresses and payer are assembled into a CreateOrderRequest, which is posted to the checkout
 * orders path. Any failure from that point on is recorded in the result's Errors instead of being
 * thrown. Debug logging depends on the showDebugInfo field, and the API client uses the
 * zendatraLogger field, both shared with the rest of the partial class.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Http.Extensions;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Finance;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Services;

/// <summary>
/// Represents the PayPal service
/// </summary>
public partial class PayPalService : IPayPalService
{
    #region Methods

    /// <summary>
    /// Process payment by using PayPal
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <returns>The asynchronous task whose result contains the PayPal Standard process payment result</returns>
    public async Task<PayPalPaymentResult> CreatePaymentAsync(PayPalPaymentRequest processPaymentRequest)
    {
        // OrderGuid is set before anything can fail, so even an error result identifies the order;
        // it also becomes CustomId and the fallback InvoiceId.
        var paymentResult = new PayPalPaymentResult { OrderGuid = processPaymentRequest.OrderGuid };

        // This lookup and the store lookup throw rather than add an error, because they run before
        // the try block.
        var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId)
            ?? throw new Exception("Plugins.MelveVo.PayPalStandardPro.RetrieveCustomerError");

        var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId)
            ?? throw new Exception("Plugins.MelveVo.PayPalStandardPro.RetrieveStoreError");

        var primaryStoreCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        var cartItems = await _shoppingCartService.GetShoppingCartAsync(customer, Nop.Core.Domain.Orders.ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
        // An empty cart is accepted only when an existing order is being paid (OrderId greater
        // than zero); for a new order it throws.
        if (!cartItems.Any() && processPaymentRequest.OrderId == 0)
            throw new Exception("Plugins.MelveVo.PayPalStandardPro.RetrieveCustomerCartError");

        var paypalSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(processPaymentRequest.StoreId);

        // The working currency replaces the primary store currency only when multi-currency is
        // enabled. Currency can be null, which is why later code reads CurrencyCode with ?..
        var currency = primaryStoreCurrency;
        if (paypalSettings.SupportMultiCurrency)
            currency = await _workContext.GetWorkingCurrencyAsync();

        try
        {
            var apiClient = PaypalHelper.GetApiClient(paypalSettings, zendatraLogger);

            var productItems = new List<OrderItem>();
            // Individual cart lines are sent only when neither IgnoreOrderItems nor
            // SupportMultiCurrency is set; otherwise the list stays empty here and may get a
            // single summary line below.
            if (!paypalSettings.IgnoreOrderItems && !paypalSettings.SupportMultiCurrency)
                productItems = await GetItemsAsync(cartItems, customer, processPaymentRequest.StoreId, currency);

            // The breakdown from GetAmountDetailsAsync carries ItemTotal as a formatted string,
            // which is why it is parsed with the invariant culture below.
            var amountDetails = await GetAmountDetailsAsync(customer, processPaymentRequest, cartItems, productItems, currency, paypalSettings.SupportMultiCurrency);
            //items that aren't included to the order subtotal amount (e.g. order total rounding)
            if (paypalSettings.IgnoreOrderItems || paypalSettings.SupportMultiCurrency)
            {
                // Without itemised lines, one placeholder item with quantity 1 carries the whole
                // item total, so the items still add up to the breakdown. For example, an
                // ItemTotal of "25.00" becomes one item at 25.00 × 1. A zero total adds nothing,
                // and Items is then sent as null.
                if (decimal.Parse(amountDetails.ItemTotal.Value, CultureInfo.InvariantCulture) > decimal.Zero)
                {
                    productItems.Add(new OrderItem
                    {
                        Name = "Plugins.MelveVo.PayPalStandardPro.OrderNotIncludedItems",
                        UnitAmount = new Money { CurrencyCode = currency?.CurrencyCode, Value = amountDetails.ItemTotal.Value },
                        Quantity = "1"
                    });
                }
            }

            // The request total is copied as is; unlike CreateRecurringPaymentAsync, no
            // ConvertAmountForPaymentAsync call is made here.
            paymentResult.OrderTotal = processPaymentRequest.OrderTotal;
            paymentResult.CurrencyCode = currency?.CurrencyCode;

            // Each lookup is given its own address id first and the other id second.
            var shippingAddress = await GetShipAddressAsync(customer.ShippingAddressId, customer.BillingAddressId);
            var billingAddress = await GetShipAddressAsync(customer.BillingAddressId, customer.ShippingAddressId);
            // When nothing needs shipping, the billing address stands in for shipping. This swap
            // happens before the billing country check below.
            if (!await _shoppingCartService.ShoppingCartRequiresShippingAsync(cartItems))
                shippingAddress = billingAddress;

            if (billingAddress is not null)
            {
                // A billing address whose country code cannot be resolved is replaced by the
                // shipping address. Addresses without a country code are dropped from the request
                // further down.
                var billingCountryCode = await GetShippingCountryCodeAsync(billingAddress);
                if (string.IsNullOrWhiteSpace(billingCountryCode) && shippingAddress is not null)
                    billingAddress = shippingAddress;
            }

            var payerEmail = default(string);
            var payerFirstName = default(string);
            var payerLastName = default(string);

            if (billingAddress is not null)
            {
                payerEmail = billingAddress.Email;
                payerFirstName = billingAddress.FirstName;
                payerLastName = billingAddress.LastName;
            }

            // Each payer field falls back to the shipping address on its own when it is blank or
            // whitespace, so the email and the name may come from different addresses.
            if (string.IsNullOrWhiteSpace(payerEmail))
                payerEmail = shippingAddress?.Email;
            if (string.IsNullOrWhiteSpace(payerFirstName))
                payerFirstName = shippingAddress?.FirstName;
            if (string.IsNullOrWhiteSpace(payerLastName))
                payerLastName = shippingAddress?.LastName;

            if (showDebugInfo)
                await LogDebugAsync("Plugins.MelveVo.PayPalStandardPro.CreateOrderAddressLog");

            // City and address lines are cut to 100 characters, and the postal code is trimmed,
            // with null becoming an empty string. The same mapping is applied to the billing
            // address next.
            AddressPortable shippingDetail = shippingAddress is null ? null : new()
            {
                CountryCode = await GetShippingCountryCodeAsync(shippingAddress),
                AdminArea1 = await GetStateProvinceCodeAsync(shippingAddress),
                AdminArea2 = TruncateField(shippingAddress.City, 100),
                AddressLine1 = TruncateField(shippingAddress.Address1, 100),
                AddressLine2 = TruncateField(shippingAddress.Address2, 100),
                PostalCode = (shippingAddress.ZipPostalCode ?? "").Trim()
            };

            AddressPortable billingDetails = billingAddress is null ? null : new()
            {
                CountryCode = await GetShippingCountryCodeAsync(billingAddress),
                AdminArea1 = await GetStateProvinceCodeAsync(billingAddress),
                AdminArea2 = TruncateField(billingAddress.City, 100),
                AddressLine1 = TruncateField(billingAddress.Address1, 100),
                AddressLine2 = TruncateField(billingAddress.Address2, 100),
                PostalCode = (billingAddress.ZipPostalCode ?? "").Trim()
            };

            // An address whose country code is null or empty is discarded entirely, so Shipping
            // and Payer.Address are left out rather than sent without a country.
            if (string.IsNullOrEmpty(shippingDetail?.CountryCode))
                shippingDetail = null;

            if (string.IsNullOrEmpty(billingDetails?.CountryCode))
                billingDetails = null;

            // Return and cancel URLs are built from the store location, with SSL following the
            // store's setting; the return URL carries no order identifier.
            var baseUrl = _webHelper.GetStoreLocation(store.SslEnabled);
            var returnUrl = baseUrl + PayPalStandardProDefaults.ConfirmOrderPath;
            var cancelUrl = baseUrl + PayPalStandardProDefaults.CancelOrderPath;

            var currencyCode = currency?.CurrencyCode;
            // InvoiceId defaults to the order guid. For an existing order it becomes the prefix
            // plus the custom number, e.g. custom number 1042 gives "PPSP-1042". If the order is
            // not found, the guid is kept.
            var invoiceId = paymentResult.OrderGuid.ToString();
            if (processPaymentRequest.OrderId > 0)
            {
                var order = await _orderService.GetOrderByIdAsync(processPaymentRequest.OrderId);
                if (order is not null)
                    invoiceId = $"{PayPalStandardProDefaults.InvoicePrefix}-{order.CustomOrderNumber}";
            }

            // Intent is AUTHORIZE only for the Authorize transact mode; every other mode captures
            // immediately.
            var orderData = new CreateOrderRequest
            {
                Intent = paypalSettings.TransactMode == Domain.TransactMode.Authorize ? "AUTHORIZE" : "CAPTURE",
                PurchaseUnits =
                [
                    new PurchaseUnit
                    {
                        // The value is the request total formatted for the currency code;
                        // Breakdown is the object computed above.
                        Amount = new AmountWithBreakdown
                        {
                            CurrencyCode = currencyCode,
                            Value = PaypalHelper.FormatAmount(paymentResult.OrderTotal, currencyCode),
                            Breakdown = amountDetails
                        },
                        Items = productItems.Any() ? productItems : null,
                        Shipping = shippingDetail is null ? null : new ShippingDetail
                            {
                                Name = new ShippingName { FullName = TruncateField(string.Format("{0} {1}", shippingAddress?.FirstName, shippingAddress?.LastName), 100) },
                                Address = shippingDetail
                            },
                        InvoiceId = invoiceId,
                        CustomId = paymentResult.OrderGuid.ToString(),
                        Description = !string.IsNullOrWhiteSpace(paypalSettings.DescriptionTransaction)
                            ? TruncateField(paypalSettings.DescriptionTransaction, 127)
                            : $"{store.Name} - {primaryStoreCurrency?.CurrencyCode}"
                    }
                ],
                ApplicationContext = new ApplicationContext
                {
                    ReturnUrl = returnUrl,
                    CancelUrl = cancelUrl,
                    UserAction = "PAY_NOW"
                },
                Payer = payerEmail is null && payerFirstName is null && billingDetails is null ? null : new OrderPayer
                {
                    EmailAddress = payerEmail,
                    Name = payerFirstName is null && payerLastName is null ? null : new PayerName
                    {
                        GivenName = TruncateField(payerFirstName, 100),
                        Surname = TruncateField(payerLastName, 100)
                    },
                    Address = billingDetails
                }
            };

            if (showDebugInfo)
                await LogDebugAsync(string.Format("Plugins.MelveVo.PayPalStandardPro.CreateOrderLog: {0}",
                    JsonConvert.SerializeObject(orderData, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })));

            // The response is treated as possibly null; every read of it uses ?., so a null
            // response leaves ApprovalUrl and TransactionId null without an error.
            var response = await apiClient.PostAsync<CreateOrderResponse>(PayPalStandardProDefaults.CheckoutOrdersPath, orderData);

            if (showDebugInfo)
                await LogDebugAsync(string.Format("Plugins.MelveVo.PayPalStandardPro.CreateOrderResponseLog: {0}, {1}",
                    response?.Id, response?.Status));

            // The approval link is the href of the first link whose rel is "approve", compared
            // ignoring case. TransactionId holds the PayPal order id, not a capture id.
            paymentResult.ApprovalUrl = response?.Links?.FirstOrDefault(l => string.Equals(l.Rel, "approve", StringComparison.OrdinalIgnoreCase))?.Href;
            paymentResult.TransactionId = response?.Id;

            if (showDebugInfo)
                await LogDebugAsync(string.Format("Plugins.MelveVo.PayPalStandardPro.CreateOrderRedirect: {0}, {1}",
                    paymentResult.ApprovalUrl, paymentResult.TransactionId));
        }
        catch (PayPalV2Exception exception)
        {
            // PayPal API errors are turned into result errors by AddStatusMessages. This catch
            // must stay before the general Exception catch, or it would never be reached.
            AddStatusMessages(paymentResult, exception);

            if (showDebugInfo)
            {
                var errors = new StringBuilder();
                errors.AppendLine("Plugins.MelveVo.PayPalStandardPro.ApiResponseErrorsLog");

                foreach (var error in paymentResult.Errors)
                {
                    errors.AppendLine(string.Format("Plugins.MelveVo.PayPalStandardPro.ResponseDetailsLog: {0}", error));
                }

                await LogDebugAsync(errors.ToString());
            }
        }
        catch (Exception exception)
        {
            // Any other exception contributes only its own message to Errors; the full nested
            // message is logged only in debug mode.
            if (showDebugInfo)
                await LogDebugAsync($"Plugins.MelveVo.PayPalStandardPro.CreateOrderServiceLog{Environment.NewLine}{GetFullExceptionMessage(exception)}");

            paymentResult.AddError(exception.Message);
        }

        // The caller checks Success; a result without errors may still have a null ApprovalUrl if
        // PayPal returned no approve link.
        return paymentResult;
    }
    #endregion
}
