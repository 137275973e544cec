/*
 * Sets up a PayPal subscription for a recurring order in three API calls: a catalog product named
 * after the order guid, a billing plan, and a subscription on that plan. In the plan, the first
 * payment is charged as a setup fee and the regular cycle repeats the same amount. The method
 * returns the subscription's approval link and id. Customer, store and cart problems throw before
 * the try block. A missing webhook id or fewer than two total cycles returns an error without
 * contacting PayPal. Failures inside the try block go to Errors, and each call depends on the id
 * returned by the previous one.
 */
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Services
{
    /// <summary>
    /// PayPal standard payment service
    /// </summary>
    public partial class PayPalService : IPayPalService
    {
        /// <summary>
        /// Process subscriptions
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result information</returns>
        public async Task<PayPalPaymentResult> CreateRecurringPaymentAsync(PayPalPaymentRequest processPaymentRequest)
        {
            // OrderGuid is set first, so every result, including an early error, identifies the
            // order; it is also reused as the product name, plan name and subscription CustomId.
            var result = new PayPalPaymentResult
            {
                OrderGuid = processPaymentRequest.OrderGuid
            };

            //get customer
            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId)
                ?? throw new Exception("Customer is not set");

            //get store
            var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId)
                ?? throw new Exception("You can't make payment in not existing store");

            //get currency
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            //get cart items
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart,
                processPaymentRequest.StoreId);
            // As in CreatePaymentAsync, an empty cart is only allowed when OrderId refers to an
            // existing order.
            if (!cart.Any() && processPaymentRequest.OrderId == 0)
                throw new Exception("Shopping cart can't be empty");

            //validate settings
            var settings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(processPaymentRequest.StoreId);
            // The working currency is used only with multi-currency enabled; otherwise the primary
            // store currency, which may be null.
            var currency = settings.SupportMultiCurrency ? await _workContext.GetWorkingCurrencyAsync() : primaryCurrency;

            // Both guards return before the try block, so the result carries the error and no
            // PayPal request has been made.
            if (string.IsNullOrEmpty(settings.WebhookId))
            {
                result.AddError("Webhook ID is not set");
                return result;
            }

            // At least two cycles are required because the plan's regular cycles are the total
            // minus one; a total of 1 would give TotalCycles 0.
            if (processPaymentRequest.RecurringTotalCycles <= 1)
            {
                result.AddError("The \"RecurringTotalCycles\" property is not set for an entire subscription list");
                return result;
            }

            if (showDebugInfo)
                await LogDebugAsync("Using webhook for \"subscription\" payment mode. Using webhook will allow a recurring payment to function indefinitely in cases where the buyer's credit card expires after a subscription has been initiated which is the recommended implementation.");

            try
            {
                //get API client
                var apiClient = PaypalHelper.GetApiClient(settings, zendatraLogger);
                // Unlike CreatePaymentAsync, the total passes through ConvertAmountForPaymentAsync
                // with the currency and the multi-currency flag before formatting.
                result.OrderTotal = await ConvertAmountForPaymentAsync(processPaymentRequest.OrderTotal, currency, settings.SupportMultiCurrency);

                result.CurrencyCode = currency?.CurrencyCode;
                // One formatted string serves as both the regular fixed price and the setup fee,
                // so both charges are equal.
                var orderTotalStr = PaypalHelper.FormatAmount(result.OrderTotal, result.CurrencyCode);

                var webPath = _webHelper.GetStoreLocation(store.SslEnabled);
                // The return URL carries the order guid as a guid query value; the cancel URL
                // carries nothing.
                var returnUrl = webPath + PayPalStandardProDefaults.ConfirmRecurringPaymentPath + "?guid=" + result.OrderGuid;
                var cancelUrl = webPath + PayPalStandardProDefaults.CancelRecurringPaymentPath;

                if (showDebugInfo)
                    await LogDebugAsync($"return_url:{returnUrl}; cancel_url:{cancelUrl}");

                // A new product is created for every call, named and described by the order guid,
                // with a fixed SERVICE type and SOFTWARE category.
                var product = new CreateProductRequest
                {
                    Name = result.OrderGuid.ToString(),
                    Description = $"Order #: {result.OrderGuid}",
                    Type = "SERVICE",
                    Category = "SOFTWARE"
                };

                // The response Id is read without ?. when the plan is built, so a null response
                // ends up in the general catch as an error.
                var productResponse = await apiClient.PostAsync<CreateProductResponse>("v1/catalogs/products", product);
                if (showDebugInfo)
                    await LogDebugAsync($"productId: {productResponse?.Id}");

                var cyclePeriod = processPaymentRequest.RecurringCyclePeriod;
                // The interval unit comes from the enum value's name, with trailing 's' characters
                // trimmed and the result upper-cased. For example, a value named Months gives
                // "MONTH" and Days gives "DAY".
                var intervalUnit = cyclePeriod.ToString().TrimEnd('s').ToUpperInvariant();

                var plan = new CreatePlanRequest
                {
                    ProductId = productResponse.Id,
                    Name = result.OrderGuid.ToString(),
                    Status = "ACTIVE",
                    BillingCycles = new List<BillingCycle>
                    {
                        new BillingCycle
                        {
                            // IntervalCount is the cycle length, so length 2 with unit MONTH bills
                            // every two months.
                            Frequency = new BillingFrequency
                            {
                                IntervalUnit = intervalUnit,
                                IntervalCount = processPaymentRequest.RecurringCycleLength
                            },
                            TenureType = "REGULAR",
                            Sequence = 1,
                            TotalCycles = processPaymentRequest.RecurringTotalCycles - 1,
                            PricingScheme = new PricingScheme
                            {
                                FixedPrice = new Money
                                {
                                    CurrencyCode = result.CurrencyCode,
                                    Value = orderTotalStr
                                }
                            }
                        }
                    },
                    PaymentPreferences = new PlanPaymentPreferences
                    {
                        AutoBillOutstanding = true,
                        SetupFee = new Money
                        {
                            CurrencyCode = result.CurrencyCode,
                            Value = orderTotalStr
                        },
                        // Defines the action that the payment system should take if the initial payment for the setup fee fails.
                        SetupFeeFailureAction = "CANCEL",
                        PaymentFailureThreshold = 3
                    }
                };

                var planResponse = await apiClient.PostAsync<CreatePlanResponse>("v1/billing/plans", plan);
                if (showDebugInfo)
                    await LogDebugAsync($"planId: {planResponse?.Id}");

                // Unlike CreatePaymentAsync, the billing country check runs before the no-shipping
                // swap, so shipping then takes the already corrected billing address.
                var shippingAddress = await GetShipAddressAsync(customer.ShippingAddressId, customer.BillingAddressId);

                //set billing address
                var billingAddress = await GetShipAddressAsync(customer.BillingAddressId, customer.ShippingAddressId);
                if (billingAddress != null && string.IsNullOrWhiteSpace(await GetShippingCountryCodeAsync(billingAddress)))
                    billingAddress = shippingAddress;

                //use the billing address as shipping address when the shopping cart doesn't require shipping
                if (!await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
                    shippingAddress = billingAddress;

                // These fallbacks use ??, which only replaces null; an empty or whitespace email
                // or name is kept, unlike the whitespace checks in CreatePaymentAsync.
                var email = billingAddress?.Email ?? shippingAddress?.Email;
                var firstName = billingAddress?.FirstName ?? shippingAddress?.FirstName;
                var lastName = billingAddress?.LastName ?? shippingAddress?.LastName;

                var portableShippingAddress = default(AddressPortable);

                if (shippingAddress != null)
                {
                    // The postal code is passed as is here, without the trimming
                    // CreatePaymentAsync applies.
                    portableShippingAddress = new AddressPortable
                    {
                        CountryCode = await GetShippingCountryCodeAsync(shippingAddress),
                        AdminArea1 = await GetStateProvinceCodeAsync(shippingAddress),
                        AdminArea2 = TruncateField(shippingAddress.City, 100),
                        AddressLine1 = TruncateField(shippingAddress.Address1, 100),
                        AddressLine2 = TruncateField(shippingAddress.Address2, 100),
                        PostalCode = shippingAddress.ZipPostalCode
                    };

                    //PayPal doesn't allow an empty country code
                    portableShippingAddress = string.IsNullOrEmpty(portableShippingAddress.CountryCode) ? null : portableShippingAddress;
                }
                
                // The plan id comes from the previous response. StartTime is computed by
                // GetStartDate from the cycle period and length. CustomId holds the order guid,
                // which ExecuteBillingAgreementAsync parses back into OrderGuid.
                var subscription = new CreateSubscriptionRequest
                {
                    PlanId = planResponse.Id,
                    StartTime = GetStartDate(processPaymentRequest.RecurringCyclePeriod, processPaymentRequest.RecurringCycleLength),
                    CustomId = processPaymentRequest.OrderGuid.ToString(),
                    Subscriber = new SubscriptionSubscriber
                    {
                        Name = new PayerName
                        {
                            GivenName = TruncateField(firstName, 100),
                            Surname = TruncateField(lastName, 100)
                        },
                        EmailAddress = email,
                        ShippingAddress = portableShippingAddress != null ? new SubscriberShippingAddress
                        {
                            Name = new ShippingName
                            {
                                FullName = TruncateField($"{shippingAddress?.FirstName} {shippingAddress?.LastName}", 100)
                            },
                            Address = portableShippingAddress
                        } : default
                    },
                    ApplicationContext = new ApplicationContext
                    {
                        ReturnUrl = returnUrl,
                        CancelUrl = cancelUrl,
                        UserAction = "SUBSCRIBE_NOW"
                    }
                };

                // A null response leaves ApprovalUrl, Token and SubscriptionTransactionId null
                // without adding an error.
                var subscriptionResponse = await apiClient.PostAsync<CreateSubscriptionResponse>("v1/billing/subscriptions", subscription);
                if (showDebugInfo)
                    await LogDebugAsync($"subscriptionId: {subscriptionResponse?.Id}; status: {subscriptionResponse?.Status}");

                result.ApprovalUrl = subscriptionResponse?.Links?.FirstOrDefault(
                    l => string.Equals(l.Rel, "approve", StringComparison.OrdinalIgnoreCase))?.Href;
                //Saving the Subscription ID in Custom value later used to link with PayPal's PPI 
                result.Token = subscriptionResponse?.Id;
                // Token and SubscriptionTransactionId both hold the subscription id.
                // ExecuteBillingAgreementAsync fetches the subscription by a request Token of this
                // kind.
                result.SubscriptionTransactionId = result.Token;

                if (showDebugInfo)
                    await LogDebugAsync($"result:\nresult.ApprovalUrl = {result.ApprovalUrl}\nresult.Token = {result.Token}");
            }
            catch (PayPalV2Exception ex)
            {
                // PayPal API errors are mapped by AddStatusMessages; this catch must precede the
                // general one.
                AddStatusMessages(result, ex);
                if (showDebugInfo)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Error(s) in payment process:");
                    foreach (var error in result.Errors)
                        sb.AppendLine($"Error = {error}");

                    await LogDebugAsync(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                // Unlike the other catches, this log is written even when debug output is off.
                await LogDebugAsync("PayPal Standard Pro error: " + Environment.NewLine + GetFullExceptionMessage(ex));
                result.AddError(ex.Message);
            }

            return result;
        }
    }
}
