using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Models.Checkout;
using Nop.Web.Models.Order;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers;

/// <summary>
/// Represents the controller handling the payment for Paypal Standard Pro
/// </summary>
public partial class PayPalStandardProPaymentController : BasePaymentController
{
    #region Methods

    /// <summary>
    /// Gets an address by address identifier
    /// </summary>
    /// <param name="addressId1">Address identifier</param>
    /// <param name="addressId2">Fallback address identifier</param>
    /// <returns>Address</returns>
    protected virtual async Task<Address> GetAddressByIdAsync(int? addressId1, int? addressId2)
    {
        // A null identifier is passed as 0, and the second identifier is tried only when the first
        // lookup returns null.
        var address = await _addressService.GetAddressByIdAsync(addressId1 ?? 0);
        address ??= await _addressService.GetAddressByIdAsync(addressId2 ?? 0);

        return address;
    }

    /// <summary>
    /// Gets the shopping cart total
    /// </summary>
    /// <param name="shoppingCart">Shopping cart</param>
    /// <returns>Shopping cart total</returns>
    protected virtual async Task<decimal?> GetShoppingCartTotalAsync(IList<ShoppingCartItem> shoppingCart)
    {
        return (await _orderTotalCalculationService.GetShoppingCartTotalAsync(shoppingCart, null, true)).shoppingCartTotal;
    }

    /// <summary>
    /// Gets an order total to transfer to PayPal
    /// </summary>
    /// <param name="shoppingCart">Shopping cart</param>
    /// <returns>Order total</returns>
    protected virtual async Task<decimal?> GetTotalAsync(IList<ShoppingCartItem> shoppingCart)
    {
        var total = await GetShoppingCartTotalAsync(shoppingCart);
        // A cart total that cannot be calculated yields null rather than zero, so callers can tell
        // "no total" from a free order.
        if (!total.HasValue)
            return null;

        if (_paypalPaymentSettings.SupportMultiCurrency)
        {
            // The cart total is computed in the primary store currency, so it is converted to the
            // shopper's working currency before being sent.
            total = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(total.Value, await _workContext.GetWorkingCurrencyAsync());
            // Store rounding is applied only to the converted amount; without multi-currency the
            // primary-currency total reaches the final two-place rounding unchanged.
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
                total = await EngineContext.Current.Resolve<IPriceCalculationService>().RoundPriceAsync(total.Value, await _workContext.GetWorkingCurrencyAsync());
        }

        // Always rounds to two decimal places, after any currency conversion and store rounding,
        // so the amount sent has cents precision; e.g. 12.3456 becomes 12.35 with the default
        // midpoint-to-even rule.
        return Math.Round(total.Value, 2);
    }

    /// <summary>
    /// Log a message
    /// </summary>
    /// <param name="message">Message</param>
    protected virtual async Task LogAsync(string message)
    {
        // Messages are written only when debug info is enabled and a logger is present; otherwise
        // they are dropped silently.
        if (_showDebugInfo && _logger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    #endregion
}
