/*
 * Confirms that a webhook body was sent by PayPal by posting PayPal's transmission headers, the
 * configured webhook id and the raw body to PayPal's verify-webhook-signature endpoint. It returns
 * true only when the response status equals VerificationStatuses.Success, ignoring case. A missing
 * webhook id, an empty header, a blank body, a non-success status or a PayPalV2Exception each log
 * a warning and return false.
 */
using System;
using System.Threading.Tasks;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using MelveVo.Plugin.Payments.PayPalStandardPro.Utilities;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers
{
    public partial class PayPalStandardProPaymentController : BasePaymentController
    {
        /// <summary>
        /// Verify PayPal signature
        /// </summary>
        private async Task<bool> VerifyPayPalSignatureAsync(string requestBody)
        {
            // Each header value is converted from StringValues to string, so an absent header
            // comes through as null and is caught by the empty checks below.
            var paypalVerificationRequest = new VerifyWebhookSignatureRequest
            {
                AuthAlgo = Request.Headers[PaypalHelper.PAY_PAL_AUTH_ALGO_HEADER],
                CertUrl = Request.Headers[PaypalHelper.PAY_PAL_CERT_URL_HEADER],
                TransmissionId = Request.Headers[PaypalHelper.PAY_PAL_TRANSMISSION_ID],
                TransmissionSig = Request.Headers[PaypalHelper.PAY_PAL_TRANSMISSION_SIG],
                TransmissionTime = Request.Headers[PaypalHelper.PAY_PAL_TRANSMISSION_TIME],
                WebhookId = _paypalPaymentSettings.WebhookId
            };

            // The webhook id is checked before the headers and gets its own warning, because it
            // comes from settings rather than from the request.
            if (string.IsNullOrWhiteSpace(paypalVerificationRequest.WebhookId))
            {
                await _logger.WarningAsync("IPN(PDT): webhook ID is not set up!");
                return false;
            }

            if (string.IsNullOrEmpty(paypalVerificationRequest.AuthAlgo) ||
                string.IsNullOrEmpty(paypalVerificationRequest.CertUrl) ||
                string.IsNullOrEmpty(paypalVerificationRequest.TransmissionId) ||
                string.IsNullOrEmpty(paypalVerificationRequest.TransmissionSig) ||
                string.IsNullOrEmpty(paypalVerificationRequest.TransmissionTime) ||
                string.IsNullOrWhiteSpace(requestBody))
            {
                await _logger.WarningAsync("IPN(PDT): PayPal signature is not verifed!>request headers or request body is empty");
                return false;
            }

            // JRaw writes the body text into the outgoing JSON as-is instead of re-serializing it.
            // This keeps the event PayPal verifies identical to what it sent.
            paypalVerificationRequest.WebhookEvent = new JRaw(requestBody);

            try
            {
                var apiClient = PaypalHelper.GetApiClient(_paypalPaymentSettings);
                // A null response makes the status null, which fails the comparison and falls
                // through to the warning.
                var paypalVerificationResponse = await apiClient.PostAsync<VerifyWebhookSignatureResponse>("v1/notifications/verify-webhook-signature", paypalVerificationRequest);
                if (VerificationStatuses.Success.Equals(paypalVerificationResponse?.VerificationStatus, StringComparison.OrdinalIgnoreCase))
                    return true;

                await _logger.WarningAsync($"IPN(PDT): PayPal signature is not verifed! >Verification Status is {paypalVerificationResponse?.VerificationStatus}");
            }
            catch (PayPalV2Exception e)
            {
                // Only PayPalV2Exception is caught here; any other exception propagates to the
                // caller.
                await _logger.WarningAsync($"IPN(PDT): PayPal signature is not verifed! >{e.Message}(Reason {e.ErrorName})");
            }

            return false;
        }
    }
}
