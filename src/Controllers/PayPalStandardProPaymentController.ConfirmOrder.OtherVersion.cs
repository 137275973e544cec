/*
 * Handles the customer's return from PayPal approval. It checks the payment and payer ids, loads
 * the cart, fetches the payment from _payPalService and compares PayPal's total with a freshly
 * calculated cart total. When they agree, it records PayPal as the selected payment method and
 * keeps the PayPal details in session. It then either renders the Confirm view or, with the
 * confirm page disabled, calls ConfirmOrderPOST directly. The cancel handlers only log the token
 * and redirect.
 */
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers
{
    public partial class PayPalStandardProPaymentController : BasePaymentController
    {
        #region Methods

        /// <summary>
        /// paymentID and payerID are required; token is only logged and stored, and may be empty.
        /// </summary>
        public async Task<IActionResult> ConfirmOrder(string paymentID, string token, string payerID)
        {
            if (_isLog)
            {
                // Logged only when _isLog is set, and before any validation, so rejected returns
                // are recorded too.
                await WriteLogAsync(string.Format("PayPal Pro PDT: ConfirmOrder paymentId: {0} token: {1} payerId: {2}", paymentID, token, payerID));
            }

            if (string.IsNullOrWhiteSpace(paymentID))
            {
                return await ErrorMessage(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalStandardPro.ErrorMessagePaymentIDRequired"));
            }
            if (string.IsNullOrWhiteSpace(payerID))
            {
                return await ErrorMessage(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalStandardPro.ErrorMessagePayerIDRequired"));
            }

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            // With no items there is nothing to confirm, so the customer goes to the homepage
            // instead of seeing an error.
            if (cart.Any() == false)
            {
                return RedirectToRoute("Homepage");
            }

            // The payment is looked up by store and PayPal payment id; the result supplies the
            // totals and order guid used below.
            var payPalPayment = await _payPalService.GetPaymentAsync(store.Id, paymentID);

            // On failure the customer sees a generic message, the three ids and each PayPal error,
            // and the same text is logged.
            if (!payPalPayment.Success)
            {
                var modelError = new ErrorMessageModel();
                modelError.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalStandardPro.Error"));

                modelError.Warnings.Add(string.Format("paymentID: {0}, payerID: {1}, token: {2}", paymentID, payerID, token));


                var sbError = new StringBuilder();
                sbError.AppendLine(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalStandardPro.Error"));
                sbError.AppendLine(string.Format("paymentID: {0}, payerID: {1}, token: {2}", paymentID, payerID, token));
                foreach (var error in payPalPayment.Errors)
                {
                    sbError.AppendLine(string.Format("Error:{0}", error));
                    modelError.Warnings.Add(string.Format("Error:{0}", error));
                }

                // The system log always gets the warning; the plugin log gets it only when _isLog
                // is set.
                await _logger.WarningAsync(sbError.ToString());

                if (_isLog)
                {
                    await WriteLogAsync(sbError.ToString());
                }

                return ErrorMessage(modelError);
            }

            #region Save to session

            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PayPalStandardProDefaults.SystemName, store.Id);
            var orderTotal = await CalculateOrderTotalAsync(cart);
            // A null total means the cart total could not be calculated, so nothing is stored in
            // session.
            if (orderTotal == null)
            {
                return await ErrorMessage(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalStandardPro.ErrorOrderTotalConvert")));
            }
            // The decimal comparison is exact: a PayPal total of 10.00 against a cart total of
            // 10.01 is rejected, and both values are passed into the localized message in that
            // order.
            if (payPalPayment.OrderTotal != orderTotal.Value)
            {
                return await ErrorMessage(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalStandardPro.ErrorOrderTotalNotMatch"), payPalPayment.OrderTotal, orderTotal.Value));
            }

            // Totals and order guid come from PayPal's record, not from the cart, so the session
            // keeps what PayPal approved.
            var paypalInfo = new PayPalStandardProInfo
            {
                PaymentMethodSystemName = PayPalStandardProDefaults.SystemName,
                PaymentID = paymentID,
                PayerID = payerID,
                Token = token,
                OrderGuid = payPalPayment.OrderGuid,
                OrderTotal = payPalPayment.OrderTotal,
                OrderSubTotal = payPalPayment.OrderSubTotal,
            };

            // Kept in session under PayPalStandardProInfo.InfoName; nothing is written there when
            // any check above fails.
            _httpContextAccessor.HttpContext.Session.Set(PayPalStandardProInfo.InfoName, paypalInfo);

            #endregion

            #region Confirm Page

            // With the confirm page off, the order is placed in this same request without showing
            // the Confirm view.
            if (!_payPalStandardProPaymentSettings.ShowConfirmPage)
            {
                return await ConfirmOrderPOST();
            }

            var model = PrepareConfirmationModel(cart);

            return View(GetViewName("Confirm"), model);

            #endregion
        }

        /// <summary>
        /// Logs the cancel unconditionally (not gated by _isLog) and returns the customer to the
        /// cart without changing any payment state.
        /// </summary>
        public async Task<IActionResult> CancelOrder(string token)
        {
            // Log
            await WriteLogAsync(string.Format("PayPal Pro PDT: Order Cancel token: {0}", token));

            return RedirectToRoute("ShoppingCart");
        }

        /// <summary>
        /// Logs the token unconditionally and sends the customer to their order history.
        /// </summary>
        public async Task<IActionResult> CancelRecurringPayment(string token)
        {
            // Log
            await WriteLogAsync(string.Format("PayPal Pro PDT: Cancel Recurring Payment Token: {0}", token));

            return RedirectToRoute("OrderHistory");
        }
        #endregion
    }
}
