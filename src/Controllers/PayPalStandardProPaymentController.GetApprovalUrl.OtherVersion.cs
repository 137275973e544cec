/*
 * Handles a POST that checks the current customer's cart and billing address, then asks the PayPal
 * service to create either a one-off or a recurring payment and replies with JSON. Control runs
 * top to bottom: load the customer, store and cart; run a chain of checks that each return early
 * with success false and a message; build a PayPalPaymentRequest; call the service inside a try
 * block; collect any problems as warnings on a PaymentInfoModel; optionally log; then answer. The
 * services, settings and the _logMsg switch it relies on are fields of the controller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Nop.Services.Catalog;
using Nop.Core.Domain.Catalog;
using Nop.Services.Security;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers
{
    public partial class PayPalStandardProPaymentController : BasePaymentController
    {
        /// <summary>
        /// Every outcome is a JSON body with success and message fields, not an error status, so
        /// the caller must read success to tell a failure from an approval URL.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> GetApprovalUrl()
        {
            // The start-of-method trace goes through LogErrAsync too, and only when _logMsg is
            // set.
            if (_logMsg)
                await LogErrAsync("MelveVo PayPal log - start of method GetApprovalUrl");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            // The cart is limited to the current store's id, so items held for another store do
            // not count here.
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            if (!cart.Any())
                return Json(new { success = false, message = "Your cart is empty." });

            // A null address ends the request before any field is checked.
            var billingAddress = await GetBillingOrShippingAddressAsync(customer.BillingAddressId, customer.ShippingAddressId);
            if (billingAddress is null)
                return Json(new { success = false, message = "Billing address is undefined." });

            // The address checks run in a fixed order and the first failing one decides the only
            // message the user sees. Each message is "Billing " followed by the localized resource
            // text, so the resource should read naturally after that word.
            if(_customerSettings.FirstNameEnabled && _customerSettings.FirstNameRequired && string.IsNullOrWhiteSpace(billingAddress.FirstName))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Account.Fields.FirstName.Required");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            if (_customerSettings.LastNameEnabled && _customerSettings.LastNameRequired && string.IsNullOrWhiteSpace(billingAddress.LastName))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Account.Fields.LastName.Required");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            // Email is required whatever the settings say, unlike the other fields. Blank or
            // whitespace-only input is caught here before the format check below.
            if (string.IsNullOrWhiteSpace(billingAddress.Email))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Account.Fields.Email.Required");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            if (!CommonHelper.IsValidEmail(billingAddress.Email))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Common.WrongEmail");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            if (_addressSettings.CountryEnabled)
            {
                // Only CountryEnabled is consulted; there is no separate required flag. A
                // CountryId that is null or 0 counts as missing.
                if (billingAddress.CountryId is null || billingAddress.CountryId == 0)
                {
                    var localizableMsg = await _localizationService.GetResourceAsync("Address.Fields.Country.Required");
                    return Json(new { success = false, message = "Billing " + localizableMsg });
                }
            }

            if (_addressSettings.CompanyEnabled && _addressSettings.CompanyRequired && string.IsNullOrWhiteSpace(billingAddress.Company))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Address.Fields.Company.Required");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            if (_addressSettings.CountyEnabled && _addressSettings.CountyRequired && string.IsNullOrWhiteSpace(billingAddress.County))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Address.Fields.County.Required");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            if (_addressSettings.ZipPostalCodeEnabled && _addressSettings.ZipPostalCodeRequired && string.IsNullOrWhiteSpace(billingAddress.ZipPostalCode))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Address.Fields.ZipPostalCode.Required");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            if (_addressSettings.CityEnabled && _addressSettings.CityRequired && string.IsNullOrWhiteSpace(billingAddress.City))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Address.Fields.City.Required");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            if (_addressSettings.StreetAddressEnabled && _addressSettings.StreetAddressRequired && string.IsNullOrWhiteSpace(billingAddress.Address1))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Address.Fields.StreetAddress.Required");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            if (_addressSettings.StreetAddress2Enabled && _addressSettings.StreetAddress2Required && string.IsNullOrWhiteSpace(billingAddress.Address2))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Address.Fields.StreetAddress2.Required");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            if (_addressSettings.PhoneEnabled && _addressSettings.PhoneRequired && string.IsNullOrWhiteSpace(billingAddress.PhoneNumber))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Address.Fields.Phone.Required");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            if (_addressSettings.FaxEnabled && _addressSettings.FaxRequired && string.IsNullOrWhiteSpace(billingAddress.FaxNumber))
            {
                var localizableMsg = await _localizationService.GetResourceAsync("Address.Fields.Fax.Required");
                return Json(new { success = false, message = "Billing " + localizableMsg });
            }

            // A null total stops the request. A total of zero still goes on and is handled further
            // down.
            var orderTotal = await GetOrderTotalAsync(cart);
            if (!orderTotal.HasValue)
                return Json(new { success = false, message = "Order total not found" });

            if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
            {
                // The configured minimum is held in the primary store currency and is converted to
                // the customer's working currency only for the message. For example, a minimum of
                // 50 at a rate of 0.9 is shown as 45 in the working currency.
                var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, await _workContext.GetWorkingCurrencyAsync());
                string msg = string.Format( await _localizationService.GetResourceAsync("Checkout.MinOrderSubtotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false));
                return Json(new { success = false, message = msg });
            }
            
            // A fresh Guid is made on every call, so repeated requests for the same cart carry
            // different OrderGuid values.
            var paypalPaymentRequest = new PayPalPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                OrderGuid = Guid.NewGuid(),
                OrderTotal = orderTotal.Value
            };

            // The model gathers the approval URL and every warning, whether it comes from a failed
            // service result or from an exception.
            var model = new PaymentInfoModel();
            try
            {
                PayPalPaymentResult paypalpaymentPaymentResult = null;

                // Recurring carts go to CreateRecurringPaymentAsync even when the total is zero. A
                // cycle-info error is raised as a NopException so that the catch below turns it
                // into a warning.
                if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
                {
                    var (error, cycleLength, cyclePeriod, totalCycles) = await _shoppingCartService.GetRecurringCycleInfoAsync(cart);
                    if (!string.IsNullOrEmpty(error))
                        throw new NopException(error);

                    paypalPaymentRequest.RecurringCycleLength = cycleLength;
                    paypalPaymentRequest.RecurringCyclePeriod = cyclePeriod;
                    paypalPaymentRequest.RecurringTotalCycles = totalCycles;
                    paypalpaymentPaymentResult = await _payPalService.CreateRecurringPaymentAsync(paypalPaymentRequest);
                }
                else
                {
                    // A non-recurring zero total skips PayPal entirely and returns success with an
                    // empty message instead of a URL.
                    if (orderTotal.Value == decimal.Zero)
                        return Json(new { success = true, message = "" });
                    
                    paypalpaymentPaymentResult = await _payPalService.CreatePaymentAsync(paypalPaymentRequest);  
                }
                
                // A null result leaves ApprovalUrl empty, which leads to the unspecified warning
                // further down.
                if (paypalpaymentPaymentResult is not null)
                {
                    model.ApprovalUrl = paypalpaymentPaymentResult.ApprovalUrl;
                    // ApprovalUrl is copied before Success is checked. Each error from a failed
                    // result is wrapped in the localized PayPalError format. A failed result with
                    // no errors adds no warning here.
                    if (!paypalpaymentPaymentResult.Success)
                        foreach (var paypalError in paypalpaymentPaymentResult.Errors)
                            model.Warnings.Add(string.Format(
                                await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.PayPalError"), paypalError));
                }
            }
            catch (Exception exc)
            {
                // The raw exception message is passed to the client as a warning.
                model.Warnings.Add(exc.Message);
            }

            // This ensures there is always at least one warning when no URL came back, so the
            // reply below cannot be a success with an empty message.
            if (string.IsNullOrWhiteSpace(model.ApprovalUrl) && !model.Warnings.Any())
                model.Warnings.Add(string.Format(
                    await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.Unspecified")));

            if (_logMsg)
            {
                // The log entry holds the approval URL line and then one "Messages:" line for each
                // warning.
                var logStringBuilder = new StringBuilder();
                // The "Billing " prefix is added to the log text whenever any warning exists.
                if (model.Warnings.Any())
                    logStringBuilder.Append("Billing ");
                logStringBuilder.AppendLine(string.Format("ApprovalUrl: {0}", model.ApprovalUrl));

                foreach (var warning in model.Warnings)
                {
                    logStringBuilder.AppendLine(string.Format("Messages: {0}", warning));
                }

                await LogErrAsync(logStringBuilder.ToString());
            }
            
            // Any warning makes the reply a failure, even if an approval URL was returned. All
            // warnings are joined with Environment.NewLine into one message.
            if (model.Warnings.Any())
                return Json(new { success = false, message = string.Join(Environment.NewLine, model.Warnings) });

            // On success the message field carries the approval URL itself.
            return Json(new { success = true, message = model.ApprovalUrl });
        }
        
    }
}
