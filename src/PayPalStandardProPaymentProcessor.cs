/*
 * Implements a nopCommerce payment method that takes checkout payments through PayPal, in one of
 * two modes chosen by CreateOrderMode. In AfterPayment mode the order is placed first, and
 * PostProcessPaymentAsync then builds a PayPalPaymentRequest, checks the order items for recurring
 * products, asks IPayPalService for a one-time or recurring payment, and redirects the browser
 * either to the returned approval URL or to the paymentinfo page with the error in the query
 * string. ProcessPaymentAsync instead reads a PayPalPaymentResult from the session, removes it,
 * and copies its transaction data into the result only when its order GUID matches. Capture,
 * refund and recurring cancellation are passed to IPayPalService, while void posts directly to the
 * PayPal v2 authorizations endpoint. Install and uninstall manage default settings, locale
 * resources and the active payment method list.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Models.Common;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalStandardPro.Components;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using MelveVo.Plugin.Payments.PayPalStandardPro.Domain;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using OrderItem = Nop.Core.Domain.Orders.OrderItem;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// PayPalStandard payment processor
    /// </summary>
    public class PayPalStandardProPaymentProcessor : BasePlugin, IPaymentMethod
    {
        #region Fields

        private readonly IProductService _productService;
        private readonly IOrderService _orderService;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ISettingService _settingService;
        private readonly IPayPalService _payPalService;
        private readonly IWebHelper _webHelper;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly PaymentSettings _paymentSettings;
        /// <summary>
        /// This injected settings instance is read by PostProcessPaymentAsync,
        /// GetAdditionalHandlingFeeAsync, PaymentMethodType and SkipPaymentInfo. VoidAsync and
        /// CanRePostProcessPaymentAsync instead load the settings for the order's own store through
        /// _settingService.
        /// </summary>
        private readonly PayPalStandardProPaymentSettings _paypalPaymentSettings;

        /// <summary>
        /// Receives the real error records, such as the exception caught in
        /// PostProcessPaymentAsync. LogMessage writes only to the separate debug logger.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Copied once from the settings in the constructor, and checked by LogMessage and by its
        /// callers before they build their debug strings.
        /// </summary>
        private readonly bool _showDebugInfo;
        private ZENDATRALogger _zendatraLogger;


        #endregion

        #region Ctor

        public PayPalStandardProPaymentProcessor(IProductService productService,
            IOrderService orderService,
            ILocalizationService localizationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ISettingService settingService,
            IPayPalService paypalService,
            IWebHelper webHelper,
            IHttpContextAccessor httpContextAccessor,
            PaymentSettings paymentSettings,
            PayPalStandardProPaymentSettings paypalPaymentSettings,
            ZENDATRALogger zendatraLogger,
            ILogger logger)
        {
            _productService = productService;
            _orderService = orderService;
            _localizationService = localizationService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _settingService = settingService;
            _payPalService = paypalService;
            _webHelper = webHelper;
            _httpContextAccessor = httpContextAccessor;
            _paymentSettings = paymentSettings;
            _paypalPaymentSettings = paypalPaymentSettings;
            _logger = logger;
            _showDebugInfo = _paypalPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        /// <summary>
        /// Writes debug text only when the debug flag was on at construction and a ZENDATRALogger
        /// was injected. Otherwise it completes without doing anything, so callers can use it
        /// without checking for a logger.
        /// </summary>
        async Task LogMessage(string message)// Generic message logger to add debug data
        {
            if (_showDebugInfo)
            {
                if (_zendatraLogger != null) // Debug Log, not true Logger
                    await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Returns (error, cycle length, cycle period, total cycles) for the order's recurring
        /// products. The first recurring product fixes all three values, and any later recurring
        /// product that differs in any of them ends the scan with a localized error and zeros. For
        /// example, items of 1 Months × 12 cycles and 1 Months × 6 cycles pass the length and
        /// period checks but fail on total cycles. Non-recurring products are ignored, and a
        /// product id that no longer resolves throws NopException. With no recurring product at
        /// all, the result is an empty error, zeros and the default period.
        /// </summary>
        async Task<(string, int, RecurringProductCyclePeriod, int)> VerifyRecurringProductSettingsAsync(IList<OrderItem> orderItems)
        {
            int? cycleLength = null;
            RecurringProductCyclePeriod? cyclePeriod = null;
            int? totalCycles = null;
            foreach (var item in orderItems)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                if (product == null)
                {
                    throw new NopException($"Old code: Product {item.ProductId} is missing");
                }
                if (product.IsRecurring)
                {
                    var error = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Pay.Pro.RecurringPayment.Currency.Error");
                    // A null value means no recurring product has been seen yet, so the first one
                    // always passes each of the three comparisons and sets the value.
                    if (cycleLength.HasValue && cycleLength.Value != product.RecurringCycleLength)
                    {
                        return (error, 0, default, 0);
                    }
                    else
                    {
                        cycleLength = product.RecurringCycleLength;
                    }
                    if (cyclePeriod.HasValue && cyclePeriod.Value != product.RecurringCyclePeriod)
                    {
                        return (error, 0, default, 0);
                    }
                    else
                    {
                        cyclePeriod = product.RecurringCyclePeriod;
                    }
                    if (totalCycles.HasValue && totalCycles.Value != product.RecurringTotalCycles)
                    {
                        return (error, 0, default, 0);
                    }
                    else
                    {
                        totalCycles = product.RecurringTotalCycles;
                    }
                }
            }

            // All three values are assigned together for each recurring product, so when
            // cycleLength has a value the other two have values as well. That is why the .Value
            // reads on the next return are reached only after at least one recurring product.
            if (!cycleLength.HasValue)
            {
                return (string.Empty, 0, default, 0);
            }

            return (string.Empty, cycleLength.Value, cyclePeriod.Value, totalCycles.Value);

        }
        /// <summary>
        /// Shared by the public ProcessPaymentAsync and by ProcessRecurringPaymentAsync when no
        /// initial order is given. It needs an active HTTP request, because the approved PayPal
        /// result is carried in that request's session.
        /// </summary>
        async Task ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest, ProcessPaymentResult result)
        {
            var session = _httpContextAccessor.HttpContext.Session;
            var payPalResult = await session.GetAsync<PayPalPaymentResult>(PayPalStandardProDefaults.PayPalPaymentResultSessionValue);

            // The session entry is removed before the check, so each stored result is consumed by
            // a single call. A second attempt for the same order finds nothing and gets the error
            // below.
            session.Remove(PayPalStandardProDefaults.PayPalPaymentResultSessionValue);

            // The GUID comparison ties the stored PayPal result to the order being placed. A
            // result approved for order GUID A but found while placing order B is rejected in the
            // same way as a missing result.
            if (payPalResult == null || payPalResult.OrderGuid != processPaymentRequest.OrderGuid)
                result.AddError(await PaypalHelper.GetResourceAsync(_localizationService, "Plugins.ZENDATRA.Pay.Pro.PaymentMethodDescription.Error", "The customer has either changed their payment choice or attempted to complete payment without approving at PayPal."));
            else
            {
                result.AvsResult = payPalResult.AvsResult;
                result.Cvv2Result = payPalResult.Cvv2Result;
                result.AuthorizationTransactionId = payPalResult.AuthorizationTransactionId;
                result.AuthorizationTransactionCode = payPalResult.AuthorizationTransactionCode;
                result.AuthorizationTransactionResult = payPalResult.AuthorizationTransactionResult;
                result.CaptureTransactionId = payPalResult.CaptureTransactionId;
                result.CaptureTransactionResult = payPalResult.CaptureTransactionResult;
                result.SubscriptionTransactionId = payPalResult.SubscriptionTransactionId;
                // This replaces the Pending status that the caller preset, so the final status
                // comes from PayPal's result.
                result.NewPaymentStatus = payPalResult.NewPaymentStatus;
            }
        }

        #region Methods
        /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // Pending is the fallback. When the session check fails, the result keeps Pending and
            // carries the added error.
            var result = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };
            await ProcessPaymentAsync(processPaymentRequest, result);

            return result;
        }
        /// <summary>
        /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
        /// </summary>
        /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            // In BeforePayment mode the PayPal outcome is read from the session in
            // ProcessPaymentAsync, so this method builds no PayPal request and does no redirect.
            if (_paypalPaymentSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                return;

            var order = postProcessPaymentRequest.Order;

            // Carries the placed order's identifiers and total. The recurring fields stay unset
            // unless the recurring branch below fills them.
            var paymentRequest = new PayPalPaymentRequest { OrderId = order.Id, CustomerId = order.CustomerId, StoreId = order.StoreId, OrderGuid = order.OrderGuid, OrderTotal = order.OrderTotal };
               //payment request

            if (_showDebugInfo)
                await LogMessage($"PayPal Standard (PayPal Powered): Create the PayPal request for Order Id {order.Id}");

            // Both strings start empty. The block after the try/catch chooses between the PayPal
            // redirect, a PayPal error and a generic error from which of them is filled.
            var approvalUrl = ""; //hold approval url
            var errorMessage = ""; //hold error message
            try
            {
                if (_showDebugInfo)
                    await LogMessage($"PayPal Standard: Determine if this order is recurring; Order Id = {order.Id}");

                var isRecurring = false;

                // The scan stops at the first recurring product. Products that no longer exist are
                // skipped here, while VerifyRecurringProductSettingsAsync throws for them.
                var orderItems = await _orderService.GetOrderItemsAsync(postProcessPaymentRequest.Order.Id);
                foreach (var orderItem in orderItems)
                {
                    var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
                    if (product != null)
                    {
                        if (product.IsRecurring)
                        {
                            isRecurring = true;
                            break;
                        }
                    }
                }

                //PayPal API brings together paypal details
                PayPalPaymentResult paypalPaymentResult;

                if (isRecurring)
                {
                    orderItems = await _orderService.GetOrderItemsAsync(order.Id);
                    var (errorMsg, cycleLength, cyclePeriod, totalCycles) = await VerifyRecurringProductSettingsAsync(orderItems);
                    // Throwing here sends the mismatch message to the catch block. That exception
                    // has no inner exception, so its own message becomes errorMessage and the
                    // customer is sent to the error page.
                    if (!string.IsNullOrEmpty(errorMsg))
                        throw new NopException(errorMsg);

                    paymentRequest.RecurringCycleLength = cycleLength;
                    paymentRequest.RecurringCyclePeriod = cyclePeriod;
                    paymentRequest.RecurringTotalCycles = totalCycles;

                    paypalPaymentResult = await _payPalService.CreateRecurringPaymentAsync(paymentRequest);
                }
                else
                {
                    paypalPaymentResult = await _payPalService.CreatePaymentAsync(paymentRequest);
                }

                // A null result leaves both approvalUrl and errorMessage empty, which later
                // produces the generic technical support error.
                if (paypalPaymentResult != null)
                {
                    approvalUrl = paypalPaymentResult.ApprovalUrl;
                    // approvalUrl is kept even on failure, but the non-empty errorMessage set here
                    // makes the later block replace it with the error page URL.
                    if (!paypalPaymentResult.Success)
                    {
                        var errorFormat = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Pay.Pro.PaymentMethodDescription.ErrFormat");
                        // The localized format is expected to hold a {0} placeholder for the
                        // joined errors. For example, the errors "A" and "B" give the text "A; B"
                        // inside that format.
                        errorMessage = string.Format(errorFormat, string.Join("; ", paypalPaymentResult.Errors));

                        if (_showDebugInfo)
                            await LogMessage($"PayPal Standard Error: Paypal Error following call to PayPal API.  Order Number: {order.Id} Error: {errorMessage}");
                    }
                    else
                    {
                        // Records the approval URL as a note for staff only, so a redirect sent to
                        // the customer can be traced from the order.
                        await _orderService.InsertOrderNoteAsync(new OrderNote
                        {
                            OrderId = order.Id,
                            Note = $"PayPal redirect url: {approvalUrl}",
                            DisplayToCustomer = false,
                            CreatedOnUtc = DateTime.UtcNow
                        });
                    }
                }
            }
            catch (Exception exc)
            {
                // The full exception is logged. The customer-facing message prefers the inner
                // exception's text when there is one, because it usually carries the underlying
                // cause.
                await _logger.ErrorAsync($"PayPal Standard Error: Post Process Payment Error for Order Id {order.Id}.", exc);
                errorMessage = exc.InnerException != null ? exc.InnerException.Message : exc.Message;
            }

            //if errors, return error page with error message, else redirect to PayPal site
            if (string.IsNullOrWhiteSpace(errorMessage) && string.IsNullOrWhiteSpace(approvalUrl))
            {
                var error = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Pay.Pro.TechnicalSupport.Error");
                errorMessage = string.Format(error);
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                var queryString = new Dictionary<string, string>
                {
                    { "Errors" , errorMessage }
                };
                // Builds a relative URL of the form paymentinfo?Errors=…, with the message
                // URL-encoded by QueryHelpers. The browser resolves it against the current request
                // path.
                approvalUrl = QueryHelpers.AddQueryString("paymentinfo", queryString);
                if (_showDebugInfo)
                {
                    await LogMessage($"PayPal Standard Error: Setting approvalUrl to standard errorpage due a PayPal Error.  Order Number: {order.Id} Error: {errorMessage}");
                }
            }
            // Every path that gets past the early return ends here, with either PayPal's approval
            // page or the error page.
            _httpContextAccessor.HttpContext.Response.Redirect(approvalUrl);
        }
        /// <summary>
        /// Returns a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            //you can put any logic here
            //for example, hide this payment method if all products in the cart are downloadable
            //or hide this payment method if current customer is from certain country
            return Task.FromResult(false);
        }
        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            // The core service works out the fee from the cart, using AdditionalFee either as a
            // fixed amount or as a percentage, depending on the AdditionalFeePercentage flag.
            var result = await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
             _paypalPaymentSettings.AdditionalFee, _paypalPaymentSettings.AdditionalFeePercentage);
            return result;
        }

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            // Capture is handled entirely by IPayPalService, and its result is returned unchanged.
            return await _payPalService.CaptureAsync(capturePaymentRequest);
        }
        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            // Full and partial refunds both go through the same IPayPalService call.
            return await _payPalService.RefundAsync(refundPaymentRequest);
        }
        /// <summary>
        /// Voids a payment
        /// </summary>
        /// <param name="voidPaymentRequest">Request</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            // Voids the order's stored authorization by posting to the PayPal v2 endpoint built
            // from AuthorizationTransactionId, using the settings of the order's own store. The
            // status becomes Voided only when the post completes without an exception.
            var voidPaymentResult = new VoidPaymentResult();
            var order = voidPaymentRequest.Order;
            var paypalPaymentSettings = await _settingService
                                .LoadSettingAsync<PayPalStandardProPaymentSettings>(order.StoreId);
            try
            {
                await PaypalHelper.GetApiClient(paypalPaymentSettings, _zendatraLogger)
                    .PostNoResponseAsync(
                    $"v2/payments/authorizations/{order.AuthorizationTransactionId}/void"
                    );
                voidPaymentResult.NewPaymentStatus = PaymentStatus.Voided;
            }
            catch (PayPalV2Exception exc)
            {
                voidPaymentResult.AddError($"{exc.Message} - {exc.ErrorName}");
                foreach (var error in exc.Details)
                {
                    voidPaymentResult.AddError($"{error.Field} - {error.Issue}");
                }
            }
            catch (Exception exc)
            {
                voidPaymentResult.AddError(exc.Message);
            }

            return voidPaymentResult;
        }
        /// <summary>
        /// Process recurring payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // With an initial order, a new recurring payment is created at PayPal from the
            // request's own cycle values and GUID. Only the subscription id and any errors are
            // copied back. Without an initial order, the request takes the same session-based path
            // as ProcessPaymentAsync.
            if (processPaymentRequest.InitialOrder != null)
            {
                var paymentRequest = new PayPalPaymentRequest
                {
                    InitialOrderId = processPaymentRequest.InitialOrder.Id,
                    CustomerId = processPaymentRequest.CustomerId,
                    OrderTotal = processPaymentRequest.OrderTotal,
                    StoreId = processPaymentRequest.StoreId,
                    RecurringCycleLength = processPaymentRequest.RecurringCycleLength,
                    RecurringCyclePeriod = processPaymentRequest.RecurringCyclePeriod,
                    RecurringTotalCycles = processPaymentRequest.RecurringTotalCycles,
                    OrderGuid = processPaymentRequest.OrderGuid //custom orderNumber.
                };

                var result = await _payPalService.CreateRecurringPaymentAsync(paymentRequest);

                // NewPaymentStatus is not assigned here, so it keeps the default of
                // ProcessPaymentResult.
                var recurringResult = new ProcessPaymentResult
                {
                    SubscriptionTransactionId = result.SubscriptionTransactionId
                };

                foreach (var error in result.Errors)
                {
                    recurringResult.AddError(error);
                }

                return recurringResult;
            }
            else
            {
                var result = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };
                await ProcessPaymentAsync(processPaymentRequest, result);

                return result;
            }

        }


        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            // Cancellation is handled entirely by IPayPalService.
            return await _payPalService.CancelRecurringPaymentAsync(cancelPaymentRequest);
        }
        /// <summary>
        /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            // The order is needed to find its store, because the mode is read from that store's
            // settings rather than from the injected instance.
            if (order == null)
                throw new ArgumentNullException("Order");

            var ppSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(order.StoreId);

            // Only AfterPayment orders have a PayPal redirect that can be retried. BeforePayment
            // orders were paid before they existed, so a retry is not offered.
            if (ppSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                return false;

            return true;
        }
        /// <summary>
        /// Validate payment form
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>List of validating errors</returns>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            // The payment info step takes no form fields, so validation always returns an empty
            // error list.
            return Task.FromResult<IList<string>>(new List<string>());
        }

        /// <summary>
        /// Get payment information
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>Payment info holder</returns>
        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            // Returns an empty request, because no payment data is read from the form.
            return Task.FromResult(new ProcessPaymentRequest());
        }

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        /// <returns>Configuration page URL</returns>
        public override string GetConfigurationPageUrl()
        {
            // Builds the admin configure route on the current store location.
            return $"{_webHelper.GetStoreLocation()}Admin/PayPalStandardProSettings/Configure";
        }

        /// <summary>
        /// Gets a type of a view component for displaying plugin in public store ("payment info" checkout step)
        /// </summary>
        /// <returns>View component type</returns>
        public Type GetPublicViewComponent()
        {
            // The checkout payment info step renders this view component.
            return typeof(PayPalStandardProPaymentViewComponent);
        }
        #endregion

        #region Properies
        /// <summary>
        /// Gets a value indicating whether capture is supported
        /// </summary>
        public bool SupportCapture => true;
        /// <summary>
        /// Gets a value indicating whether partial refund is supported
        /// </summary>
        public bool SupportPartiallyRefund => true;
        /// <summary>
        /// Gets a value indicating whether refund is supported
        /// </summary>
        public bool SupportRefund => true;
        /// <summary>
        /// Gets a value indicating whether void is supported
        /// </summary>
        public bool SupportVoid => true;
        /// <summary>
        /// Gets a recurring payment type of payment method
        /// </summary>
        public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.Automatic;
        /// <summary>
        /// Gets a payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType
        {
            // BeforePayment orders are treated as standard payments, so there is no redirect after
            // placement. AfterPayment orders use redirection, which matches the early return in
            // PostProcessPaymentAsync.
            get
            {
                if (_paypalPaymentSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                    return PaymentMethodType.Standard;
                else
                    return PaymentMethodType.Redirection;
            }
        }

        /// <summary>
        /// In BeforePayment mode the payment info step is always shown. In AfterPayment mode the
        /// SkipPaymentInfo setting decides.
        /// </summary>
        public bool SkipPaymentInfo
        {
            get
            {
                if (_paypalPaymentSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                    return false;
                else
                    return _paypalPaymentSettings.SkipPaymentInfo;
            }
        }

        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            // The description text comes from the locale resources added by InstallAsync.
            return await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Pay.Pro.PaymentMethodDescription");
        }
        #endregion

        /// <summary>
        /// Installs the locale resources, then saves default settings: authorize only, order
        /// created after payment, sandbox on, no fee and debug output off. It adds the plugin to
        /// the active payment methods only when it is not already listed, so repeating the install
        /// adds no duplicate. The base install runs last.
        /// </summary>
        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();

            await _settingService.SaveSettingAsync(new PayPalStandardProPaymentSettings()
            {
                TransactMode = TransactMode.Authorize,
                CreateOrderMode = CreateOrderMode.AfterPayment,
                UseSandbox = true,
                SerialNumber = "",
                AdditionalFee = decimal.Zero,
                showDebugInfo = false
            });

            if (!_paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_paymentSettings);
            }

            await base.InstallAsync();
        }

        public override async Task UninstallAsync()
        {
            // Removes every locale resource under the plugin's prefix and deletes its settings. It
            // then takes the plugin off the active list, saving only when it was listed.
            await InstallLocaleResources.UnInstallAsync("Plugins.ZENDATRA.Pay.Pro");
            await _settingService.DeleteSettingAsync<PayPalStandardProPaymentSettings>();

            if (_paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_paymentSettings);
            }
            await base.UninstallAsync();
        }
    }
}
