/*
 * Reverses a PayPal payment through _paypalService and shows the customer an error page.
 * ReversePaymentAndShowErrorAsync logs the reversal outcome together with all three transaction
 * ids and the reasons. It then clears the checkout session keys and the customer's stored PayPal
 * access token for the store, and returns warnings whose first line depends on the flag the
 * reversal returned.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Nop.Web.Models.Checkout;

using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Services.Customers;

using Nop.Services.Localization;
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json;

using Nop.Services.Common;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Nop.Services.Helpers;
using Nop.Core.Http.Extensions;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using System.Collections;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers
{
    public partial class PayPalStandardProPaymentController : BasePaymentController
    {
        #region Methods

        private async Task<IActionResult> ReversePaymentAndShowErrorAsync(int storeId, PayPalPaymentResult payment, IEnumerable<string> errors, Customer customer) 
        {
            // The returned flag decides both the "Paid"/"Not paid" log text and which summary
            // message the customer sees.
            var paid = await _paypalService.ReversePaymentAsync(storeId, payment);
            await _logger.ErrorAsync(
                $@"{nameof(PayPalStandardProPaymentController)} - {nameof(ReversePaymentAndShowErrorAsync)}. " +
                $@"{(paid ? "Paid" : "Not paid")}, {nameof(PayPalPaymentResult.CaptureTransactionId)}: {payment.CaptureTransactionId}, " +
                $@"{nameof(PayPalPaymentResult.AuthorizationTransactionId)}: {payment.AuthorizationTransactionId}, " +
                $@"{nameof(PayPalPaymentResult.SubscriptionTransactionId)}: {payment.SubscriptionTransactionId} {nameof(PayPalPaymentResult.OrderGuid)}: {payment.OrderGuid}. {string.Join(";", errors)}" );
            // Both checkout keys are removed from session, so no checkout state from this attempt
            // stays there.
            await _httpContextAccessor.HttpContext.Session.RemoveAsync("CheckoutProgress");
            await _httpContextAccessor.HttpContext.Session.RemoveAsync("CheckoutState");

            // Overwrites the customer's PayPal access-token attribute for this store with null.
            await _genericAttributeService.SaveAttributeAsync<string>(customer, PaypalHelper.PaypalAccessTokenAttribute, null, storeId);

            // The first non-null id wins, in the order capture, authorization, subscription. For
            // example, when only a subscription id is set, that id is the one shown.
            var transactionId = payment.CaptureTransactionId ?? payment.AuthorizationTransactionId ?? payment.SubscriptionTransactionId;
            // The "completed" text appears only when paid is true and there is no subscription id.
            // An unpaid payment, or any subscription payment, gets the restart text with the
            // transaction id in {0}. Each lookup supplies an English fallback.
            var viewPaymentInfo = (paid && string.IsNullOrEmpty(payment.SubscriptionTransactionId)) ?
                await PaypalHelper.GetResourceAsync(_localizationService, "Plugins.Payments.PayPalStandardPro.ViewPaymentInfo", "Your payment has been completed.") : 
                string.Format(await PaypalHelper.GetResourceAsync(_localizationService, "Plugins.Payments.PayPalStandardPro.RestartPaymentInfo", "Your payment was not completed ({0}). Please restart the payment."), transactionId);
            var model = new ErrorMessageModel();
            model.Warnings.Add(viewPaymentInfo);
            // The caller's errors follow the summary line as separate warnings, in their original
            // order.
            foreach (var error in errors)
                model.Warnings.Add(error);
            return ErrorMessage(model);
        }

        #endregion
    }
}
