// Stand-in for the store host's Nop.Services.Payments: payment method contract, requests and results, and the payment service that finds and asks the payment methods.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Plugins;
using Nop.StandIn;

namespace Nop.Services.Payments
{
    public enum RecurringPaymentType { NotSupported = 0, Manual = 10, Automatic = 20 }

    public enum PaymentMethodType { Unknown = 0, Standard = 10, Redirection = 15, Button = 20 }

    public partial class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public bool IsRecurringPayment { get; set; }
        public Order InitialOrder { get; set; }
        public int RecurringCycleLength { get; set; }
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }
        public int RecurringTotalCycles { get; set; }
    }

    public partial class ProcessPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public string AvsResult { get; set; }
        public string Cvv2Result { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string SubscriptionTransactionId { get; set; }
        public bool RecurringPaymentFailed { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public partial class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public partial class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public partial class CapturePaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public partial class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public partial class RefundPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public partial class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public partial class VoidPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public partial class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public partial class CancelRecurringPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public partial interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public partial interface IPaymentService
    {
        /// <summary>
        /// Only the handling-fee member of the host's payment service contract, which has many
        /// more, such as the checks on whether an order can be captured, refunded or voided.
        /// </summary>
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
    }

    /// <summary>
    /// Finds the payment methods registered in DI (by their PluginDescriptor.SystemName) and asks them, as the host's payment
    /// service and payment plug-in manager do. A method is active when it is installed (NopStandInData.InstalledPlugins) and
    /// listed in PaymentSettings.ActivePaymentMethodSystemNames.
    /// </summary>
    public partial class PaymentService : IPaymentService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly NopStandInData _data;
        private readonly PaymentSettings _paymentSettings;
        private readonly ShoppingCartSettings _shoppingCartSettings;

        public PaymentService(IServiceProvider serviceProvider,
            NopStandInData data,
            PaymentSettings paymentSettings,
            ShoppingCartSettings shoppingCartSettings)
        {
            _serviceProvider = serviceProvider;
            _data = data;
            _paymentSettings = paymentSettings;
            _shoppingCartSettings = shoppingCartSettings;
        }

        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            if (string.IsNullOrEmpty(paymentMethodSystemName))
                return decimal.Zero;

            var paymentMethod = LoadPaymentMethodBySystemName(paymentMethodSystemName);
            if (paymentMethod == null)
                return decimal.Zero;

            var result = await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            if (result < decimal.Zero)
                result = decimal.Zero;

            // With RoundPricesDuringCalculation the fee is rounded here to two places with
            // midpoints away from zero, so 2.345 gives 2.35; the host rounds through its price
            // calculation service by the primary currency's rounding type instead.
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
                result = Math.Round(result, 2, MidpointRounding.AwayFromZero);

            return result;
        }

        /// <summary>The registered payment method with this system name, or null</summary>
        public virtual IPaymentMethod LoadPaymentMethodBySystemName(string systemName)
        {
            if (string.IsNullOrEmpty(systemName))
                return null;

            // Any registered method with a matching name is returned, whether installed or not,
            // with names compared case-insensitively; the host's plug-in manager loads only
            // installed plug-ins. So here a method missing from NopStandInData.InstalledPlugins is
            // still found, and its fee still counted.
            return _serviceProvider.GetServices<IPaymentMethod>()
                .FirstOrDefault(method => string.Equals(method.PluginDescriptor?.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase));
        }

        public virtual bool IsPaymentMethodActive(IPaymentMethod paymentMethod)
        {
            var systemName = paymentMethod?.PluginDescriptor?.SystemName;
            if (string.IsNullOrEmpty(systemName))
                return false;

            return _data.InstalledPlugins.Contains(systemName) &&
                _paymentSettings.ActivePaymentMethodSystemNames.Contains(systemName, StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>The payment method of an order (throws when it is not registered)</summary>
        public virtual IPaymentMethod GetOrderPaymentMethod(Order order)
        {
            return LoadPaymentMethodBySystemName(order.PaymentMethodSystemName)
                ?? throw new NopException("Payment method couldn't be loaded");
        }
    }
}
