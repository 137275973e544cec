/*
 * Gathers the reasons a cart cannot be checked out, and renders a logged error page.
 * GetCartWarningsAsync merges three kinds of warning into one list: cart-level warnings (using the
 * customer's stored checkout attributes), item-level warnings for every cart line, and at most one
 * minimum-amount message from ValidateMinOrderAmountsAsync. The checkout handlers stop as soon as
 * the list has any entry. ShowErrorAsync logs a message as a warning, puts it in an
 * ErrorMessageModel and returns the ErrorMessage result; it also writes a debug log entry when
 * _showDebugInfo is set.
 */
using System.Text;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers
{
    public partial class PayPalStandardProPaymentController : BasePaymentController
    {
        private async Task<IActionResult> ShowErrorAsync(string errorMessage, Exception exc)
        {
            // The same text goes to the system log and to the customer; exc may be null, as the
            // check below allows.
            await _logger.WarningAsync(errorMessage, exc, null);

            var model = new ErrorMessageModel();
            model.Warnings.Add(errorMessage);

            // Debug output goes through LogAsync, which is separate from the system log above, and
            // is written only when _showDebugInfo is on.
            if (_showDebugInfo)
            {
                var debugInfo = new StringBuilder();
                debugInfo.AppendLine(errorMessage);
                if (exc != null)
                    debugInfo.AppendLine(string.Format("", exc.Message));
                await LogAsync(debugInfo.ToString());
            }

            return ErrorMessage(model);
        }

        private async Task<IList<string>> GetCartWarningsAsync(Customer customer, int storeId, IList<ShoppingCartItem> cart)
        {
            // Checkout attributes are read per customer and store, so the cart-level check sees
            // the customer's current selections.
            var checkoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId, null);
            // The warnings are copied into a new list so that item and minimum-amount warnings can
            // be appended.
            var warnings = new List<string>(await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributesXml, true));

            // Each line is revalidated against its product as loaded now, with one product lookup
            // per cart item; an empty cart adds nothing here.
            foreach (var item in cart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                warnings.AddRange(await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer, item.ShoppingCartType, product, storeId,
                    item.AttributesXml, item.CustomerEnteredPrice, item.RentalStartDateUtc, item.RentalEndDateUtc, item.Quantity,
                    false, item.Id, true, true, true, true, true));
            }

            // An empty string means both minimums are met.
            var minOrderWarning = await ValidateMinOrderAmountsAsync(cart);
            if (!string.IsNullOrEmpty(minOrderWarning))
                warnings.Add(minOrderWarning);

            return warnings;
        }

        /// <summary>
        /// The subtotal minimum is checked before the total minimum and the first failure wins, so
        /// at most one message is returned; the result is empty when both pass.
        /// </summary>
        private async Task<string> ValidateMinOrderAmountsAsync(IList<ShoppingCartItem> cart)
        {
            if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
            {
                // The configured minimum is held in the primary store currency and converted to
                // the customer's working currency, so the message shows the amount they see; for
                // example, a minimum of 50 at a rate of 0.9 is shown as 45.
                var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, await _workContext.GetWorkingCurrencyAsync());
                return string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderSubtotalAmount"),
                    await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false));
            }

            if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
            {
                var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, await _workContext.GetWorkingCurrencyAsync());
                return string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderTotalAmount"),
                    await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false));
            }

            return string.Empty;
        }
    }
}
