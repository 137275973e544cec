/*
 * Handles the return from PayPal after the customer approves a payment. ConfirmOrder resolves the
 * PayPal order id, requires a payer id, loads the cart and fetches the payment through
 * _paypalService. It then checks, in order, the order guid, a recalculated cart total and the cart
 * currency. Only when all of these agree is a PayPalStandardProInfo stored in session under
 * PayPalPaymentInfoSessionValue, the key ConfirmOrderPOST reads back; then either the Confirm view
 * is shown or ConfirmOrderPOST runs directly. CancelOrder and CancelRecurringPayment just log the
 * token and redirect.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Text;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Filters;
using ErrorMessageModel = MelveVo.Plugin.Payments.PayPalStandardPro.Models.ErrorMessageModel;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers;

/// <summary>
/// Represents a payment controller
/// </summary>
public partial class PayPalStandardProPaymentController : BasePaymentController
{
    /// <summary>
    /// Process confirmation then return to the checkout on complete
    /// </summary>
    public async Task<IActionResult> ConfirmOrder(string paymentID, string token, string payerID)
    {
        // The debug trace shows the raw ids plus the order id chosen by the same rule as the next
        // step.
        if (_showDebugInfo)
        {
            await LogAsync(string.Format(
                "PayPalStandard secure | ConfirmOrder | 01. _PaymentID={0} _token={1} _payerID={2} _orderId={3}",
                paymentID, token, payerID, string.IsNullOrWhiteSpace(paymentID) ? token : paymentID));
        }
        // paymentID wins and token is the fallback: an empty paymentID with token "ABC" gives an
        // order id of "ABC".
        var orderId = string.IsNullOrWhiteSpace(paymentID) ? token : paymentID;
        if (string.IsNullOrWhiteSpace(orderId))
        {
            var message = await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.PayPalStandardPro.Errors.Token.Tag");
            return await ErrorMessage(message, null);
        }

        // The payer id has no fallback and must be present.
        if (string.IsNullOrWhiteSpace(payerID))
        {
            var message = await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.PayPalStandardPro.Errors.PayerID.Tag");
            return await ErrorMessage(message, null);
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        // An emptied cart sends the customer back to the cart page.
        if (!cart.Any())
        {
            return RedirectToRoute("ShoppingCart");
        }

        var result = await _paypalService.GetPaymentAsync(store.Id, orderId);
        // The customer sees a generic message, the order and payer ids and each PayPal error; the
        // log gets the same lines.
        if (!result.Success)
        {
            var modelError = new ErrorMessageModel();
            modelError.Warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.PayPalStandardPro.Customer.Message"));
            modelError.Warnings.Add(string.Format("PayPal Order={0} PayerID={1}", orderId, payerID));

            var sbError = new StringBuilder();
            sbError.AppendLine(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.PayPalStandardPro.Customer.Message"));
            sbError.AppendLine(string.Format("PayPal Order={0} PayerID={1}", orderId, payerID));
            foreach (var sError in result.Errors)
            {
                sbError.AppendLine(string.Format("Error: {0}", sError));
                modelError.Warnings.Add(string.Format("Error {0}", sError));
            }
            await _logger.WarningAsync(sbError.ToString());
            if (_showDebugInfo)
            {
                await LogAsync(sbError.ToString());
            }
            return ErrorMessage(modelError);
        }

        // A payment whose order guid fails the check against this customer and store is not
        // reported as an error; instead the customer is sent back to the payment info page to
        // start again.
        if (!await IsOrderGuidValidAsync(customer, store.Id, result.OrderGuid))
            return await ConfirmOrderRedirectToPaymentInfoPage();

        // PayPal is recorded as the selected payment method for this store before the totals are
        // compared.
        await _genericAttributeService.SaveAttributeAsync(customer,
            NopCustomerDefaults.SelectedPaymentMethodAttribute,
            PayPalStandardProDefaults.SystemName, store.Id);

        var orderTotal = await GetTotalAsync(cart);
        // A missing total stops here with a localized error, and no session data is written.
        if (!orderTotal.HasValue)
        {
            var message = await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.PayPalStandardPro.Controller.Exception");
            return await ErrorMessage(string.Format(message), null);
        }

        // Totals must match exactly; for example, 25.00 from PayPal against 25.50 in the cart
        // fails, and both amounts are formatted into the message.
        if (!result.OrderTotal.Equals(orderTotal.Value))
        {
            var message = await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.PayPalStandardPro.Exception.Error7");
            return await ErrorMessage(string.Format(message, result.OrderTotal, orderTotal.Value), null);
        }

        var returnCurrencyCode = result.CurrencyCode;
        var currencyCode = await _paypalService.GetCartCurrencyCodeAsync(store.Id);
        // Currency codes compare case-insensitively, so "usd" matches "USD"; a mismatch returns
        // the customer to the payment info page, just like an invalid guid.
        if (!(String.Equals(returnCurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase)))
        {
            return await ConfirmOrderRedirectToPaymentInfoPage();
        }

        // CurrencyCode is stored so that ConfirmOrderPOST can check it again against the cart
        // currency.
        var payPalStandardProInfo = new PayPalStandardProInfo
        {
            PaymentMethodSystemName = PayPalStandardProDefaults.SystemName,
            PaymentID = orderId,
            PayerID = payerID,
            Token = token,
            OrderGuid = result.OrderGuid,
            OrderTotal = result.OrderTotal,
            OrderSubTotal = result.OrderSubTotal,
            CurrencyCode = result.CurrencyCode
        };

        await _httpContextAccessor.HttpContext.Session
            .SetAsync(PayPalStandardProDefaults.PayPalPaymentInfoSessionValue, payPalStandardProInfo);

        // Without the confirm page, the order is placed in this same request.
        if (!_paypalPaymentSettings.ShowConfirmPage)
        {
            return await ConfirmOrderPOST();
        }

        var model = PrepareConfirmOrderModel(cart);

        return View(GetViewName("Confirm"), model);
    }

    /// <summary>
    /// Cancel the order when the order is cancelled from PayPal
    /// </summary>
    public async Task<IActionResult> CancelOrder(string token)
    {
        // Logged unconditionally; the customer returns to the payment info page to choose again.
        await LogAsync(string.Format("PayPalStandard secure | CancelOrder Called | {0}", token));
        return RedirectToRoute("CheckoutPaymentInfo");
    }

    /// <summary>
    /// Handle the cancellation request for recurring payment from PayPal and redirect to profile page
    /// </summary>
    public async Task<IActionResult> CancelRecurringPayment(string token)
    {
        // Logged unconditionally; the customer is sent to the profile page.
        await LogAsync(string.Format("PayPalStandard secure | CancelRecurringPayment | {0}", token));
        return RedirectToRoute("CustomerProfile");
    }
}
