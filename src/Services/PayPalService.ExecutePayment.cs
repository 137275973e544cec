/*
 * Completes a PayPal v2 checkout order that the buyer has already approved. It posts to the
 * order's authorize or capture endpoint, and the store's TransactMode setting decides which one.
 * From the response it takes the first purchase unit's first authorization or capture, which
 * supplies the transaction id, status, amount and currency, plus the reference that
 * GetOrderGuidAsync turns into the local order GUID. Processor and payment-source details are
 * applied in their own try, so failing to apply them never fails the payment. Apart from a blank
 * TransactionId, which throws, every failure ends up as an error on the returned
 * PayPalPaymentResult.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalStandardPro.Domain;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Services;

public partial class PayPalService : IPayPalService
{
    /// <summary>
    /// Returns a result even when PayPal fails: PayPalV2Exception and any other exception raised
    /// inside the try are logged and turned into errors on the result. Callers must therefore check
    /// the result's errors rather than rely on exceptions.
    /// </summary>
    public async Task<PayPalPaymentResult> ExecutePaymentAsync(PayPalPaymentRequest processPaymentRequest)
    {
        var result = new PayPalPaymentResult();

        // A blank id is a caller error and throws. An id that fails the format check below is
        // instead reported as a result error. Settings are not loaded in either case.
        if (string.IsNullOrWhiteSpace(processPaymentRequest.TransactionId))
            throw new Exception("TransactionId is required.");

        // Validate the transaction ID before it is used in the PayPal API path.
        if (!PaypalHelper.IsValidId(processPaymentRequest.TransactionId))
        {
            result.AddError("Invalid transaction ID.");
            return result;
        }

        // Settings are loaded for the request's store, so the API client and TransactMode match
        // the store the order belongs to.
        var settings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(
            processPaymentRequest.StoreId);

        try
        {
            var apiClient = PaypalHelper.GetApiClient(settings, zendatraLogger);
            // This one flag decides both the endpoint path and which collection of the response,
            // Authorizations or Captures, is read further down.
            var isAuthorize = settings.TransactMode == TransactMode.Authorize;
            var orderPath = isAuthorize
                ? $"v2/checkout/orders/{processPaymentRequest.TransactionId}/authorize"
                : $"v2/checkout/orders/{processPaymentRequest.TransactionId}/capture";

            if (showDebugInfo)
            {
                await LogDebugAsync($"Debug PayPal Post Processing GET Order.{Environment.NewLine}Order Id: {orderPath}");
            }

            // The POST has no body, and the order id travels only in the path. The response may be
            // null, which is why every access below uses null-conditional operators; a null order
            // ends in the missing-authorization or missing-capture error.
            var order = await apiClient.PostEmptyAsync<CaptureOrderResponse>(orderPath);

            if (showDebugInfo)
            {
                await LogDebugAsync($"Debug PayPal PostProcessing Order.{Environment.NewLine}Order Status: {order?.Status}");
            }

            // Totals start at zero, so an amount that PayPal omits or that does not parse leaves
            // zero. This method assigns no other subtotal.
            result.OrderTotal = decimal.Zero;
            result.OrderSubTotal = decimal.Zero;
            result.Email = order?.Payer?.EmailAddress;

            // Only the first purchase unit is examined, and within it only the first authorization
            // or capture; any further ones are ignored.
            var purchaseUnit = order?.PurchaseUnits?.FirstOrDefault();
            ProcessorResponse processorResponse = null;

            if (isAuthorize)
            {
                var authorize = purchaseUnit?.Payments?.Authorizations?.FirstOrDefault();

                if (authorize != null)
                {
                    processorResponse = authorize.ProcessorResponse;
                    result.AuthorizationTransactionId = authorize.Id;
                    result.AuthorizationTransactionResult = authorize.Status;
                    // PayPal reports a fresh authorization as CREATED. The GetPaymentStatus switch
                    // shown below has no such case and would return Pending, so CREATED is mapped
                    // to Authorized here.
                    result.NewPaymentStatus = "CREATED".Equals(authorize.Status, StringComparison.OrdinalIgnoreCase)
                        ? PaymentStatus.Authorized
                        : GetPaymentStatus(authorize.Status);

                    // Amounts arrive as strings and are parsed with the invariant culture, so
                    // "12.50" gives 12.50 whatever the server locale. A missing or unparsable
                    // amount keeps the zero set above.
                    if (authorize.Amount is not null && decimal.TryParse(authorize.Amount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var authOrderAmount))
                    {
                        result.OrderTotal = authOrderAmount;
                    }

                    result.CurrencyCode = authorize.Amount?.CurrencyCode;
                    // CustomId is preferred over InvoiceId as the order reference. When neither
                    // leads to an order or parses as a GUID, GetOrderGuidAsync returns Guid.Empty.
                    result.OrderGuid = await GetOrderGuidAsync(
                        !string.IsNullOrWhiteSpace(authorize.CustomId) ? authorize.CustomId : authorize.InvoiceId);

                    // A failed status still records the ids, amount and GUID on the result so they
                    // can be logged, but it also adds an error.
                    if (IsTransactionFailure(authorize.Status))
                    {
                        result.AddError(
                            string.Format(
                                "Debug PayPal Post Processing: Authorize Order, Status: {0}",
                                authorize.Status));
                    }
                }
                else
                {
                    result.AddError("Debug PayPal Post Processing: Missing Order Authorization.");
                }
            }
            else
            {
                // Mirrors the authorize branch but reads Captures and fills the capture fields.
                // The status goes straight through GetPaymentStatus with no CREATED special case.
                var capture = purchaseUnit?.Payments?.Captures?.FirstOrDefault();

                if (capture != null)
                {
                    processorResponse = capture.ProcessorResponse;
                    result.CaptureTransactionId = capture.Id;
                    result.CaptureTransactionResult = capture.Status;
                    result.NewPaymentStatus = GetPaymentStatus(capture.Status);

                    if (capture.Amount is not null && decimal.TryParse(capture.Amount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var captureOrderAmount))
                    {
                        result.OrderTotal = captureOrderAmount;
                    }

                    result.CurrencyCode = capture.Amount?.CurrencyCode;
                    result.OrderGuid = await GetOrderGuidAsync(
                        !string.IsNullOrWhiteSpace(capture.CustomId) ? capture.CustomId : capture.InvoiceId);

                    if (IsTransactionFailure(capture.Status))
                    {
                        result.AddError(
                            string.Format(
                                "Debug PayPal Post Processing: Capture Order, Status: {0}",
                                capture.Status));
                    }
                }
                else
                {
                    result.AddError("Debug PayPal Post Processing: Missing Order Capture.");
                }
            }

            // When the PayPal reference resolves to nothing, the GUID the caller supplied is used
            // instead.
            if (result.OrderGuid == Guid.Empty)
            {
                result.OrderGuid = processPaymentRequest.OrderGuid;
            }

            // Applying receipt details is wrapped separately, so an exception here is only logged:
            // it adds no error and does not stop the debug summary from being written.
            try
            {
                // processorResponse is still null here when no authorization or capture was found.
                PaymentDetailsHelper.ApplyPaymentDetails(
                    result, processorResponse, order?.PaymentSource);
            }
            catch (Exception ex)
            {
                await LogDebugAsync(
                    $"Error saving receipt details to order note.{Environment.NewLine}" +
                    $"{GetFullExceptionMessage(ex)}");
            }

            if (showDebugInfo)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Debug PayPal Post Processing:");
                sb.AppendLine(string.Format("Order Status: {0}", order?.Status));
                sb.AppendLine(string.Format("Transaction Total: {0}", result.OrderTotal));
                sb.AppendLine(string.Format("Order GUID: {0}", result.OrderGuid));
                sb.AppendLine(string.Format("Email: {0}", result.Email));
                sb.AppendLine(string.Format("Capture Transaction Id: {0}", result.CaptureTransactionId));
                sb.AppendLine(string.Format("Authorize Transaction Id: {0}", result.AuthorizationTransactionId));
                sb.AppendLine("Processor Response: " + PaymentDetailsHelper.FormatLogDetails(processorResponse, order?.PaymentSource));

                await LogDebugAsync(sb.ToString());
            }
        }
        catch (PayPalV2Exception paypalEx)
        {
            await LogDebugAsync($"Debug PayPal Post Processing API Error: {paypalEx.Message}");
            AddStatusMessages(result, paypalEx);
        }
        catch (Exception ex)
        {
            await LogDebugAsync($"Debug PayPal Post Processing Error.{Environment.NewLine}{GetFullExceptionMessage(ex)}");
            result.AddError(ex.Message);
        }

        return result;
    }
}
