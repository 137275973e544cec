using Nop.Core.Configuration;
using MelveVo.Plugin.Payments.PayPalStandardPro.Domain;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents settings of the PayPal Standard Pro payment plugin
    /// </summary>
    public class PayPalStandardProPaymentSettings : ISettings
    {
        /// <summary>
        /// Gets or sets PayPal client identifier
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Gets or sets PayPal Secret key
        /// </summary>
        public string ClientSecret { get; set; }

        /// <summary>
        /// Gets or sets payment method
        /// </summary>
        public TransactMode TransactMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use Sandbox
        /// </summary>
        public bool UseSandbox { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to multi currency enable
        /// </summary>
        public bool SupportMultiCurrency { get; set; }

        /// <summary>
        /// Gets or sets create order mode
        /// </summary>
        public CreateOrderMode CreateOrderMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether we should skip payment info page
        /// </summary>
        public bool SkipPaymentInfo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating additional fee
        /// </summary>
        public decimal AdditionalFee { get; set; }

        /// <summary>
        /// Gets or sets a value indicating a value that indicates whether we should apply a specified additional fee as percentage		
        /// </summary>
        public bool AdditionalFeePercentage { get; set; }

        /// <summary>
        /// Gets or sets the ID of webhook
        /// </summary>
        public string WebhookId { get; set; }

        /// <summary>
        /// Gets or sets Web experience profile ID
        /// </summary>
        public string WebProfileId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to redirect to the type confirmation page after payment by PayPal
        /// </summary>
        public bool ShowConfirmPage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to hide order items info
        /// </summary>
        public bool IgnoreOrderItems { get; set; }

        /// <summary>
        /// Gets or sets description of transaction
        /// </summary>
        public string DescriptionTransaction { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show debug info on thank you (confirmation) page
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Gets or sets a serial number
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the base URL of the PayPal REST API; empty means PayPal's own (sandbox or live)
        /// </summary>
        public string PayPalApiUrl { get; set; }

        /// <summary>
        /// Gets or sets the base URL of the licence server
        /// </summary>
        public string LicenseServerUrl { get; set; }
    }
}
