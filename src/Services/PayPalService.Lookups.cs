/*
 * Lookup helpers that resolve addresses, currency codes, country codes and orders for the PayPal
 * flow. Each one falls back to a second source when the first yields nothing: a second address id,
 * the store's primary currency, the shipping origin address, or a custom order number followed by
 * a numeric order id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using MelveVo.Plugin.Payments.PayPalStandardPro.Domain;
using Microsoft.AspNetCore.Http.Features;
using System.Net.Http;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using Nop.Services.Customers;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Services
{
    /// <summary>
    /// Represents paypal service
    /// </summary>
    public partial class PayPalService : IPayPalService
    {
        /// <summary>
        /// Returns the address for the first id, or for the second when the first gives none. A
        /// null id becomes 0 before the lookup.
        /// </summary>
        private async Task<Address> GetShipAddressAsync(int? addressId1, int? addressId2)
        {
            return await _addressService.GetAddressByIdAsync(addressId1.GetValueOrDefault()) ?? await _addressService.GetAddressByIdAsync(addressId2.GetValueOrDefault());
        }
        /// <summary>
        /// Gets paypal currency code
        /// </summary>
        /// <param name="storeId">Store identifier</param>
        /// <returns>Currency code</returns>
        public async Task<string> GetCartCurrencyCodeAsync(int storeId)
        {
            var settings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(storeId);
            // With multi-currency support the customer's working currency is used; otherwise the
            // primary store currency is used. A currency that cannot be found gives a null code.
            var currency = settings.SupportMultiCurrency ? await _workContext.GetWorkingCurrencyAsync()
                : await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            return currency?.CurrencyCode;
        }

        /// <summary>
        /// Gets customer shipping address 2-letter ISO code
        /// </summary>
        /// <param name="address">Address</param>
        /// <returns>ISO code</returns>
        async Task<string> GetShippingCountryCodeAsync(Address address)
        {
            if (address != null)
            {
                var country = await _countryService.GetCountryByIdAsync(address.CountryId.GetValueOrDefault());
                if (country != null)
                    return country.TwoLetterIsoCode;
            }

            //try get origin address
            if (_shippingSettings.ShippingOriginAddressId > 0)
            {
                address = await _addressService.GetAddressByIdAsync(_shippingSettings.ShippingOriginAddressId);
                if (address != null)
                    return (await _countryService.GetCountryByIdAsync(address.CountryId.GetValueOrDefault()))?.TwoLetterIsoCode;
            }

            return default;
        }

        /// <summary>
        /// Gets the order of a PayPal invoice number
        /// </summary>
        /// <param name="invoiceNumber">PayPal invoice number</param>
        /// <returns>The asynchronous task whose result contains an order</returns>
        public async Task<Order> GetOrderByInvoiceNumberAsync(string invoiceNumber)
        {
            if (string.IsNullOrWhiteSpace(invoiceNumber))
                return default;

            // Any string that parses as a GUID is treated only as an order GUID. A miss returns
            // null, and the prefix check is never reached for it.
            if (Guid.TryParse(invoiceNumber, out var guid))
                return await _orderService.GetOrderByGuidAsync(guid);

            // After the prefix is removed, the remainder is tried first as a custom order number
            // and then as a numeric order id. For example, the prefix followed by "1042" finds the
            // order whose custom number is "1042", or else order id 1042.
            if (invoiceNumber.StartsWith(Constants.CustomOrderNumberPrefix))
            {
                invoiceNumber = invoiceNumber[Constants.CustomOrderNumberPrefix.Length..];
                var order = await _orderService.GetOrderByCustomOrderNumberAsync(invoiceNumber);
                if (order != null)
                    return order;

                if (int.TryParse(invoiceNumber, out var id))
                    return await _orderService.GetOrderByIdAsync(id);
            }

            // A reference without the prefix that is not a GUID returns null.
            return default;
        }
    }
}
