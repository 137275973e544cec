/*
 * Completes checkout for a recurring cart when PayPal returns after the customer approves a
 * billing agreement. The handler picks the PayPal id from subscription_id or token, then checks
 * that the cart is non-empty and recurring, the guest rule and the id format. It then executes the
 * agreement through _paypalService. After execution, any of the following reverses the agreement
 * through ReversePaymentAndShowErrorAsync: a changed cart total or currency, cart warnings, an
 * exception from PlaceOrderAsync, or an order that is not created. A guid mismatch instead
 * redirects to the payment info page. On success it adds an order note with the id and redirects
 * to the completed page.
 */
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Customers;
using Nop.Core.Http;
using Nop.Core.Http.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Nop.Services.Common;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers;

public partial class PayPalStandardProPaymentController : BasePaymentController
{
    /// <summary>
    /// guid is the order guid passed back in the return URL, and it must match the guid PayPal
    /// reports.
    /// </summary>
    public async Task<IActionResult> ConfirmRecurringPayment(string guid, string token = null, string subscription_id = null)
    {
        // subscription_id is preferred: subscription_id "S1" with token "T1" gives "S1", and a
        // blank subscription_id falls back to the token.
        var tx = !string.IsNullOrWhiteSpace(subscription_id) ? subscription_id : token;
        await LogAsync(string.Format("PayPal handler begins, guid: {0}, token: {1}, subscription_id: {2}, tx: {3}", guid, token, subscription_id, tx));
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        // An empty or non-recurring cart is not handled here and goes to the homepage.
        if (!cart.Any())
            return RedirectToRoute("Homepage");


        var isRecurringCart = await _shoppingCartService.ShoppingCartIsRecurringAsync(cart);
        if (!isRecurringCart)
        {
            return RedirectToRoute("Homepage");
        }

        var isGuest = await _customerService.IsGuestAsync(customer, true);
        if (isGuest)
        {
            if (!_orderSettings.AnonymousCheckoutAllowed)
            {
                return Challenge();
            }
        }
        // The id format is checked before anything is sent to PayPal.
        if (!PaypalHelper.IsValidId(tx))
        {
            string errorMessage = await _localizationService.GetResourceAsync("Payment.PDTStatus.StatusUnknown");
            return await ErrorMessage(errorMessage, null);
        }
        // The TryParse result is not checked; an unparsable guid leaves Guid.Empty, which must
        // then equal the guid PayPal returns.
        Guid.TryParse(guid, out var orderGuid);
        var pdtRequest = new PayPalPaymentRequest()
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            OrderGuid = orderGuid,
            Token = tx
        };
        
        // A failure here means nothing was executed, so the errors are shown and logged without a
        // reversal.
        var pdtResult = await _paypalService.ExecuteBillingAgreementAsync(pdtRequest);
        if (!pdtResult.Success)
        {
            var errorMessage = new ErrorMessageModel();

            var sb = new StringBuilder();
            sb.AppendLine(await _localizationService.GetResourceAsync("Payment.PDTStatus.StatusUnknown"));
            sb.AppendLine(string.Format("Token: {0}", tx));

            foreach (var error in pdtResult.Errors)
            {
                sb.AppendLine(string.Format("Error: {0}", error));
                errorMessage.Warnings.Add(error);
            }

            if (_showDebugInfo)
                await LogAsync(sb.ToString());

            await _logger.ErrorAsync(sb.ToString());

            return ErrorMessage(errorMessage);
        }

        // The returned guid must match the URL guid and pass the customer and store check;
        // otherwise the customer is sent to the payment info page without a reversal.
        if (pdtResult.OrderGuid != orderGuid || !await IsOrderGuidValidAsync(customer, store.Id, pdtResult.OrderGuid))
        {
            return await ConfirmOrderRedirectToPaymentInfoPage();
        }

        // Totals are compared exactly and currencies case-insensitively. For example, PayPal 9.99
        // against a cart of 10.99, or a null cart total, reverses the executed agreement, with
        // both amounts in the message.
        var cartTotal = await GetTotalAsync(cart);
        if (!cartTotal.HasValue || pdtResult.OrderTotal != cartTotal.Value
            || !string.Equals(pdtResult.CurrencyCode, await _paypalService.GetCartCurrencyCodeAsync(store.Id), StringComparison.OrdinalIgnoreCase))
        {
            return await ReversePaymentAndShowErrorAsync(store.Id, pdtResult,
                new[] { string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalStandardPro.Errors.TotalOrCurrencyDoesntMatch"), pdtResult.OrderTotal, cartTotal) }, customer);
        }

        // Cart warnings are checked only after execution, so they also trigger a reversal.
        var cartErrors = await GetCartWarningsAsync(customer, store.Id, cart);
        if (cartErrors.Any())
            return await ReversePaymentAndShowErrorAsync(store.Id, pdtResult, cartErrors, customer);

        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PayPalStandardProDefaults.SystemName, store.Id);

        var paymentRequest = new ProcessPaymentRequest
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            PaymentMethodSystemName = PayPalStandardProDefaults.SystemName,
            OrderGuid = pdtResult.OrderGuid
        };

        // The result is kept in session before the order is placed.
        await _httpContextAccessor.HttpContext.Session.SetAsync(PayPalStandardProDefaults.PayPalPaymentResultSessionValue, pdtResult);
        var billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId.GetValueOrDefault());
        if (_showDebugInfo)
        {
            await LogAsync($"Before - PDT Billing Address ID: {billingAddress?.Id}, Email: {billingAddress?.Email}");
        }
        // An invalid billing email is replaced with PayPal's email when one is returned; a valid
        // one is kept.
        if (billingAddress is not null && CommonHelper.IsValidEmail(billingAddress.Email) == false && string.IsNullOrEmpty(pdtResult.Email) == false)
        {
            billingAddress.Email = pdtResult.Email;
            await _addressService.UpdateAddressAsync(billingAddress);
        }
        var shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId.GetValueOrDefault());
        if (_showDebugInfo)
        {
            await LogAsync($"Before - PDT Shipping Address ID: {shippingAddress?.Id}, Email: {shippingAddress?.Email}");
        }
        if (shippingAddress is not null && CommonHelper.IsValidEmail(shippingAddress.Email) == false && string.IsNullOrEmpty(pdtResult.Email) == false)
        {
            if (_showDebugInfo)
            {
                await LogAsync($"Changing PDT Shipping Address Email - Old Shipping Address Email: {shippingAddress.Email}, New Shipping Address Email: {pdtResult.Email}.");
            }
            shippingAddress.Email = pdtResult.Email;
            await _addressService.UpdateAddressAsync(shippingAddress);
        }
        PlaceOrderResult result;
        try
        {
            // An exception from order placement reverses the agreement, using the exception's
            // message.
            result = await _orderProcessingService.PlaceOrderAsync(paymentRequest);
        }
        catch (Exception ex)
        {
            return await ReversePaymentAndShowErrorAsync(store.Id, pdtResult, new[] { ex.Message }, customer);
        }

        // If no order was created, the agreement is reversed with the placement errors.
        if (result.PlacedOrder == null)
            return await ReversePaymentAndShowErrorAsync(store.Id, pdtResult, result.Errors, customer);

        if (result.Success)
        {
            await HttpContext.Session.SetAsync<ProcessPaymentRequest>(PayPalStandardProDefaults.PaymentRequestSessionValue, null);
            // Clears the selected payment method attribute for this store once the order is
            // placed.
            await _genericAttributeService.SaveAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, null, store.Id);

            //add order note
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = result.PlacedOrder.Id,
                Note = string.Format("PayPal transaction: {0}", tx),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
            return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
        }
        // An order exists but placement reported failure, so no reversal is made; the customer
        // sees each error, and the log also records both addresses.
        var errorMessage2 = new ErrorMessageModel();

        errorMessage2.Warnings.Add(await _localizationService.GetResourceAsync("Error.OrderError"));

        var sb2 = new StringBuilder();
        sb2.AppendLine(await _localizationService.GetResourceAsync("Error.OrderError"));
        var billingAddress2 = await _addressService.GetAddressByIdAsync(customer.BillingAddressId.GetValueOrDefault());
        var shippingAddress2 = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId.GetValueOrDefault());
        sb2.AppendLine($"Billing Address ID: {billingAddress2?.Id}, Email: {billingAddress2?.Email}");
        sb2.AppendLine($"Shipping Address ID: {shippingAddress2?.Id}, Email: {shippingAddress2?.Email}");
        foreach (var error in result.Errors)
        {
            sb2.AppendLine(string.Format("Error: {0}", error));
            errorMessage2.Warnings.Add(string.Format("Error: {0}", error));
        }
        await _logger.WarningAsync(sb2.ToString());

        if (_showDebugInfo)
            await LogAsync(sb2.ToString());

        return ErrorMessage(errorMessage2);
    }
}
