/*
 * Reads an existing PayPal v2 checkout order by id without changing it and turns it into a
 * PayPalPaymentResult. Small helpers used by the payment flow sit alongside. GetPaymentAsync
 * records amount, item subtotal, currency, payer email and the local order GUID, and flags any
 * order that is not COMPLETED or APPROVED as an error while still filling those fields.
 * GetOrderGuidAsync maps a PayPal reference to an order GUID through GetOrderByInvoiceNumberAsync,
 * and the phone and state helpers shape address data. LogDebugAsync writes only when debug output
 * is on and a logger exists.
 */
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Web.Framework.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Services
{
  public partial class PayPalService : IPayPalService
  {
    /// <summary>
    /// Errors are reported on the returned result. Only a blank paymentId throws.
    /// </summary>
    public async Task<PayPalPaymentResult> GetPaymentAsync(int storeId, string paymentId)
    {
      var paymentResult = new PayPalPaymentResult();
      if (string.IsNullOrWhiteSpace(paymentId))
        throw new Exception("PayPal validation request is empty");
      // An id that fails the check returns before settings are loaded or PayPal is called, because
      // the id is appended to the API path below.
      if (!PaypalHelper.IsValidId(paymentId))
      {
        paymentResult.AddError("Invalid Order ID");
        return paymentResult;
      }
      var paymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(storeId);
      GetOrderResponse orderResult = null;
      try
      {
        orderResult = await PaypalHelper.GetApiClient(paymentSettings, zendatraLogger).GetAsync<GetOrderResponse>("/v2/checkout/orders/" + paymentId);
        if (showDebugInfo)
          await LogDebugAsync($"Fetched Order ID {orderResult?.Id} (Status: {orderResult?.Status})");
        paymentResult.OrderTotal = decimal.Zero;
        paymentResult.OrderSubTotal = decimal.Zero;
        // A null response leaves Status null, which matches neither accepted value, so a missing
        // order produces this error too. The fields below are filled regardless.
        if (!"COMPLETED".Equals(orderResult?.Status, StringComparison.OrdinalIgnoreCase) && !"APPROVED".Equals(orderResult?.Status, StringComparison.OrdinalIgnoreCase))
          paymentResult.AddError(string.Format("PayPal Order ID not completed: {0}. Please check and try again!", orderResult?.Status));
        var orderPurchaseUnit = orderResult?.PurchaseUnits?.FirstOrDefault();
        if (orderPurchaseUnit != null)
        {
          if (orderPurchaseUnit.Amount != null)
          {
            paymentResult.CurrencyCode = orderPurchaseUnit.Amount.CurrencyCode;
            // Amount.Value is the purchase unit total and Breakdown.ItemTotal is the items-only
            // sum; each is parsed with the invariant culture and stays zero when absent or
            // unparsable. For example, Value "25.00" with ItemTotal "20.00" gives OrderTotal 25.00
            // and OrderSubTotal 20.00.
            if (decimal.TryParse(orderPurchaseUnit.Amount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var orderTotal))
              paymentResult.OrderTotal = orderTotal;
            if (orderPurchaseUnit.Amount.Breakdown?.ItemTotal != null)
            {
              if (decimal.TryParse(orderPurchaseUnit.Amount.Breakdown.ItemTotal.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var orderSubTotal))
                paymentResult.OrderSubTotal = orderSubTotal;
            }
          }
          // CustomId wins over InvoiceId when both are set. With no purchase unit, OrderGuid keeps
          // its default.
          var invoiceRef = !string.IsNullOrWhiteSpace(orderPurchaseUnit.CustomId) ? orderPurchaseUnit.CustomId : orderPurchaseUnit.InvoiceId;
          paymentResult.OrderGuid = await GetOrderGuidAsync(invoiceRef);
        }
        paymentResult.Email = orderResult?.Payer?.EmailAddress;
        if (showDebugInfo)
        {
          var sb = new StringBuilder();
          sb.AppendLine("Fetched Order detail:");
          sb.AppendLine(string.Format("Status: {0}", orderResult?.Status));
          sb.AppendLine(string.Format("Order Total: {0}", paymentResult.OrderTotal));
          sb.AppendLine(string.Format("Order Sub Total: {0}", paymentResult.OrderSubTotal));
          sb.AppendLine(string.Format("Order Guid: {0}", paymentResult.OrderGuid));
          await LogDebugAsync(sb.ToString());
        }
      }
      catch (PayPalV2Exception ex)
      {
        await LogDebugAsync("PayPal error: " + ex.Message);
        AddStatusMessages(paymentResult, ex);
      }
      catch (Exception ex)
      {
        await LogDebugAsync("Unexpected PayPal error: " + Environment.NewLine + GetFullExceptionMessage(ex));
        paymentResult.AddError(ex.Message);
      }
      return paymentResult;
    }

    /// <summary>
    /// Requires both the showDebugInfo flag and a non-null logger, so callers may pass messages
    /// without checking the flag themselves.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
      if (showDebugInfo && zendatraLogger != null)
        await zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Strips every non-digit, so "+1 (555) 010-2000" becomes "15550102000". Blank input returns
    /// null, and input with no digits becomes an empty string. A regex ArgumentException is logged
    /// and yields null.
    /// </summary>
    public async Task<string> SanitizePhoneNumberAsync(string phoneNumber)
    {
      if (string.IsNullOrWhiteSpace(phoneNumber))
        return null;
      string result;
      try
      {
        result = new Regex(@"[^\d]").Replace(phoneNumber, "");
      }
      catch (ArgumentException ex)
      {
        await LogDebugAsync(string.Format("Could not sanitize phone number - {0}", ex.Message));
        result = null;
      }
      return result;
    }

    /// <summary>
    /// Resolution order: a blank reference gives Guid.Empty. An order found by
    /// GetOrderByInvoiceNumberAsync gives its OrderGuid. Otherwise the reference itself is parsed
    /// as a GUID, falling back to Guid.Empty. A GUID reference with no matching order therefore
    /// still returns that GUID.
    /// </summary>
    public async Task<Guid> GetOrderGuidAsync(string invoiceRef)
    {
      if (string.IsNullOrWhiteSpace(invoiceRef))
        return Guid.Empty;
      var order = await GetOrderByInvoiceNumberAsync(invoiceRef);
      Guid orderGuid;
      if (order != null)
      {
        orderGuid = order.OrderGuid;
      }
      else
      {
        orderGuid = Guid.TryParse(invoiceRef, out var result) ? result : Guid.Empty;
      }
      return orderGuid;
    }

    public async Task<string> GetStateProvinceCodeAsync(Address address)
    {
      if (address == null)
        return null;
      int? stateProvinceId = address.StateProvinceId;
      // A missing or zero StateProvinceId means no state was chosen, and null is returned without
      // any lookups.
      if (stateProvinceId.HasValue && stateProvinceId.Value != 0)
      {
        // The country must resolve before the state is looked up; if it does not, null is returned
        // even for a valid state id.
        var country = await _countryService.GetCountryByIdAsync(address.CountryId.GetValueOrDefault());
        if (country != null)
        {
          var stateProvince = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.GetValueOrDefault());
          if (stateProvince != null)
          {
            // The abbreviation is preferred, with the full name as the fallback when the
            // abbreviation is blank.
            if (!string.IsNullOrWhiteSpace(stateProvince.Abbreviation))
              return stateProvince.Abbreviation;
            return stateProvince.Name;
          }
        }
      }
      return null;
    }
  }
}
