/*
 * Receives PayPal webhook notifications and updates nopCommerce orders from them. Webhook reads
 * the raw body and returns 400 unless VerifyPayPalSignatureAsync accepts it. It then deserializes
 * a PayPalWebhookEvent and branches on its resource type. A "capture" marks the matching order
 * paid when status, amount and currency agree. A "sale" either drives a recurring payment, found
 * through the subscription's order GUID, or, when there is no billing agreement id, pays a single
 * order found by invoice number. Amount or currency mismatches produce an error log and a hidden
 * order note instead. Other resource types are answered with 200, and any exception with 500.
 */
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using MelveVo.Plugin.Payments.PayPalStandardPro.Validators;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Globalization;
using System.Text;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers
{
    public partial class PayPalStandardProPaymentController : BasePaymentController
    {
        /// <summary>
        /// Handled and ignored events alike are answered with 200. The response is 400 only for
        /// failed verification and 500 only when something throws; for example, a capture for an
        /// unknown invoice logs an error and still returns 200.
        /// </summary>
        public async Task<IActionResult> Webhook()
        {
            var webhooklog = $"WEBHOOK RECEIVED SUCCESSFULLY {_paypalPaymentSettings.WebhookId}";

            // Debug tracing through LogAsync happens only when _showDebugInfo is set, while real
            // problems go to _logger regardless.
            if (_showDebugInfo)
            {
                await LogAsync(webhooklog);
            }

            try
            {
                var body = string.Empty;
                // The body is read once as UTF-8. The same string feeds signature verification and
                // deserialization, so it must not be altered between the two.
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }
                // Verification runs before any parsing, so a body that fails it never reaches the
                // order logic.
                if (!await VerifyPayPalSignatureAsync(body))
                {
                    return BadRequest();
                }

                if (_showDebugInfo)
                {
                    await LogAsync($"WEBHOOK DATA {body}");
                }

                if (_showDebugInfo)
                {
                    await LogAsync("WEBHOOK PROCESSING");
                }

                var webhookEvent = JsonConvert.DeserializeObject<PayPalWebhookEvent>(body);

                if (_showDebugInfo)
                {
                    await LogAsync($"WEBHOOK EVENT {webhookEvent?.ResourceType} {webhookEvent?.EventType}");
                }

                // The type is lower-cased with the invariant culture. A null event or type becomes
                // an empty string, which matches neither branch and ends in 200.
                var resourceType = webhookEvent?.ResourceType?.ToLowerInvariant() ?? string.Empty;

                if (resourceType.Equals("capture"))
                {
                    // Resource is cast to JToken before conversion. A null resource gives a null
                    // capture, and a resource of another type throws on the cast and ends in the
                    // 500 path.
                    var capture = ((JToken)webhookEvent.Resource)?.ToObject<CaptureWebhookResource>();

                    if (_showDebugInfo)
                    {
                        await LogAsync($"WEBHOOK CAPTURE: Id={capture?.Id}, Status={capture?.Status}, InvoiceId={capture?.InvoiceId}");
                    }

                    // CustomId takes precedence over InvoiceId. For example, CustomId "A1" with
                    // InvoiceId "B2" looks up "A1", while a blank CustomId falls back to "B2".
                    var invoiceNumber = !string.IsNullOrWhiteSpace(capture?.CustomId) ? capture.CustomId : capture?.InvoiceId;
                    var order = await _paypalService.GetOrderByInvoiceNumberAsync(invoiceNumber);

                    if (order != null)
                    {
                        // The amount stays 0 when the capture has no amount or the value does not
                        // parse. Such a capture then fails the comparison below unless the order
                        // amount is also 0.
                        var amount = 0m;

                        if (capture?.Amount != null)
                        {
                            // Parsing with InvariantCulture makes "10.50" mean ten and a half
                            // whatever the server's culture.
                            decimal.TryParse(capture.Amount.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out amount);
                        }

                        if (_showDebugInfo)
                        {
                            await LogAsync($"WEBHOOK CAPTURE AMOUNT: AMOUNT={amount}, RESOURCESTATUS={capture?.Status}");
                        }

                        if ("completed".Equals(capture?.Status, StringComparison.OrdinalIgnoreCase))
                        {
                            // The order total and currency code returned by GetOrderAmountAsync
                            // are what the capture must equal. The PayPal amount is first rounded
                            // by RoundAmount for that currency, then compared exactly as a
                            // decimal, while the currency codes are compared ignoring case.
                            var (convertedAmount, currencyCode) = await _paypalService.GetOrderAmountAsync(order, order.OrderTotal);

                            if (PaypalHelper.RoundAmount(amount, currencyCode).Equals(convertedAmount) &&
                                string.Equals(capture?.Amount?.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase))
                            {
                                // When the order cannot be marked paid, the capture id and status
                                // are not written either, so the order keeps its earlier values.
                                if (_orderProcessingService.CanMarkOrderAsPaid(order))
                                {
                                    // The capture id and status are saved before
                                    // MarkOrderAsPaidAsync, so the order already holds them when
                                    // it is marked paid.
                                    order.CaptureTransactionId = capture.Id;
                                    order.CaptureTransactionResult = capture.Status;

                                    await _orderService.UpdateOrderAsync(order);
                                    await _orderProcessingService.MarkOrderAsPaidAsync(order);
                                }
                            }
                            else
                            {
                                // A mismatch leaves the order unpaid and records both sides, for
                                // example PAYPAL=10.00 USD against ORDER=12.00 USD, in the error
                                // log and in a hidden note.
                                var message = $"WEBHOOK ALERT ORDER AMOUNT DOES NOT MATCH. PAYPAL={amount} {capture?.Amount?.CurrencyCode}, ORDER={convertedAmount} {currencyCode} TRANSACTION AMOUNT DOES NOT MATCH ORDER #{order.Id}.";

                                await _logger.ErrorAsync(message);

                                await _orderService.InsertOrderNoteAsync(new OrderNote
                                {
                                    OrderId = order.Id,
                                    Note = message,
                                    DisplayToCustomer = false,
                                    CreatedOnUtc = DateTime.UtcNow
                                });
                            }
                        }
                        else if ("pending".Equals(capture?.Status, StringComparison.OrdinalIgnoreCase) ||
                            "denied".Equals(capture?.Status, StringComparison.OrdinalIgnoreCase))
                        {
                            // Pending and denied captures only add a note and an error log,
                            // without changing the order's payment status. Any other capture
                            // status is ignored.
                            var message = $"WEBHOOK ALERT PAYMENT STATUS {capture?.Status}";

                            await _orderService.InsertOrderNoteAsync(new OrderNote
                            {
                                OrderId = order.Id,
                                Note = message,
                                DisplayToCustomer = false,
                                CreatedOnUtc = DateTime.UtcNow
                            });

                            await _logger.ErrorAsync($"WEBHOOK: {message}");
                        }
                    }
                    else
                    {
                        await _logger.ErrorAsync($"WEBHOOK: Order Not Found For Invoice Number: {invoiceNumber}");
                    }
                }
                else if (resourceType.Equals("sale"))
                {
                    var sale = ((JToken)webhookEvent.Resource)?.ToObject<SaleWebhookResource>();

                    if (_showDebugInfo)
                    {
                        await LogAsync($"WEBHOOK SALE: Id={sale?.Id}, State={sale?.State}, BillingAgreementId={sale?.BillingAgreementId}");
                    }

                    // A sale with a valid billing agreement id takes the recurring path. Otherwise
                    // a sale is handled as a single payment only if it has an invoice number.
                    if (PaypalHelper.IsValidId(sale?.BillingAgreementId))
                    {
                        if (_showDebugInfo)
                        {
                            await LogAsync($"WEBHOOK PROCESSING RECURRING PAYMENT FOR {sale.BillingAgreementId}");
                        }

                        Order order = null;

                        var apiClient = PaypalHelper.GetApiClient(_paypalPaymentSettings, null);
                        // The subscription is fetched by agreement id because its CustomId is
                        // parsed as the order GUID. A missing or non-GUID CustomId leaves order
                        // null, and the sale is then dropped with nothing logged or changed.
                        var subscription = await apiClient.GetAsync<SubscriptionDetail>(PayPalRESTSubscriptionConstant.SubscriptionGetEndpoint + sale.BillingAgreementId);

                        if (!string.IsNullOrWhiteSpace(subscription?.CustomId) && Guid.TryParse(subscription.CustomId, out var orderGuid))
                        {
                            order = await _orderService.GetOrderByGuidAsync(orderGuid);
                        }

                        if (order != null)
                        {
                            if (_showDebugInfo)
                            {
                                await LogAsync($"WEBHOOK CUSTOMID: Order Was Found For Guid {order.Id}");
                            }

                            // Searches recurring payments for this initial order id with no store
                            // or customer filter and no page limit, and uses the first result.
                            // When none is found, the sale is ignored.
                            var recurringPayments = await _orderService.SearchRecurringPaymentsAsync(0, 0, order.Id, null, 0, int.MaxValue);

                            var recurringPayment = recurringPayments.FirstOrDefault();

                            if (recurringPayment != null)
                            {
                                if ("completed".Equals(sale.State, StringComparison.OrdinalIgnoreCase))
                                {
                                    // An empty history means this sale pays the initial order
                                    // itself. Later sales go through
                                    // ProcessNextRecurringPaymentAsync instead.
                                    var recurringPaymentHistories = await _orderService.GetRecurringPaymentHistoryAsync(recurringPayment);

                                    if (!recurringPaymentHistories.Any())
                                    {
                                        if (_showDebugInfo)
                                        {
                                            await LogAsync("WEBHOOK INITIAL RECURRING PAYMENT");
                                        }

                                        var (convertedAmount, currencyCode) = await _paypalService.GetOrderAmountAsync(order, order.OrderTotal);
                                        decimal.TryParse(sale.Amount?.Total, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount);

                                        // The initial charge must match the order total and
                                        // currency, just like a capture. On a mismatch the method
                                        // returns 200 at once, leaving the order unpaid and adding
                                        // no history row.
                                        if (!PaypalHelper.RoundAmount(amount, currencyCode).Equals(convertedAmount) || !string.Equals(sale.Amount?.Currency, currencyCode, StringComparison.OrdinalIgnoreCase))
                                        {
                                            var message = $"ALERT ORDER AMOUNT DOES NOT MATCH. PAYPAL={amount} {sale.Amount?.Currency}, ORDER={convertedAmount} {currencyCode} TRANSACTION AMOUNT DOES NOT MATCH ORDER #{order.Id}.";

                                            await _logger.ErrorAsync(message);

                                            await _orderService.InsertOrderNoteAsync(new OrderNote
                                            {
                                                OrderId = order.Id,
                                                Note = message,
                                                DisplayToCustomer = false,
                                                CreatedOnUtc = DateTime.UtcNow
                                            });

                                            return Ok();
                                        }

                                        // The sale id is saved even when the order cannot be
                                        // marked paid, and the history row is added either way.
                                        // The next completed sale therefore takes the
                                        // subsequent-payment path.
                                        order.CaptureTransactionId = sale.Id;
                                        await _orderService.UpdateOrderAsync(order);

                                        if (_orderProcessingService.CanMarkOrderAsPaid(order))
                                        {
                                            await _orderProcessingService.MarkOrderAsPaidAsync(order);
                                        }

                                        await _orderService.InsertRecurringPaymentHistoryAsync(new RecurringPaymentHistory
                                        {
                                            RecurringPaymentId = recurringPayment.Id,
                                            OrderId = order.Id,
                                            CreatedOnUtc = DateTime.UtcNow
                                        });
                                    }
                                    else
                                    {
                                        if (_showDebugInfo)
                                        {
                                            await LogAsync("WEBHOOK SUBSEQUENT RECURRING PAYMENT");
                                        }

                                        // Loads the orders already linked through history to see
                                        // whether this sale id was recorded before. For example, a
                                        // repeated delivery of the initial sale finds its own
                                        // CaptureTransactionId and creates nothing.
                                        var existingOrders = await _orderService.GetOrdersByIdsAsync(recurringPaymentHistories.Select(rph => rph.OrderId).ToArray());

                                        if (!existingOrders.Any(o => o.CaptureTransactionId == sale.Id))
                                        {
                                            var paymentResult = new ProcessPaymentResult
                                            {
                                                NewPaymentStatus = PaymentStatus.Paid,
                                                CaptureTransactionId = sale.Id
                                            };

                                            await _orderProcessingService.ProcessNextRecurringPaymentAsync(recurringPayment, paymentResult);
                                        }
                                    }
                                }
                                else if ("failed".Equals(sale.State, StringComparison.OrdinalIgnoreCase))
                                {
                                    // A failed sale is passed on as a failed recurring payment,
                                    // with the event summary as its only error.
                                    await _orderProcessingService.ProcessNextRecurringPaymentAsync(recurringPayment, new ProcessPaymentResult { Errors = new[] { webhookEvent.Summary }, RecurringPaymentFailed = true });
                                }
                                else
                                {
                                    // Any other sale state is logged without touching the
                                    // recurring payment.
                                    await _logger.ErrorAsync($"WEBHOOK: Unknown Payment Status: {sale.State} (Order Id: {order.Id} )");
                                }
                            }
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(sale?.InvoiceNumber))
                    {
                        // The order is changed only when it exists, the sale is completed and the
                        // order can still be marked paid. Anything else returns 200 without a log.
                        var order = await _paypalService.GetOrderByInvoiceNumberAsync(sale.InvoiceNumber);

                        if (order != null && "completed".Equals(sale.State, StringComparison.OrdinalIgnoreCase) && _orderProcessingService.CanMarkOrderAsPaid(order))
                        {
                            var (convertedAmount, currencyCode) = await _paypalService.GetOrderAmountAsync(order, order.OrderTotal);
                            decimal.TryParse(sale.Amount?.Total, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount);

                            if (!PaypalHelper.RoundAmount(amount, currencyCode).Equals(convertedAmount) || !string.Equals(sale.Amount?.Currency, currencyCode, StringComparison.OrdinalIgnoreCase))
                            {
                                var message = $"WEBHOOK ALERT ORDER AMOUNT DOES NOT MATCH. PAYPAL={amount} {sale.Amount?.Currency}, ORDER={convertedAmount} {currencyCode} TRANSACTION AMOUNT DOES NOT MATCH ORDER #{order.Id}.";

                                await _logger.ErrorAsync(message);

                                await _orderService.InsertOrderNoteAsync(new OrderNote
                                {
                                    OrderId = order.Id,
                                    Note = message,
                                    DisplayToCustomer = false,
                                    CreatedOnUtc = DateTime.UtcNow
                                });

                                return Ok();
                            }

                            // On a match, the sale id and state become the order's capture values
                            // before it is marked paid, as in the capture branch.
                            order.CaptureTransactionId = sale.Id;
                            order.CaptureTransactionResult = sale.State;

                            await _orderService.UpdateOrderAsync(order);
                            await _orderProcessingService.MarkOrderAsPaidAsync(order);
                        }
                    }
                }

                return Ok();
            }
            catch (Exception e)
            {
                // Every exception, including a failed cast or a PayPal API error from the
                // subscription lookup, is logged together with the exception and answered with
                // 500.
                if (_showDebugInfo)
                {
                    await LogAsync($"WEBHOOK EXCEPTION {e.Message}");
                }

                await _logger.ErrorAsync("WEBHOOK ERROR", e);

                return StatusCode(500);
            }
        }
    }
}
