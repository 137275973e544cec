using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nop.Core.Domain.Payments;
using Nop.Services.Attributes;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers
{
    public partial class PayPalStandardProPaymentController : BasePaymentController
    {
        #region Utilities

        private async Task SendDebugEmailAsync(string message)
        {
            if (_showDebugInfo)
            {
            }
        }

        /// <summary>
        /// Gets the view name based on the provided value.
        /// </summary>
        /// <param name="viewname">The view name.</param>
        /// <returns>The full view name.</returns>
        protected string GetViewName(string viewname)
        {
            return $"~/Plugins/Payments.PayPalStandardPro/Views/{viewname}.cshtml";
        }

        /// <summary>
        /// Gets the first address found of two.
        /// </summary>
        /// <param name="addressId1">The ID of the first address.</param>
        /// <param name="addressId2">The ID of the second address.</param>
        /// <returns>The address.</returns>
        private async Task<Address> GetFirstAddressAsync(int? addressId1, int? addressId2)
        {
            var addresses = await _addressService.GetAddressesByIdsAsync(new[] { (int)addressId1, (int)addressId2 });
            return addresses.FirstOrDefault();
        }

        /// <summary>
        /// Gets the subtotal of the shopping cart items, without discount.
        /// </summary>
        /// <param name="shoppingCart">The list of shopping cart items.</param>
        /// <returns>The total price of the shopping cart items.</returns>
        private async Task<decimal?> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> shoppingCart)
        {
            var cultureInfo = CultureInfo.InvariantCulture;
            var subTotal = (await _orderTotalCalculationService
                   .GetShoppingCartSubTotalAsync(shoppingCart, true)).subTotalWithoutDiscount.ToString("0.00", cultureInfo);
            return decimal.TryParse(subTotal, out decimal value) ? value : (decimal?)null;
        }

        private PayPalConfirmModel PreparePayPalConfirmModel(IList<ShoppingCartItem> shoppingCart)
        {

            var model = new PayPalConfirmModel
            {
                TermsOfServiceOnOrderConfirmPage = _orderSettings.TermsOfServiceOnOrderConfirmPage
            };
            return model;
        }

        #endregion
        #region PayPal ERROR
        public IActionResult ErrorMessage(ErrorMessageModel model)
        {
            return View(GetViewName("ErrorPaymentInfo"), model);
        }

        public async Task<IActionResult> ErrorMessage(string errorMessage, Exception exc = null)
        {
            // Log error for sys admin
            await _logger.WarningAsync(errorMessage, exc);

            // Inform user about error
            ErrorMessageModel errorModel = new()
            {

            };
            errorModel.Warnings.Add(errorMessage);

            // Send a debug email to store manager
            if (_showDebugInfo)
            {
                var message = new StringBuilder();
                message.AppendLine(errorMessage);
                if (exc != null)
                {
                    message.AppendLine($"Exception: {exc.Message}");
                }
                await SendDebugEmailAsync(message.ToString());
            }
            return ErrorMessage(errorModel);
        }

        #endregion
    }
}
