/*
 * Completes a PayPal checkout for the current customer's cart in the current store and places the
 * order. It reads the payment ID, payer ID, expected total and order GUID from the session entry
 * "PayPalStandardPro" and checks the total against a freshly computed cart total. It then executes
 * the payment through _paymentService. After success it records the payment method, keeps the
 * PayPal response in the session, replaces invalid address emails with the PayPal email, places
 * the order and adds order notes. Failures go through ErrorMessage or the Error view, and an
 * exception ends in ErrorMessage with the exception logged.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;

using Nop.Web.Framework.Controllers;
using WServices = Nop.Services;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers
{
    public partial class PayPalStandardProPaymentController : BasePaymentController
    {
        public async Task<IActionResult> IPNHandler()
        {
            if (EnableLogging)
                await LogErrorAsync(">>>>>;IPNHandler");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            // An empty cart for this store sends the customer back to the ShoppingCart route
            // instead of an error page.
            if (!cart.Any())
                return RedirectToRoute("ShoppingCart");

            var sb = new StringBuilder();
            // A null total from CalculateOrderTotalAsync stops the request before the session is
            // read.
            var orderTotal = await CalculateOrderTotalAsync(cart);

            if (!orderTotal.HasValue)
                return await ErrorMessage(string.Format(await _localizationService.GetResourceAsync("Cart.PayPal.Error.OrderTotalMismatch")), null);

            // Guests are turned away with Challenge unless the order settings allow anonymous
            // checkout.
            if (await _customerService.IsGuestAsync(customer) && !_orderSettings.AnonymousCheckoutAllowed)
                return Challenge();

            // This model collects the PayPal error texts that the Error view shows when payment
            // execution fails.
            var errorMessageModel = PrepareErrorMessageModel(cart);

            try
            {
                // Without the session entry the order cannot be tied to a PayPal payment; each
                // missing piece (entry, payment ID, payer ID) gets its own localized message.
                var paypalProInfo = _httpContextAccessor.HttpContext.Session.Get<PayPalStandardProInfo>("PayPalStandardPro");
                if (paypalProInfo == null)
                    return await ErrorMessage(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.OrderError.Info"), null);

                if (string.IsNullOrWhiteSpace(paypalProInfo.PaymentID))
                    return await ErrorMessage(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.OrderError.TransactionID"), null);

                if (string.IsNullOrWhiteSpace(paypalProInfo.PayerID))
                    return await ErrorMessage(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.OrderError.PayerId"), null);

                // The comparison is exact on decimals; for example, 49.99 stored in the session
                // against 50.00 computed now stops here before any payment is executed.
                if (paypalProInfo.OrderTotal != orderTotal.Value)
                    return await ErrorMessage(string.Format(await _localizationService.GetResourceAsync("Cart.PayPal.Error.OrderTotalMismatch"), paypalProInfo.OrderTotal, orderTotal.Value), null);

                var paypalPaymentRequest = new PayPalPaymentRequest
                {
                    StoreId = store.Id,
                    CustomerId = customer.Id,
                    TransactionId = paypalProInfo.PaymentID,
                    PayerId = paypalProInfo.PayerID,
                    OrderGuid = paypalProInfo.OrderGuid
                };

                // The payment is executed with the transaction ID, payer ID and order GUID taken
                // from the session.
                var response = await _paymentService.ExecutePaymentAsync(paypalPaymentRequest);

                // On failure each PayPal error is added to the model and to a text that is written
                // both through LogErrorAsync and through the logger.
                if (!response.Success)
                {
                    sb = new StringBuilder();
                    sb.AppendLine(await _localizationService.GetResourceAsync("Cart.PayPal.Error.PaymentFailed"));
                    sb.AppendLine(string.Format("PayPal payment ID: {0}, payer ID: {1}", paypalProInfo.PaymentID, paypalProInfo.PayerID));

                    foreach (var error in response.Errors)
                    {
                        sb.AppendLine(string.Format("PayPal error: {0}", error));
                        errorMessageModel.Warnings.Add(error);
                    }

                    await LogErrorAsync(sb.ToString());
                    await _logger.ErrorAsync(sb.ToString());

                    return View(GetViewName("Error"), errorMessageModel);
                }

                // The plugin is recorded as the customer's selected payment method for this store
                // before the order is placed, and the order request takes its GUID from the
                // response.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PayPalStandardProDefaults.SystemName, store.Id);

                var processPaymentRequest = new ProcessPaymentRequest()
                {
                    StoreId = store.Id,
                    CustomerId = customer.Id,
                    PaymentMethodSystemName = PayPalStandardProDefaults.SystemName,
                    OrderGuid = response.OrderGuid,
                };

                // The whole PayPal response is kept in the session under "PayPalPaymentResult".
                _httpContextAccessor.HttpContext.Session.Set("PayPalPaymentResult", response);

                // A missing address ID becomes 0; a null result skips the email fix below and is
                // logged as empty.
                var billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);

                if (EnableLogging)
                    await LogErrorAsync($"Billing address (ID={billingAddress?.Id}) e-mail: {billingAddress?.Email}");

                // An existing address whose email fails IsValidEmail is overwritten with the email
                // from the PayPal response and saved before the order is placed.
                if (billingAddress != null && !CommonHelper.IsValidEmail(billingAddress.Email))
                {
                    if (EnableLogging)
                        await LogErrorAsync($"Billing address: (e-mail = {billingAddress.Email}), but PayPal: (e-mail = {response.Email})");

                    billingAddress.Email = response.Email;

                    await _addressService.UpdateAddressAsync(billingAddress);
                }

                var shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);

                if (EnableLogging)
                    await LogErrorAsync($"Shipping address (ID={shippingAddress?.Id}) e-mail: {shippingAddress?.Email}");

                if (shippingAddress != null && !CommonHelper.IsValidEmail(shippingAddress.Email))
                {
                    if (EnableLogging)
                        await LogErrorAsync($"Shipping address: (e-mail = {shippingAddress.Email}), but PayPal: (e-mail = {response.Email})");

                    shippingAddress.Email = response.Email;

                    await _addressService.UpdateAddressAsync(shippingAddress);
                }

                var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);

                if (placeOrderResult.Success)
                {
                    // A note hidden from the customer records the PayPal payment and payer IDs on
                    // the new order.
                    var placedOrder = placeOrderResult.PlacedOrder;

                    var note = new OrderNote()
                    {
                        OrderId = placedOrder.Id,
                        Note = string.Format("Paid with PayPal. Payment ID: {0}, payer ID: {1}", paypalProInfo.PaymentID, paypalProInfo.PayerID),
                        DisplayToCustomer = false,
                        CreatedOnUtc = DateTime.UtcNow
                    };

                    await _orderService.InsertOrderNoteAsync(note);

                    // The stored order total is converted from the primary store currency into the
                    // working currency before the check. For example, 100.00 at a rate of 0.9
                    // becomes 90.00, rounded per currency if enabled and then to two places.
                    var placedOrderOrderTotal = placedOrder.OrderTotal;

                    if (_priceFormatter.SupportMultiCurrency)
                    {
                        placedOrderOrderTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(placedOrderOrderTotal, await _workContext.GetWorkingCurrencyAsync());

                        if (_shoppingCartSettings.RoundPricesDuringCalculation)
                        {
                            var priceCalculationService = EngineContext.Current.Resolve<IPriceCalculationService>();
                            placedOrderOrderTotal = await priceCalculationService.RoundPriceAsync(placedOrderOrderTotal, await _workContext.GetWorkingCurrencyAsync());
                        }

                        placedOrderOrderTotal = Math.Round(placedOrderOrderTotal, 2);
                    }

                    // Both totals are rounded to two places, so 25.004 and 25.00 match, while
                    // 25.01 against 25.00 logs an error and adds a hidden note; the order is kept
                    // and the redirect still happens.
                    if (!Math.Round(response.OrderTotal, 2).Equals(Math.Round(placedOrderOrderTotal, 2)))
                    {
                        var message = string.Format("PayPal order total {0} differs from the order total {1} (primary currency: {2}), order ID: {3}", response.OrderTotal, placedOrderOrderTotal, placedOrder.OrderTotal, placedOrder.Id);

                        await _logger.ErrorAsync(message);

                        note = new OrderNote()
                        {
                            OrderId = placedOrder.Id,
                            Note = message,
                            DisplayToCustomer = false,
                            CreatedOnUtc = DateTime.UtcNow
                        };

                        await _orderService.InsertOrderNoteAsync(note);
                    }

                    return RedirectToRoute("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });
                }

                // Reached when PlaceOrderAsync fails; the addresses are read again so the log
                // shows their emails after the updates above.
                var warningModel = new ErrorMessageModel();

                warningModel.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.OrderError.OrderCreated"));

                sb = new StringBuilder();
                sb.AppendLine(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.OrderError.OrderCreated"));
                var billingAddressId = customer.BillingAddressId ?? 0;
                var shippingAddressId = customer.ShippingAddressId ?? 0;
                billingAddress = await _addressService.GetAddressByIdAsync(billingAddressId);
                shippingAddress = await _addressService.GetAddressByIdAsync(shippingAddressId);
                sb.AppendLine($"Billing address (ID={billingAddress?.Id}): " + billingAddress?.Email);
                sb.AppendLine($"Shipping address (ID={shippingAddress?.Id}): " + shippingAddress?.Email);
                sb.AppendLine($"{placeOrderResult.Errors.Count()} errors during placing order: ");

                foreach (var error in placeOrderResult.Errors)
                {
                    sb.AppendLine("Error: " + error);
                    // Each placing error is shown to the customer with a fixed prefix, after the
                    // localized OrderCreated message.
                    warningModel.Warnings.Add($"Возникла ошибка: {error}");
                }

                await _logger.WarningAsync(sb.ToString());

                if (EnableLogging)
                    await LogErrorAsync(sb.ToString());

                // The model overload of ErrorMessage only renders the view and logs nothing, so
                // the warning log is written above.
                return ErrorMessage(warningModel);
            }
            catch (Exception exc)
            {
                // Any exception shows the localized OrderCreated message, and ErrorMessage logs it
                // as a warning together with the exception.
                return await ErrorMessage(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.OrderError.OrderCreated"), exc);
            }
        }
    }
}
