/*
 * Handles a POST that starts a PayPal checkout and answers with JSON: either success with an
 * approval URL or failure with a message. It stops early on the status returned by
 * _testDataPlugin. It then loads the current customer's cart for the current store and checks one
 * address and its fields against the customer and address settings. After checking the totals and
 * minimum order amounts, it asks _paypalService to create a one-off or recurring payment. PayPal
 * errors and exceptions are gathered as warnings in a PaymentInfoModel, and any warning turns the
 * whole answer into a failure; on success the new order GUID is stored on the customer for the
 * store.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers;

public partial class PayPalStandardProPaymentController : BasePaymentController
{
    /// <summary>
    /// Every exit returns a JSON object with a success flag; failures carry message and successes
    /// carry approvalurl, so the caller must read these exact property names.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> GetApprovalUrl()
    {
        var license = await _testDataPlugin.GetLicenseStatusAsync();
        // Only the Expired and TrialExpired statuses block the request; any other status
        // continues, and the blocking text comes from _testDataPlugin itself.
        if (license == LicenseStatus.Expired || license == LicenseStatus.TrialExpired)
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            return Json(new
            {
                success = false,
                message = message
            });
        }

        if (_showDebugInfo)
        {
            await LogAsync("GetApprovalUrl");

        }
        //process payment
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        // The cart is read for the current store only, and an empty cart stops the request here,
        // before any address lookup.
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
        {
            return Json(new
            {
                success = false,
                message = "Your cart is empty"
            });
        }
        // The address is resolved from the customer's billing and shipping address IDs together; a
        // null result fails the request with a fixed English message.
        var billingAddress = await GetAddressAsync(customer.BillingAddressId, customer.ShippingAddressId);
        if (billingAddress == null)
        {
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio"
            });
        }
        // The field checks run in a fixed order and the first failing one returns, so the customer
        // sees one missing field at a time. Each message is the same fixed prefix followed by the
        // localized resource text, and a field is checked only when its setting both enables and
        // requires it.
        if (_customerSettings.FirstNameEnabled && _customerSettings.FirstNameRequired && string.IsNullOrWhiteSpace(billingAddress.FirstName))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.FirstName.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        if (_customerSettings.LastNameEnabled && _customerSettings.LastNameRequired && string.IsNullOrWhiteSpace(billingAddress.LastName))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.LastName.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        // Unlike the other fields, the email is always checked: it must be present and must also
        // pass CommonHelper.IsValidEmail, whatever the settings say.
        if (string.IsNullOrWhiteSpace(billingAddress.Email))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.Email.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        if (!CommonHelper.IsValidEmail(billingAddress.Email))
        {
            var required = await _localizationService.GetResourceAsync("Common.WrongEmail");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        // Country only needs to be enabled, not required, to be checked, and a CountryId of 0
        // counts as missing just like a null one.
        if (_addressSettings.CountryEnabled && (!billingAddress.CountryId.HasValue || billingAddress.CountryId == 0))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.Country.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        if (_addressSettings.CompanyEnabled && _addressSettings.CompanyRequired && string.IsNullOrWhiteSpace(billingAddress.Company))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.Company.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        if (_addressSettings.CountyEnabled && _addressSettings.CountyRequired && string.IsNullOrWhiteSpace(billingAddress.County))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.County.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        if (_addressSettings.ZipPostalCodeEnabled && _addressSettings.ZipPostalCodeRequired && string.IsNullOrWhiteSpace(billingAddress.ZipPostalCode))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.Zip.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        if (_addressSettings.CityEnabled && _addressSettings.CityRequired && string.IsNullOrWhiteSpace(billingAddress.City))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.City.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        if (_addressSettings.StreetAddressEnabled && _addressSettings.StreetAddressRequired && string.IsNullOrWhiteSpace(billingAddress.Address1))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.StreetAddress.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        if (_addressSettings.StreetAddress2Enabled && _addressSettings.StreetAddress2Required && string.IsNullOrWhiteSpace(billingAddress.Address2))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.StreetAddress2.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        if (_addressSettings.PhoneEnabled && _addressSettings.PhoneRequired && string.IsNullOrWhiteSpace(billingAddress.PhoneNumber))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.Phone.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }
        if (_addressSettings.FaxEnabled && _addressSettings.FaxRequired && string.IsNullOrWhiteSpace(billingAddress.FaxNumber))
        {
            var required = await _localizationService.GetResourceAsync("Account.Fields.Fax.Required");
            return Json(new
            {
                success = false,
                message = "No address in customer portfolio: " + required,
            });
        }

        // A null total from GetTotalAsync ends the request; this same value later decides the
        // zero-total shortcut for non-recurring carts.
        var orderTotal = await GetTotalAsync(cart);
        if (orderTotal == null)
        {
            return Json(new
            {
                success = false,
                message = "Wrong order total"
            });
        }

        // A non-empty string means the cart breaks a minimum order amount rule, and that text is
        // returned to the caller as the message.
        var error = await ValidateMinOrderAmountsAsync(cart);
        if (!string.IsNullOrEmpty(error))
        {
            return Json(new
            {
                success = false,
                message = error
            });
        }

        // A fresh GUID is made on every call, so each attempt sends a distinct payment request;
        // OrderTotal comes from GetShoppingCartTotalAsync, not from the total checked above.
        var req = new PayPalPaymentRequest
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            OrderGuid = Guid.NewGuid(),
            OrderTotal = (await GetShoppingCartTotalAsync(cart)).Value
        };

        PaymentInfoModel model = new();
        try
        {
            PayPalPaymentResult result = null;
            // Recurring carts take this path even when the total is zero; only non-recurring carts
            // can skip PayPal.
            if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
            {
                // A cycle error is thrown as a NopException, which the catch below turns into a
                // warning, so the response is a failure carrying that error text.
                var (error1, recurringCycleLength, recurringCyclePeriod, recurringTotalCycles) = await _shoppingCartService.GetRecurringCycleInfoAsync(cart);
                if (!string.IsNullOrEmpty(error1))
                    throw new NopException(error1);

                req.RecurringCycleLength = recurringCycleLength;
                req.RecurringCyclePeriod = recurringCyclePeriod;
                req.RecurringTotalCycles = recurringTotalCycles;
                result = await _paypalService.CreateRecurringPaymentAsync(req);
            }
            else
            {
                // A non-recurring cart with a zero total needs no PayPal payment, so the answer is
                // success with an empty approval URL and no GUID is saved on the customer.
                if (orderTotal == decimal.Zero)
                {
                    return Json(new
                    {
                        success = true,
                        approvalurl = string.Empty
                    });
                }
                result = await _paypalService.CreatePaymentAsync(req);
            }
            // A null result leaves ApprovalUrl empty and adds no warning here; the check after the
            // try turns that into a failure.
            if (result != null)
            {
                model.ApprovalUrl = result.ApprovalUrl;
                // Each PayPal error is formatted into the localized PaymentError text, so two
                // errors give two warnings; the approval URL is still copied but the failure
                // response does not return it.
                if (!result.Success)
                {
                    foreach (var error2 in result.Errors)
                        model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("Nop.Plugin.Payments.PayPalStandardPro.PaymentError"), error2));
                }
                else
                {
                    // The order GUID is saved only after a successful result, keyed by customer
                    // and store, so a failed attempt leaves any earlier stored GUID unchanged.
                    await _genericAttributeService.SaveAttributeAsync(customer, PaypalHelper.OrderGuidAttribute, req.OrderGuid.ToString(), store.Id);
                }
            }

        }
        catch (Exception exc)
        {
            // Any exception during payment creation reaches the caller only as its message in a
            // failure response.
            model.Warnings.Add(exc.Message);
        }

        // With no URL and no warnings, the localized NoApprovalUrl warning is added, so the
        // success response below always carries a non-blank approval URL.
        if (string.IsNullOrWhiteSpace(model.ApprovalUrl) && !model.Warnings.Any())
            model.Warnings.Add(await _localizationService.GetResourceAsync("Nop.Plugin.Payments.PayPalStandardPro.NoApprovalUrl"));

        // With debug info on, the approval URL and each warning are logged through LogAsync once
        // the outcome is known.
        if (_showDebugInfo)
        {
            var builder = new StringBuilder();
            if (model.Warnings.Any())
                builder.Append("No address in customer portfolio: ");
            builder.AppendLine($"ApprovalUrl: {model.ApprovalUrl}");
            foreach (var warning in model.Warnings)
            {
                builder.AppendLine($"warning: {warning}");
            }

            await LogAsync(builder.ToString());
        }

        // Warnings are joined with Environment.NewLine, so three warnings become one message of
        // three lines.
        if (model.Warnings.Any())
        {
            return Json(new
            {
                success = false,
                message = string.Join(Environment.NewLine, model.Warnings)
            });
        }
        return Json(new
        {
            success = true,
            approvalurl = model.ApprovalUrl
        });
    }
}
