/*
 * Implements the refund, capture, recurring-cancellation and reversal operations of the PayPal
 * payment service against the PayPal REST API, turning each call's outcome into a nopCommerce
 * payment result. Each public operation loads the plugin settings for the order's store and builds
 * an API client from them. Capture amounts and partial refund amounts go through
 * GetOrderAmountAsync, which converts them to the customer's currency when multi-currency is
 * enabled. PayPalV2Exception failures become one error per PayPal detail and return at once. Any
 * other exception is kept, logged through LogDebugAsync when showDebugInfo is set, and reported by
 * its message.
 */
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Payments;
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Services
{
    public partial class PayPalService : IPayPalService
    {
        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            Exception exception = null;
            var settings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(refundPaymentRequest.Order.StoreId);
            var result = new RefundPaymentResult();

            // A refund needs the id of an earlier capture, so an order that was only authorized is
            // rejected before any API call is made.
            if (string.IsNullOrWhiteSpace(refundPaymentRequest.Order.CaptureTransactionId))
            {
                result.AddError(await _localizationService.GetResourceAsync("plugins.payments.paypalexpress.orderwithnocapture"));
                return result;
            }
            try
            {
                var apiClient = PaypalHelper.GetApiClient(settings, zendatraLogger);

                // Converts the requested refund into the currency the customer paid in, so a
                // partial refund is sent in the same currency as the capture.
                var (amount, currency) = await GetOrderAmountAsync(refundPaymentRequest.Order, refundPaymentRequest.AmountToRefund);
                var captureId = refundPaymentRequest.Order.CaptureTransactionId;
                RefundRequest refundRequest = null;
                // Only a partial refund sends an amount; a full refund leaves refundRequest null
                // and posts an empty body, which PayPal treats as a refund of the whole captured
                // amount.
                if (refundPaymentRequest.IsPartialRefund)
                {
                    refundRequest = new RefundRequest
                    {
                        Amount = new Money
                        {
                            CurrencyCode = currency,
                            Value = PaypalHelper.FormatAmount(amount, currency)
                        }
                    };
                }

                if (refundRequest != null)
                {
                    await apiClient.PostAsync<RefundResponse>("/v2/payments/captures/" + captureId + "/refund", refundRequest);
                }
                else
                {
                    await apiClient.PostEmptyAsync<RefundResponse>("/v2/payments/captures/" + captureId + "/refund");
                }

                // The new status is chosen from the request flag alone, because the refund
                // endpoint's response is not read.
                result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund
                    ? PaymentStatus.PartiallyRefunded
                    : PaymentStatus.Refunded;
            }
            catch (PayPalV2Exception exc)
            {
                result.AddError(string.Format("{0}: {1}", exc.Message, exc.ErrorName));
                foreach (var detail in exc.Details)
                {
                    result.AddError(string.Format("{0}: {1}", detail.Field, detail.Issue));
                }
                return result;
            }
            catch (Exception exc)
            {
                exception = exc;
            }

            // Failures other than PayPal API errors, including a NopException from
            // GetOrderAmountAsync for an unknown currency code, reach this point and are reported
            // by their message.
            if (exception != null)
            {
                if (showDebugInfo)
                {
                    await LogDebugAsync("PayPal exception" + Environment.NewLine + GetFullExceptionMessage(exception));
                }
                result.AddError(exception.Message);
            }
            return result;
        }

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>Capture payment result</returns>
        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            Exception exception = null;
            var result = new CapturePaymentResult();
            var order = capturePaymentRequest.Order;

            var settings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(order.StoreId);

            try
            {
                var apiClient = PaypalHelper.GetApiClient(settings, zendatraLogger);

                // The capture always requests the whole order total, converted the same way as a
                // refund amount.
                var (total, currency) = await GetOrderAmountAsync(order, order.OrderTotal);
                var data = new AuthorizationCaptureRequest
                {
                    Amount = new Money
                    {
                        CurrencyCode = currency,
                        Value = PaypalHelper.FormatAmount(total, currency)
                    },
                    IsFinalCapture = true
                };

                var response = await apiClient.PostAsync<AuthorizationCaptureResponse>("/v2/payments/authorizations/" + order.AuthorizationTransactionId + "/capture", data);

                // A null response passes this check, since IsTransactionFailure returns false for
                // a null status; the fields below then receive null through the null-conditional
                // accesses.
                if (IsTransactionFailure(response?.Status))
                {
                    result.AddError("PayPal's error." + Environment.NewLine + "Transaction status: " + response.Status);
                    return result;
                }

                result.CaptureTransactionId = response?.Id;
                result.CaptureTransactionResult = response?.Status;
                // On success the capture id is stored on the result and becomes the
                // CaptureTransactionId that RefundAsync requires later.
                result.NewPaymentStatus = GetPaymentStatus(response?.Status);
            }
            catch (PayPalV2Exception exc)
            {
                result.AddError(string.Format("{0}: {1}", exc.Message, exc.ErrorName));
                foreach (var detail in exc.Details)
                {
                    result.AddError(string.Format("{0}: {1}", detail.Field, detail.Issue));
                }
                return result;
            }
            catch (Exception exc)
            {
                exception = exc;
            }

            if (exception != null)
            {
                if (showDebugInfo)
                {
                    await LogDebugAsync("PayPal exception" + Environment.NewLine + GetFullExceptionMessage(exception));
                }
                result.AddError(exception.Message);
            }
            return result;
        }

        /// <summary>
        /// Gets the order amount to use it in API requests
        /// </summary>
        /// <param name="order">The order details</param>
        /// <param name="amount">The amount</param>
        /// <returns>amount, currency code</returns>
        public async Task<(decimal total, string currencyCode)> GetOrderAmountAsync(Order order, decimal amount)
        {
            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(order.StoreId);

            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            if (paypalPaymentSettings.SupportMultiCurrency)
            {
                currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
                if (currency == null)
                {
                    // Thrown when the currency code stored on the order no longer matches a
                    // currency in the store; callers turn it into an error message.
                    throw new NopException("Currency could not be loaded from code " + order.CustomerCurrencyCode);
                }

                amount *= order.CurrencyRate;
                if (_shoppingCartSettings.RoundPricesDuringCalculation)
                {
                    amount = await EngineContext.Current.Resolve<IPriceCalculationService>().RoundPriceAsync(amount, currency);
                }
            }

            // If the primary store currency cannot be loaded, a null currency code is passed to
            // RoundAmount and returned to the caller.
            return (PaypalHelper.RoundAmount(amount, currency?.CurrencyCode), currency?.CurrencyCode);
        }

        /// <summary>
        /// Converts an amount in the primary store currency to the payment currency
        /// </summary>
        /// <param name="amount">The amount in the primary store currency</param>
        /// <param name="currency">The payment currency</param>
        /// <param name="supportMultiCurrency">Whether the payment is made in the working currency</param>
        /// <returns>The amount to use in API requests</returns>
        protected async Task<decimal> ConvertAmountForPaymentAsync(decimal amount, Currency currency, bool supportMultiCurrency)
        {
            if (supportMultiCurrency)
            {
                amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);
                if (_shoppingCartSettings.RoundPricesDuringCalculation)
                {
                    amount = await EngineContext.Current.Resolve<IPriceCalculationService>().RoundPriceAsync(amount, currency);
                }
            }

            return PaypalHelper.RoundAmount(amount, currency?.CurrencyCode);
        }

        /// <summary>
        /// Checks whether a PayPal authorization or capture status is a failed one
        /// </summary>
        /// <param name="status">PayPal status</param>
        /// <returns>True if the transaction failed</returns>
        private static bool IsTransactionFailure(string status)
        {
            // The comparison ignores case because the status is upper-cased first; a null status
            // matches none of the listed values and counts as not failed.
            return status?.ToUpperInvariant() is "DECLINED" or "DENIED" or "FAILED" or "EXPIRED" or "VOIDED";
        }

        /// <summary>
        /// Undoes a payment by the strongest transaction it has: a capture is fully refunded,
        /// otherwise an authorization is voided, otherwise a subscription is cancelled. The method
        /// returns false when none of the three ids is set or when any call throws, and true once a
        /// request has been posted without an error.
        /// </summary>
        public async Task<bool> ReversePaymentAsync(int storeId, PayPalPaymentResult paymentResult)
        {
            var settings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(storeId);
            try
            {
                var apiClient = PaypalHelper.GetApiClient(settings, zendatraLogger);

                if (!string.IsNullOrEmpty(paymentResult.CaptureTransactionId))
                {
                    await apiClient.PostEmptyAsync<RefundResponse>("/v2/payments/captures/" + paymentResult.CaptureTransactionId + "/refund");
                }
                else if (!string.IsNullOrEmpty(paymentResult.AuthorizationTransactionId))
                {
                    await apiClient.PostNoResponseAsync("/v2/payments/authorizations/" + paymentResult.AuthorizationTransactionId + "/void", null);
                }
                else if (!string.IsNullOrEmpty(paymentResult.SubscriptionTransactionId))
                {
                    await apiClient.PostNoResponseAsync("/v1/billing/subscriptions/" + paymentResult.SubscriptionTransactionId + "/cancel",
                        new
                        {
                            reason = "Not satisfied with the service"
                        }
                    );
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Errors here are passed to LogDebugAsync without checking showDebugInfo, and the
                // caller sees only false.
                await LogDebugAsync("PayPal exception" + Environment.NewLine + GetFullExceptionMessage(ex));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            Exception exception = null;
            var result = new CancelRecurringPaymentResult();
            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(cancelPaymentRequest.Order.StoreId);

            if (showDebugInfo)
            {
                await LogDebugAsync(string.Format("Cancel Subscription. OrderGUID: {0}; PayPalRegularSubscriptionID: {1}", cancelPaymentRequest.Order.Id, cancelPaymentRequest.Order.SubscriptionTransactionId));
            }

            try
            {
                var apiClient = PaypalHelper.GetApiClient(paypalPaymentSettings, zendatraLogger);
                var subscriptionID = cancelPaymentRequest.Order.SubscriptionTransactionId;

                // The cancellation reason sent to PayPal carries the order GUID, which links the
                // cancellation back to the order.
                await apiClient.PostNoResponseAsync("/v1/billing/subscriptions/" + subscriptionID + "/cancel", new { reason = $"Cancellation of order #{cancelPaymentRequest.Order.OrderGuid}" });
            }
            catch (PayPalV2Exception exc)
            {
                result.AddError(string.Format("{0}: {1}", exc.Message, exc.ErrorName));
                foreach (var detail in exc.Details)
                {
                    result.AddError(string.Format("{0}: {1}", detail.Field, detail.Issue));
                }
                return result;
            }
            catch (Exception exc)
            {
                exception = exc;
            }

            if (exception != null)
            {
                if (showDebugInfo)
                {
                    await LogDebugAsync("PayPal exception" + Environment.NewLine + GetFullExceptionMessage(exception));
                }
                result.AddError(exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Builds a message from an exception, its inner exceptions and the stack trace
        /// </summary>
        /// <param name="exception">Exception</param>
        /// <returns>Message</returns>
        private static string GetFullExceptionMessage(Exception exception)
        {
            // For an exception with one inner exception, the output is "Exception: <type>:
            // <message>", then "Inner exception 1: <type>: <message>", then the stack trace of the
            // outermost exception only.
            var builder = new StringBuilder();
            var level = 0;
            var current = exception;
            while (current != null)
            {
                string line;
                if (level != 0)
                {
                    line = $"Inner exception {level}: {current.GetType().FullName}: {current.Message}";
                }
                else
                {
                    line = "Exception: " + current.GetType().FullName + ": " + current.Message;
                }
                builder.AppendLine(line);
                current = current.InnerException;
                level++;
            }
            builder.AppendLine($"StackTrace: {exception.StackTrace}");
            return builder.ToString();
        }
    }
}
