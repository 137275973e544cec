using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalStandardPro.Domain;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// PayPal Standard (plugin) payment processor
    /// </summary>
    public class PayPalStandardProPaymentProcessor : BasePlugin, IPaymentMethod
    {
        #region Fields
        private readonly IProductService _productService;
        private readonly IOrderService _orderService;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ISettingService _settingService;
        private readonly IPayPalService _paypalService;
        private readonly IWebHelper _webHelper;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly PaymentSettings _paymentSettings;
        private readonly PayPalStandardProPaymentSettings _paypalPaymentSettings;
        private readonly bool _showDebugInfo;
        private ZENDATRALogger _logger;
        #endregion


        #region Ctor

        public PayPalStandardProPaymentProcessor(
            IProductService productService,
            IOrderService orderService,
            ILocalizationService localizationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ISettingService settingService,
            IPayPalService paypalService,
            IWebHelper webHelper,
            IHttpContextAccessor httpContextAccessor,
            PaymentSettings paymentSettings,
            PayPalStandardProPaymentSettings paypalPaymentSettings)
        {
            this._productService = productService;
            this._orderService = orderService;
            this._localizationService = localizationService;
            this._orderTotalCalculationService = orderTotalCalculationService;
            this._settingService = settingService;
            this._paypalService = paypalService;
            this._webHelper = webHelper;
            this._httpContextAccessor = httpContextAccessor;
            this._paymentSettings = paymentSettings;
            this._paypalPaymentSettings = paypalPaymentSettings;
            _showDebugInfo = _paypalPaymentSettings.showDebugInfo;
            _logger = new ZENDATRALogger(_showDebugInfo);
        }
        
        #endregion

        #region Utilities
        private async Task LogMessageAsync(string message)
        {
            if (_showDebugInfo && _logger != null)
            {
                await _logger.LogMessageAsync(message);
            }
        }

        private async Task<(string iErrorMessage, int rlength, RecurringProductCyclePeriod rPeriod, int rTotalCycles)> LoadRecurringInfoAsync(IList<OrderItem>  orderItems)
        {
            int cycleLength = 0;
            RecurringProductCyclePeriod cyclePeriod = RecurringProductCyclePeriod.Days;
            int totalCycles = 0;

            int? productCycleLength = null;
            RecurringProductCyclePeriod? productCyclePeriod = null;
            int? productTotalCycles = null;

            foreach (var orderItem in orderItems)
            {
                var product = await _productService.GetProductByIdAsync(orderItem.ProductId);

                if (product == null)
                {
                    throw new NopException($"Product (Id={orderItem.ProductId}) cannot be loaded");
                }

                if (!product.IsRecurring)
                {
                    continue;
                }

                var iMessage = await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.Messages.CycleWarning");

                if (productCycleLength.HasValue && productCycleLength.Value != product.RecurringCycleLength)
                {
                    return (iMessage, cycleLength, cyclePeriod, totalCycles);
                }

                productCycleLength = product.RecurringCycleLength;

                if (productCyclePeriod.HasValue && productCyclePeriod.Value != product.RecurringCyclePeriod)
                {
                    return (iMessage, cycleLength, cyclePeriod, totalCycles);
                }

                productCyclePeriod = product.RecurringCyclePeriod;

                if (productTotalCycles.HasValue && productTotalCycles.Value != product.RecurringTotalCycles)
                {
                    return (iMessage, cycleLength, cyclePeriod, totalCycles);
                }

                productTotalCycles = product.RecurringTotalCycles;
            }

            if (!productCycleLength.HasValue)
            {
                return (string.Empty, cycleLength, cyclePeriod, totalCycles);
            }
            else
            {
                cycleLength = productCycleLength.Value;
                cyclePeriod = productCyclePeriod.Value;
                totalCycles = productTotalCycles.Value;

                return (string.Empty, cycleLength, cyclePeriod, totalCycles);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the process payment result
        /// </returns>
        public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            ProcessPaymentResult result = new()
            {
                NewPaymentStatus = PaymentStatus.Pending
            };

            var _paypalResult = _httpContextAccessor.HttpContext.Session.Get<PayPalPaymentResult>("PaypalInfo");

            if (_paypalResult is not null)
            {
                result.AvsResult = _paypalResult.AvsResult;
                result.AuthorizationTransactionId = _paypalResult.AuthorizationTransactionId;
                result.AuthorizationTransactionCode = _paypalResult.AuthorizationTransactionCode;
                result.AuthorizationTransactionResult = _paypalResult.AuthorizationTransactionResult;

                result.CaptureTransactionId = _paypalResult.CaptureTransactionId;
                result.CaptureTransactionResult = _paypalResult.CaptureTransactionResult;

                result.SubscriptionTransactionId = _paypalResult.SubscriptionTransactionId;
                result.NewPaymentStatus = _paypalResult.NewPaymentStatus;
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
        /// </summary>
        /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            if (_paypalPaymentSettings.CreateOrderMode is CreateOrderMode.BeforePayment)
                return;
            
            var order = postProcessPaymentRequest.Order;
           
            PayPalPaymentRequest payPalPaymentRequest = new()
            {
                OrderId = order.Id
            };

            if (_showDebugInfo)
                await LogMessageAsync(string.Format("PayPalStandardPro: PaymentProcessor.PostProcessPaymentAsync[121] Started for OrderId = {0}", order.Id));

            var approvalUrl = "";
            var errorMessage = "";

            try
            {
                if (_showDebugInfo)
                    await LogMessageAsync(string.Format("PayPalStandardPro: PaymentProcessor.PostProcessPaymentAsync[126] CreatePaymentAsync started for OrderId = {0}", order.Id));

                var isRecurring = false;

                IList<OrderItem> orderItems = await _orderService.GetOrderItemsAsync(postProcessPaymentRequest.Order.Id);
                foreach (var orderItem in orderItems)
                {
                    var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
                    if (product != null && product.IsRecurring)
                    {
                        isRecurring = true;
                        break;
                    }
                }
                
                PayPalPaymentResult result;
                if (isRecurring)
                {
                    orderItems = await _orderService.GetOrderItemsAsync(order.Id);
                    var (iErrorMessage, rlength, rPeriod, rTotalCycles) = await LoadRecurringInfoAsync(orderItems);

                    if (!string.IsNullOrEmpty(iErrorMessage))
                    {
                        throw new NopException(iErrorMessage);
                    }

                    payPalPaymentRequest.RecurringCycleLength = rlength;
                    payPalPaymentRequest.RecurringCyclePeriod = rPeriod;
                    payPalPaymentRequest.RecurringTotalCycles = rTotalCycles;
                    result = await _paypalService.CreateRecurringPaymentAsync(payPalPaymentRequest);
                }
                else
                    result = await _paypalService.CreatePaymentAsync(payPalPaymentRequest);

                if (result is not null)
                {
                    approvalUrl = result.ApprovalUrl;
                    if (!result.Success)
                    {
                        errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.Errors"), string.Join(" ", result.Errors));
                        if (_showDebugInfo)
                            await LogMessageAsync(string.Format("PayPalStandardPro: PaymentProcessor.PostProcessPaymentAsync[142] CreatePaymentAsync failed for OrderId = {0} Message: {1}", order.Id, errorMessage));
                    }
                    else
                    {
                        await _orderService.InsertOrderNoteAsync(new OrderNote
                        {
                            OrderId = order.Id,
                            Note = $"Redirecting to PayPal. ApprovalUrl: {approvalUrl}",
                            DisplayToCustomer = false,
                            CreatedOnUtc = DateTime.UtcNow
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }

            if (string.IsNullOrWhiteSpace(errorMessage) && string.IsNullOrWhiteSpace(approvalUrl))
            {
                errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.Errors.EmptyResults"));
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                var queryString = new Dictionary<string, string>
                {
                    { "errorMessage", errorMessage }
                };
                approvalUrl = QueryHelpers.AddQueryString("/Plugin/Payments/PayPalStandardPro/ErrorPage/", queryString);
                if (_showDebugInfo)
                    await LogMessageAsync(string.Format("PayPalStandardPro: PaymentProcessor.PostProcessPaymentAsync[160] Redirecting To ErrorPage for OrderId = {0} with Message ={1}", order.Id, errorMessage));
            }

            _httpContextAccessor.HttpContext.Response.Redirect(approvalUrl);
        }

        /// <summary>
        /// Returns a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the rue - hide; false - display.
        /// </returns>
        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the Additional handling fee
        /// </returns>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            return await _orderTotalCalculationService
                .CalculatePaymentAdditionalFeeAsync(cart, _paypalPaymentSettings.AdditionalFee, _paypalPaymentSettings.AdditionalFeePercentage);
        }

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the capture payment result
        /// </returns>
        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            return await _paypalService.CaptureAsync(capturePaymentRequest);
        }

        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the result
        /// </returns>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            return await _paypalService.RefundAsync(refundPaymentRequest);
        }

        /// <summary>
        /// Voids a payment
        /// </summary>
        /// <param name="voidPaymentRequest">Request</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the result
        /// </returns>
        public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            VoidPaymentResult result = new();
            
            var order = voidPaymentRequest.Order;
            var settings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(order.StoreId);

            try
            {
                var apiContext = PaypalHelper.GetApiContext(settings);
                var auth = PayPal.Api.Authorization.Get(apiContext, order.AuthorizationTransactionId);

                auth = auth.Void(apiContext);

                result.NewPaymentStatus = _paypalService.GetPaymentStatus(auth.state);
            }
            catch (PayPal.PayPalException ex)
            {
                if (ex is PayPal.ConnectionException)
                {
                    var error = PayPal.Api.JsonFormatter.ConvertFromJson<PayPal.Api.Error>((ex as PayPal.ConnectionException).Response);

                    if (error is not null)
                    {
                        result.AddError($"{error.message}. Name: {error.name}.");
                        if (error.details is not null)
                        {
                            error.details.ForEach(x =>
                            {
                                result.AddError($"{x.field}. Issue: {x.issue}.");
                            });
                        }
                    }
                }

                if (result.Success)
                {
                    result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Process recurring payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains result
        /// </returns>
        public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            if (processPaymentRequest.InitialOrder is not null)
            {
                PayPalPaymentRequest request = new()
                {
                    InitialOrderId = processPaymentRequest.InitialOrder.Id,
                    CustomerId = processPaymentRequest.CustomerId,
                    OrderTotal = processPaymentRequest.OrderTotal,
                    StoreId = processPaymentRequest.StoreId,
                    RecurringCycleLength = processPaymentRequest.RecurringCycleLength,
                    RecurringCyclePeriod = processPaymentRequest.RecurringCyclePeriod,
                    RecurringTotalCycles = processPaymentRequest.RecurringTotalCycles,
                    OrderGuid = processPaymentRequest.OrderGuid
                };

                var response = await _paypalService.CreateRecurringPaymentAsync(request);

                ProcessPaymentResult result = new();

                result.SubscriptionTransactionId = response.SubscriptionTransactionId;
                foreach (var error in response.Errors)
                    result.AddError(error);
                return result;
            }

            ProcessPaymentResult paymentResult = new()
            {
                NewPaymentStatus = PaymentStatus.Pending
            };

            var _paypalResult = _httpContextAccessor.HttpContext.Session.Get<PayPalPaymentResult>("PaypalRecurringInfo");

            if (_paypalResult is not null)
            {
                paymentResult.AvsResult = _paypalResult.AvsResult;
                paymentResult.AuthorizationTransactionId = _paypalResult.AuthorizationTransactionId;
                paymentResult.AuthorizationTransactionCode = _paypalResult.AuthorizationTransactionCode;
                paymentResult.AuthorizationTransactionResult = _paypalResult.AuthorizationTransactionResult;

                paymentResult.CaptureTransactionId = _paypalResult.CaptureTransactionId;
                paymentResult.CaptureTransactionResult = _paypalResult.CaptureTransactionResult;

                paymentResult.SubscriptionTransactionId = _paypalResult.SubscriptionTransactionId;
                paymentResult.NewPaymentStatus = _paypalResult.NewPaymentStatus;
            }

            return paymentResult;
        }
        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the result
        /// </returns>
        public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            return await _paypalService.CancelRecurringPaymentAsync(cancelPaymentRequest);
        }

        /// <summary>
        /// Re-post processes a payment, such as the scenario of re-routing back from a payment service that operates on a redirection basis
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the true if needed; otherwise, false
        /// </returns>
        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            if (order is null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var settings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(order.StoreId);
            if (settings.CreateOrderMode is CreateOrderMode.BeforePayment)
                return false;
            return true;
        }

        /// <summary>
        /// Validate payment form
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the list of validating errors
        /// </returns>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            var warnings = new List<string>();
            return Task.FromResult<IList<string>>(warnings);
        }

        /// <summary>
        /// Get payment information
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the payment info holder
        /// </returns>
        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            return Task.FromResult(new ProcessPaymentRequest());
        }
        
        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            return $"{_webHelper.GetStoreLocation()}Admin/PayPalStandardProPayment/Configure";
        }

        /// <summary>
        /// Gets a name of a view component for displaying plugin in public store ("payment info" checkout step)
        /// </summary>
        /// <returns>View component name</returns>
        public string GetPublicViewComponentName()
        {
            return "PayPalStandardProView";
        }

        #endregion

        #region Properies

        /// <summary>
        /// Gets a value indicating whether capture is supported
        /// </summary>
        public bool SupportCapture
        {
            get => true;
        }

        /// <summary>
        /// Gets a value indicating whether partial refund is supported
        /// </summary>
        public bool SupportPartiallyRefund
        {
            get => true;
        }

        /// <summary>
        /// Gets a value indicating whether refund is supported
        /// </summary>
        public bool SupportRefund
        {
            get => true;
        }

        /// <summary>
        /// Gets a value indicating whether void is supported
        /// </summary>
        public bool SupportVoid
        {
            get => true;
        }

        /// <summary>
        /// Gets a recurring payment type of payment method
        /// </summary>
        public RecurringPaymentType RecurringPaymentType
        {
            get => RecurringPaymentType.Automatic;
        }
        
        /// <summary>
        /// Gets a payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType
        {
            get
            {
                if (_paypalPaymentSettings.CreateOrderMode is CreateOrderMode.BeforePayment)
                    return PaymentMethodType.Standard;

                return PaymentMethodType.Redirection;
            }
        }

        /// <summary>
        /// Gets a value indicating whether we should deal with "payment info" checkout step
        /// </summary>
        public bool SkipPaymentInfo
        {
            get
            {
                if (_paypalPaymentSettings.CreateOrderMode is CreateOrderMode.BeforePayment)
                    return false;

                return _paypalPaymentSettings.SkipPaymentInfo;
            }
        }

        /// <summary>
        /// Gets a payment method description that will be displayed on checkout pages in the public store
        /// </summary>
        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            return await _localizationService.GetResourceAsync("Plugins.Payments.PayPalStandardPro.PaymentMethodDescription");
        }
        #endregion

        #region Install / Uninstall

        /// <summary>
        /// Install the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();
            //settings
            PayPalStandardProPaymentSettings settings = new()
            {
                TransactMode = TransactMode.Authorize,
                CreateOrderMode = CreateOrderMode.AfterPayment,
                UseSandbox = true,
                SerialNumber = "",
                AdditionalFee = 0,
                showDebugInfo = false
            };

            await _settingService.SaveSettingAsync<PayPalStandardProPaymentSettings>(settings);

            if (!_paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_paymentSettings);
            }
            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task UninstallAsync()
        {
            await InstallLocaleResources.UnInstallAsync("Payments.PayPalStandardPro");

            await _settingService.DeleteSettingAsync<PayPalStandardProPaymentSettings>();

            if (_paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_paymentSettings);
            }
            await base.UninstallAsync();
        }

        #endregion
    }
}
