/*
 * Places the order after PayPal approval, either from the Confirm view or straight from
 * ConfirmOrder. It first rechecks the cart, its total, the guest checkout rule, the
 * PayPalStandardProInfo left in session, the order guid, the currency and the cart warnings. It
 * then executes the PayPal payment, keeps the result in session, fills invalid address emails from
 * PayPal and calls PlaceOrderAsync. paymentInfo holds an executed payment that has no order yet;
 * while it is set, any later failure or exception reverses the payment through
 * ReversePaymentAndShowErrorAsync. On success the session data and stored payment info are
 * cleared, notes are added and the amounts are compared.
 */
using System.Text;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers;

public partial class PayPalStandardProPaymentController : BasePaymentController
{
    /// <summary>
    /// Relies on the session entry written by ConfirmOrder; without it, the method stops with an
    /// error before contacting PayPal.
    /// </summary>
    public async Task<IActionResult> ConfirmOrderPOST()
    {
        if (_showDebugInfo)
            await LogAsync("Return Started..");

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

        if (!cart.Any())
            return RedirectToRoute("ShoppingCart");

        // The same builder is replaced with a fresh one wherever failure details are collected
        // below.
        var warnings = new StringBuilder();

        var orderTotal = await GetTotalAsync(cart);

        if (orderTotal is null)
            return await ErrorMessage(string.Format(await _localizationService.GetResourceAsync("PayPalStandardPro.PayPalTotalCalculationError")), null);

        // Guests may continue only when anonymous checkout is allowed; otherwise authentication is
        // challenged.
        if (await _customerService.IsGuestAsync(customer, true) && !_orderSettings.AnonymousCheckoutAllowed)
            return Challenge();
        
        // Built early so that a failed payment execution can redisplay the Confirm view with
        // PayPal's errors.
        var model = PrepareConfirmOrderModel(cart);
        // Stays null until a payment is executed and is reset once an order exists, so a reversal
        // happens only for an executed payment that has no order.
        PayPalPaymentResult paymentInfo = null;

        try
        {
            //validate the payment
            var payPalPaymentInfo =
                await _httpContextAccessor.HttpContext.Session.GetAsync<PayPalStandardProInfo>(PayPalStandardProDefaults.PayPalPaymentInfoSessionValue);

            // Each missing piece gets its own localized error, and no payment has been executed
            // yet.
            if (payPalPaymentInfo == null)
                return await ErrorMessage(await _localizationService.GetResourceAsync("PayPalStandardPro.PayPalErrorPP"), null);

            if (string.IsNullOrWhiteSpace(payPalPaymentInfo.PaymentID))
                return await ErrorMessage(await _localizationService.GetResourceAsync("PayPalStandardPro.PayPalErrorPID"), null);

            if (string.IsNullOrWhiteSpace(payPalPaymentInfo.PayerID))
                return await ErrorMessage(await _localizationService.GetResourceAsync("PayPalStandardPro.PayPalErrorEP"), null);

            // The cart total is recalculated and must equal what PayPal approved, so a cart
            // changed after approval (for example, 40.00 approved against 42.00 now) is rejected.
            if (!payPalPaymentInfo.OrderTotal.Equals(orderTotal.Value))
                return await ErrorMessage(string.Format(await _localizationService.GetResourceAsync("PayPalStandardPro.PayPalOrderAmountMatch"),
                    payPalPaymentInfo.OrderTotal, orderTotal.Value), null);

            var isOrderGuidValid = await IsOrderGuidValidAsync(customer, store.Id, payPalPaymentInfo.OrderGuid);

            // An invalid order guid, or a currency that no longer matches the cart, sends the
            // customer back to the payment info page.
            if (!isOrderGuidValid ||
                !string.Equals(payPalPaymentInfo.CurrencyCode, await _paypalService.GetCartCurrencyCodeAsync(store.Id), StringComparison.OrdinalIgnoreCase))
                return await ConfirmOrderRedirectToPaymentInfoPage();

            // Cart warnings are checked before the payment is executed, so a cart that cannot be
            // ordered never reaches execution.
            var warningMessages = await GetCartWarningsAsync(customer, store.Id, cart);

            if (warningMessages.Any())
            {
                var errorModelWarnings = new ErrorMessageModel();

                foreach (var warning in warningMessages)
                    errorModelWarnings.Warnings.Add(warning);

                return ErrorMessage(errorModelWarnings);
            }

            // Executes the approved payment with the ids from session; once this succeeds, every
            // later failure path reverses it.
            var paymentResult = await _paypalService.ExecutePaymentAsync(new PayPalPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                TransactionId = payPalPaymentInfo.PaymentID,
                PayerId = payPalPaymentInfo.PayerID,
                OrderGuid = payPalPaymentInfo.OrderGuid
            });

            // Execution failed, so there is nothing to reverse. PayPal's errors are added to the
            // model and the Confirm view is shown again; the details go to the plugin log
            // unconditionally and to the system log as an error.
            if (!paymentResult.Success)
            {
                warnings = new StringBuilder();

                warnings.AppendLine(await _localizationService.GetResourceAsync("PayPalStandardPro.PayPalPaymentNotSuccess"));
                warnings.AppendLine(
                    $"PaymentID = {payPalPaymentInfo.PaymentID}, PayerID = {payPalPaymentInfo.PayerID}");

                foreach (var error in paymentResult.Errors)
                {
                    warnings.AppendLine($"PayPal error: {error}");
                    model.Warnings.Add(error);
                }

                await LogAsync(warnings.ToString());
                await _logger.ErrorAsync(warnings.ToString());
                return View(GetViewName("Confirm"), model);
            }

            paymentInfo = paymentResult;

            // PayPal is stored again as the selected payment method immediately before the order
            // is placed.
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                PayPalStandardProDefaults.SystemName, store.Id);

            // The order guid comes from the executed payment, so the placed order carries the guid
            // PayPal returned.
            var orderPaymentRequest = new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PayPalStandardProDefaults.SystemName,
                OrderGuid = paymentResult.OrderGuid
            };

            // The execution result is kept in session before the order is placed.
            await _httpContextAccessor.HttpContext.Session.SetAsync(PayPalStandardProDefaults.PayPalPaymentResultSessionValue, paymentResult);

            // A missing address id becomes 0; the null check below covers an address that is not
            // found.
            var billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);

            if (_showDebugInfo)
                await LogAsync($"Billing address. Id = {billingAddress?.Id}, Email = {billingAddress?.Email}");

            // PayPal's email replaces the billing email only when the current one is invalid and
            // PayPal returned one; a valid email is never overwritten.
            if (billingAddress != null && !CommonHelper.IsValidEmail(billingAddress.Email) && !string.IsNullOrEmpty(paymentResult.Email))
            {
                if (_showDebugInfo)
                    await LogAsync($"Billing address email '{billingAddress.Email}' is replaced with PayPal email '{paymentResult.Email}'.");

                billingAddress.Email = paymentResult.Email;
                await _addressService.UpdateAddressAsync(billingAddress);
            }

            var shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);

            if (_showDebugInfo)
                await LogAsync($"Shipping address. Id = {shippingAddress?.Id}, Email = {shippingAddress?.Email}");

            // The same rule applies to the shipping address.
            if (shippingAddress != null && !CommonHelper.IsValidEmail(shippingAddress.Email) && !string.IsNullOrEmpty(paymentResult.Email))
            {
                if (_showDebugInfo)
                    await LogAsync($"Shipping address email '{shippingAddress.Email}' is replaced with PayPal email '{paymentResult.Email}'.");

                shippingAddress.Email = paymentResult.Email;
                await _addressService.UpdateAddressAsync(shippingAddress);
            }

            var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(orderPaymentRequest);

            // Once an order exists, even one that reports errors, the payment is no longer
            // reversed.
            if (placeOrderResult.PlacedOrder != null)
                paymentInfo = null;

            if (placeOrderResult.Success)
            {
                // Clears the stored payment request, the PayPal session info and the saved payment
                // info attribute.
                await HttpContext.Session.SetAsync<ProcessPaymentRequest>(PayPalStandardProDefaults.PaymentRequestSessionValue, null);
                await _httpContextAccessor.HttpContext.Session.RemoveAsync(PayPalStandardProDefaults.PayPalPaymentInfoSessionValue);
                await _genericAttributeService.SaveAttributeAsync<string>(customer, PayPalStandardProDefaults.PaymentInfoAttribute, null, store.Id);

                var order = placeOrderResult.PlacedOrder;

                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = string.Format("PayPal payment executed. PaymentID = {0}, PayerID = {1}", payPalPaymentInfo.PaymentID, payPalPaymentInfo.PayerID),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

                // A failure while formatting or saving the details note is only logged, and the
                // order stays complete.
                try
                {
                    var paymentDetailsNote = PaymentDetailsHelper.FormatOrderNote(paymentResult);

                    if (!string.IsNullOrEmpty(paymentDetailsNote))
                        await _orderService.InsertOrderNoteAsync(new OrderNote
                        {
                            OrderId = order.Id,
                            Note = paymentDetailsNote,
                            DisplayToCustomer = false,
                            CreatedOnUtc = DateTime.UtcNow
                        });
                }
                catch (Exception ex)
                {
                    await _logger.ErrorAsync($"Payment details note could not be added to the order #{order.Id}. Error: {ex.Message}", ex);
                }

                // order.OrderTotal is in the primary store currency. With multi-currency support
                // it is converted to the working currency, rounded by the price service when the
                // cart rounds prices, then rounded to 2 decimals; for example, 18.4567 becomes
                // 18.46.
                var customerOrderTotal = order.OrderTotal;

                if (_paypalPaymentSettings.SupportMultiCurrency)
                {
                    customerOrderTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(customerOrderTotal, await _workContext.GetWorkingCurrencyAsync());

                    if (_shoppingCartSettings.RoundPricesDuringCalculation)
                    {
                        // Resolved from the engine container at this point rather than held as a
                        // field.
                        var priceCalculationService = EngineContext.Current.Resolve<IPriceCalculationService>();
                        customerOrderTotal = await priceCalculationService.RoundPriceAsync(customerOrderTotal, await _workContext.GetWorkingCurrencyAsync());
                    }

                    customerOrderTotal = Math.Round(customerOrderTotal, 2);
                }

                // Both sides are rounded to 2 decimals. A difference such as 18.46 against 18.47
                // is only logged and added as a hidden order note, and the customer still reaches
                // the completed page.
                if (!Math.Round(paymentResult.OrderTotal, 2).Equals(Math.Round(customerOrderTotal, 2)))
                {
                    var message = string.Format("PayPal amount {0} does not match the order total {1} (primary store currency {2}). Order #{3}",
                        paymentResult.OrderTotal, customerOrderTotal, order.OrderTotal, order.Id);

                    await _logger.ErrorAsync(message);
                    await _orderService.InsertOrderNoteAsync(new OrderNote
                    {
                        OrderId = order.Id,
                        Note = message,
                        DisplayToCustomer = false,
                        CreatedOnUtc = DateTime.UtcNow
                    });
                }

                return RedirectToRoute("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });
            }

            // Reached when order placement failed; if a payment was executed and no order was
            // created, the payment is reversed and the errors are shown.
            if (paymentInfo != null)
                return await ReversePaymentAndShowErrorAsync(store.Id, paymentInfo, placeOrderResult.Errors, customer);

            // Otherwise a generic error lists each placement error, and the log also records both
            // addresses and the error count.
            var errorModel = new ErrorMessageModel();
            errorModel.Warnings.Add(await _localizationService.GetResourceAsync("PayPalStandardPro.PayPalPlaceOrderError"));

            warnings = new StringBuilder();
            warnings.AppendLine(await _localizationService.GetResourceAsync("PayPalStandardPro.PayPalPlaceOrderError"));

            billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);
            shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);

            warnings.AppendLine($"Billing address. Id = {billingAddress?.Id}, Email = {billingAddress?.Email}");
            warnings.AppendLine($"Shipping address. Id = {shippingAddress?.Id}, Email = {shippingAddress?.Email}");
            warnings.AppendLine(string.Format("Errors: {0}", placeOrderResult.Errors.Count()));

            foreach (var error in placeOrderResult.Errors)
            {
                warnings.AppendLine(string.Format("Error: {0}", error));
                errorModel.Warnings.Add(string.Format("{0}", error));
            }

            await _logger.WarningAsync(warnings.ToString());

            if (_showDebugInfo)
                await LogAsync(warnings.ToString());

            return ErrorMessage(errorModel);
        }
        catch (Exception exc)
        {
            // An exception after execution but before an order exists reverses the payment, with
            // the exception message as the error. Earlier exceptions show a generic error that
            // carries the exception.
            if (paymentInfo != null)
                return await ReversePaymentAndShowErrorAsync(store.Id, paymentInfo, new[] { exc.Message }, customer);

            return await ErrorMessage(await _localizationService.GetResourceAsync("PayPalStandardPro.PayPalPlaceOrderError"), exc);
        }
    }
}
