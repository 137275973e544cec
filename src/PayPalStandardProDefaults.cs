namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public static class PayPalStandardProDefaults
    {
        /// <summary>
        /// The plugin's system name, as in plugin.json
        /// </summary>
        public const string SystemName = "Payments.PayPalStandardPro";

        /// <summary>
        /// PayPal API path of the checkout orders
        /// </summary>
        public const string CheckoutOrdersPath = "v2/checkout/orders";

        /// <summary>
        /// Store path the buyer returns to after approving a PayPal order (route ConfirmOrder)
        /// </summary>
        public const string ConfirmOrderPath = "paymentpaypalstandardpro/confirmorder/";

        /// <summary>
        /// Store path the buyer returns to after cancelling a PayPal order (route CancelOrder)
        /// </summary>
        public const string CancelOrderPath = "paymentpaypalstandardpro/cancelorder/";

        /// <summary>
        /// Store path the buyer returns to after approving a PayPal subscription (route ConfirmRecurringPayment)
        /// </summary>
        public const string ConfirmRecurringPaymentPath = "paymentpaypalstandardpro/confirmrecurringpayment/";

        /// <summary>
        /// Store path the buyer returns to after cancelling a PayPal subscription (route CancelRecurringPayment)
        /// </summary>
        public const string CancelRecurringPaymentPath = "paymentpaypalstandardpro/cancelrecurringpayment/";

        /// <summary>
        /// Prefix of the PayPal invoice id of an order ("{InvoicePrefix}-{CustomOrderNumber}")
        /// </summary>
        public const string InvoicePrefix = "PPSP";

        /// <summary>
        /// Session key of the PayPalStandardProInfo kept by ConfirmOrder for the confirm action
        /// </summary>
        public const string PayPalPaymentInfoSessionValue = "PayPalSecureInfo";

        /// <summary>
        /// Session key of the PayPalPaymentResult read by the processor's ProcessPaymentAsync
        /// </summary>
        public const string PayPalPaymentResultSessionValue = "PayPalResult";

        /// <summary>
        /// Session key of the host's ProcessPaymentRequest
        /// </summary>
        public const string PaymentRequestSessionValue = "OrderPaymentInfo";

        /// <summary>
        /// Customer attribute of the payment in progress (the order guid saved by GetApprovalUrl)
        /// </summary>
        public const string PaymentInfoAttribute = PaypalHelper.OrderGuidAttribute;

    }
}
