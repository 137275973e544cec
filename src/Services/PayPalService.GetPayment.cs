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
    public async System.Threading.Tasks.Task<PayPalPaymentResult> GetPaymentAsync(int storeId, string paymentId)
    {
      PayPalPaymentResult paypalPaymentResult1 = new PayPalPaymentResult();
      if (string.IsNullOrWhiteSpace(paymentId))
        throw new Exception("PayPal validation request is empty");
      if (!PaypalHelper.IsValidId(paymentId))
      {
        paypalPaymentResult1.AddError("Invalid Order ID");
        return paypalPaymentResult1;
      }
      PayPalStandardProPaymentSettings paymentSettings = await this._settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(storeId);
      GetOrderResponse? orderResult = null;
      try
      {
        orderResult = await PaypalHelper.GetApiClient(paymentSettings, this.zendatraLogger).GetAsync<GetOrderResponse>("/v2/checkout/orders/" + paymentId);
        if (this.showDebugInfo)
          await this.LogDebugAsync($"Fetched Order ID {orderResult?.Id} (Status: {orderResult?.Status})");
        paypalPaymentResult1.OrderTotal = 0.0M;
        paypalPaymentResult1.OrderSubTotal = 0.0M;
        if (!"COMPLETED".Equals(orderResult?.Status, StringComparison.OrdinalIgnoreCase) && !"APPROVED".Equals(orderResult?.Status, StringComparison.OrdinalIgnoreCase))
          paypalPaymentResult1.AddError(string.Format("PayPal Order ID not completed: {0}. Please check and try again!", (object)orderResult?.Status));
        GetOrderPurchaseUnit? orderPurchaseUnit = orderResult?.PurchaseUnits?.FirstOrDefault<GetOrderPurchaseUnit>();
        if (orderPurchaseUnit != null)
        {
          if (orderPurchaseUnit.Amount != null)
          {
            paypalPaymentResult1.CurrencyCode = orderPurchaseUnit.Amount.CurrencyCode;
            decimal result2;
            if (decimal.TryParse(orderPurchaseUnit.Amount.Value, NumberStyles.Any, (IFormatProvider) CultureInfo.InvariantCulture, out result2))
              paypalPaymentResult1.OrderTotal = result2;
            if (orderPurchaseUnit.Amount.Breakdown?.ItemTotal != null)
            {
              decimal result3;
              if (decimal.TryParse(orderPurchaseUnit.Amount.Breakdown.ItemTotal.Value, NumberStyles.Any, (IFormatProvider) CultureInfo.InvariantCulture, out result3))
                paypalPaymentResult1.OrderSubTotal = result3;
            }
          }
          PayPalPaymentResult paypalPaymentResult2 = paypalPaymentResult1;
          string str = !string.IsNullOrWhiteSpace(orderPurchaseUnit.CustomId) ? orderPurchaseUnit.CustomId : orderPurchaseUnit.InvoiceId;
          paypalPaymentResult2.OrderGuid = await this.GetOrderGuidAsync(str);
          paypalPaymentResult2 = (PayPalPaymentResult) null;
        }
        paypalPaymentResult1.Email = orderResult?.Payer?.EmailAddress;
        if (this.showDebugInfo)
        {
          StringBuilder sb = new StringBuilder();
          sb.AppendLine("Fetched Order detail:");
          sb.AppendLine(string.Format("Status: {0}", (object) orderResult?.Status));
          sb.AppendLine(string.Format("Order Total: {0}", (object) paypalPaymentResult1.OrderTotal));
          sb.AppendLine(string.Format("Order Sub Total: {0}", (object) paypalPaymentResult1.OrderSubTotal));
          sb.AppendLine(string.Format("Order Guid: {0}", (object) paypalPaymentResult1.OrderGuid));
          await this.LogDebugAsync(sb.ToString());
        }
      }
      catch (PayPalV2Exception ex)
      {
        await this.LogDebugAsync("PayPal error: " + ex.Message);
        this.AddStatusMessages(paypalPaymentResult1, ex);
      }
      catch (Exception ex)
      {
        await this.LogDebugAsync("Unexpected PayPal error: " + Environment.NewLine + PayPalService.GetFullExceptionMessage(ex));
        paypalPaymentResult1.AddError(ex.Message);
      }
      return paypalPaymentResult1;
    }

    private async System.Threading.Tasks.Task LogDebugAsync(string message)
    {
      if (this.showDebugInfo && this.zendatraLogger != null)
        await this.zendatraLogger.LogMessageAsync(message);
    }

    public async System.Threading.Tasks.Task<string?> SanitizePhoneNumberAsync(string? phoneNumber)
    {
      if (string.IsNullOrWhiteSpace(phoneNumber))
        return (string) null;
      string result;
      try
      {
        Regex regex = new Regex(@"[^\d]");
        string input = phoneNumber;
        string replacement = "";
        result = regex.Replace(input, replacement);
      }
      catch (ArgumentException ex)
      {
        await this.LogDebugAsync(string.Format("Could not sanitize phone number - {0}", (object) ex.Message));
        result = (string) null;
      }
      return result;
    }

    public async System.Threading.Tasks.Task<Guid> GetOrderGuidAsync(string? invoiceRef)
    {
      if (string.IsNullOrWhiteSpace(invoiceRef))
        return Guid.Empty;
      Order order = await this.GetOrderByInvoiceNumberAsync(invoiceRef);
      Guid orderGuid;
      if (order != null)
      {
        orderGuid = order.OrderGuid;
      }
      else
      {
        Guid result;
        orderGuid = System.Guid.TryParse(invoiceRef, out result) ? result : Guid.Empty;
      }
      return orderGuid;
    }

    public async System.Threading.Tasks.Task<string?> GetStateProvinceCodeAsync(Nop.Core.Domain.Common.Address? address)
    {
      if (address == null)
        return (string) null;
      int? stateProvinceId = address.StateProvinceId;
      if (stateProvinceId.HasValue && stateProvinceId.Value != 0)
      {
        Country country = await this._countryService.GetCountryByIdAsync(address.CountryId.GetValueOrDefault());
        if (country != null)
        {
          StateProvince address1 = await this._stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.GetValueOrDefault());
          if (address1 != null)
          {
            if (!string.IsNullOrWhiteSpace(address1.Abbreviation))
              return address1.Abbreviation;
            return address1.Name;
          }
        }
      }
      return (string) null;
    }
  }
}
