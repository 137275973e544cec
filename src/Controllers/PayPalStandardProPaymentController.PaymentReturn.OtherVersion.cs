/*
 * Handles the customer's return from PayPal for a recurring cart. It executes the billing
 * agreement through _payPalServices and, if that succeeds, places the order through nopCommerce's
 * order processing service. Between those two steps it records PayPal as the selected payment
 * method, keeps the agreement result in session, and replaces invalid e-mails on the billing and
 * shipping addresses with the one PayPal returned. A placed order gets a hidden note holding the
 * agreement token, and the customer is sent to checkout completion. Every failure builds an
 * ErrorMessageModel of warnings and logs the details.
 */
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers
{
    public partial class PayPalStandardProPaymentController : BasePaymentController
    {
        #region Methods

        /// <summary>
        /// Both arguments are bound from the request. The token is forwarded to the agreement call
        /// and written into the order note, while guid is used only as the OrderGuid of the
        /// agreement request.
        /// </summary>
        public virtual async Task<IActionResult> PaymentReturn(string token, string guid)
        {
            await AddToLogAsync(string.Format("PaymentReturn. guid: {0}, token: {1}", guid, token));

            //establish recurring status
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer,
                ShoppingCartType.ShoppingCart, store.Id);

            // Only a non-empty recurring cart is handled here. An empty cart or a one-time cart
            // sends the customer back to the cart page without calling PayPal.
            if (!cart.Any())
                return RedirectToRoute("ShoppingCart");

            if (!await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
                return RedirectToRoute("ShoppingCart");

            Guid.TryParse(guid, out var orderGuid);

            //create the request structure
            var request = new PayPalPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                OrderGuid = orderGuid,
                Token = token
            };

            // The result carries Success, Errors, Email and an OrderGuid. That OrderGuid, not the
            // one parsed from the guid argument, is the one passed on to order placement below.
            var result = await _payPalServices.ExecuteBillingAgreementAsync(request);

            //result must be successful
            if (!result.Success)
            {
                // Each agreement error goes both to the customer-facing warnings and to the log
                // text. The token appears only in the log text.
                var model = new ErrorMessageModel();
                var msg = new StringBuilder();
                msg.AppendLine(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.AgreementErrors"));
                msg.AppendLine($"Token: {token}");
                foreach (var error in result.Errors)
                {
                    msg.AppendLine($"Agreement Error: {error}");
                    model.Warnings.Add(error);
                }

                // The plugin log gets the message only when logging is enabled, but the error
                // below is written to the system log in every case.
                if (_settings.Logging)
                    await AddToLogAsync(msg.ToString());

                await _logger.ErrorAsync(msg.ToString());
                return ErrorMessage(model);
            }

            //set the selected payment name
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                PayPalStandardProDefaults.SystemName, store.Id);

            //execute the first transaction (zero dollars)
            var placeOrderParam = new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PayPalStandardProDefaults.SystemName,
                OrderGuid = result.OrderGuid
            };

            // The whole agreement result is stored in session under the key spelled
            // "PalPalResult", before PlaceOrderAsync runs. Anything that reads it must use exactly
            // that spelling.
            _webHelper.HttpContext.Session.Set("PalPalResult", result);

            // A missing billing address id falls back to 0, and the null checks that follow cover
            // the case where no address comes back.
            var billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);

            if (_settings.Logging)
                await AddToLogAsync($"BillingAddressId: {billingAddress?.Id}, Email: {billingAddress?.Email}");

            //if the returned email is invalid use the original email used to sign up with paypal
            if (billingAddress != null && !CommonHelper.IsValidEmail(billingAddress.Email))
            {
                // The replacement e-mail is saved on the address record itself, so it outlasts
                // this order.
                billingAddress.Email = result.Email;
                await _addressService.UpdateAddressAsync(billingAddress);
            }

            var shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);

            if (_settings.Logging)
                await AddToLogAsync($"ShippingAddressId: {shippingAddress?.Id}, Email: {shippingAddress?.Email}");

            if (shippingAddress != null)
            {
                // This is the same fallback as for billing, except that the e-mail being discarded
                // is first written to the plugin log when logging is on.
                if (!CommonHelper.IsValidEmail(shippingAddress.Email))
                {
                    if (_settings.Logging)
                        await AddToLogAsync($"{shippingAddress.Email} is invalid. Setting it to the email returned by PayPal ({result.Email}).");

                    shippingAddress.Email = result.Email;
                    await _addressService.UpdateAddressAsync(shippingAddress);
                }
            }

            // The request holds only the store, customer, payment method name and the agreement's
            // OrderGuid.
            var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(placeOrderParam);

            if (placeOrderResult.Success)
            {
                var order = placeOrderResult.PlacedOrder;
                // The token is kept in a note hidden from the customer, which ties the placed
                // order back to its billing agreement.
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = $"Billing Agreement Token: {token}",
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow,
                });

                return RedirectToRoute("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });
            }

            // The localized order-error text appears once as a customer warning and once at the
            // head of the log text.
            var errorModel = new ErrorMessageModel();
            errorModel.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.OrderErrors"));
            var errors = new StringBuilder();
            errors.AppendLine(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.OrderErrors"));

            // The addresses are read again so the logged e-mails show any replacement made above.
            var billing = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);
            var shipping = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);

            errors.AppendLine($"BillingAddressId: {billing?.Id}, Email: {billing?.Email}");
            errors.AppendLine($"ShippingAddressId: {shipping?.Id}, Email: {shipping?.Email}");

            foreach (var error in placeOrderResult.Errors)
            {
                errors.AppendLine($"Order Error: {error}");
                // Unlike the agreement branch, each warning here keeps the "Order Error:" prefix.
                errorModel.Warnings.Add($"Order Error: {error}");
            }

            // Order failures are logged as warnings, whereas agreement failures above are logged
            // as errors.
            await _logger.WarningAsync(errors.ToString());

            if (_settings.Logging)
                await AddToLogAsync(errors.ToString());

            return ErrorMessage(errorModel);
        }

        #endregion
    }
}
