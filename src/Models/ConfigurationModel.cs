/*
 * Holds the values edited on the plugin's admin settings page: PayPal credentials, transaction and
 * order-creation modes, fees, checkout-flow switches and license details. Most settings are paired
 * with a bool of the same name ending in _OverrideForStore, read alongside
 * ActiveStoreScopeConfiguration. The two SelectList properties carry dropdown options, while the
 * chosen values travel as ints. Each visible label is looked up from the resource key in its
 * NopResourceDisplayName attribute.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Models
{
    /// <summary>
    /// Represents plugin configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ISettingsModel
    {
        /// <summary>
        /// Backing field for ActiveStoreScopeConfiguration; nothing else in the record reads or
        /// writes it.
        /// </summary>
        private int _activeStoreScopeConfiguration;
        #region Properties

        /// <summary>
        /// A plain pass-through to the field, with no range check, so any int the binder supplies
        /// is kept as is.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get => _activeStoreScopeConfiguration; set => _activeStoreScopeConfiguration = value; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.ClientId")]
        public string ClientId { get; set; }
        /// <summary>
        /// Companion flag for ClientId; each later *_OverrideForStore property pairs with the
        /// setting just above it in the same way.
        /// </summary>
        public bool ClientId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.ClientSecret")]
        public string ClientSecret { get; set; }
        public bool ClientSecret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        /// <summary>
        /// Holds only the dropdown options; the selected value is carried separately in
        /// TransactModeId.
        /// </summary>
        public SelectList TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        /// <summary>
        /// Unlike the credentials around it, WebhookId has no _OverrideForStore companion.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.WebhookId")]
        public string WebhookId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.UseSandbox")]
        public bool UseSandbox { get; set; }
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }
        public bool CreateOrderModeId_OverrideForStore { get; set; }
        /// <summary>
        /// Options list for CreateOrderModeId, which holds the actual selection.
        /// </summary>
        public SelectList CreateOrderModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }
        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.ShowConfirmPage")]
        public bool ShowConfirmPage { get; set; }
        public bool ShowConfirmPage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.IgnoreOrderItems")]
        public bool IgnoreOrderItems { get; set; }
        public bool IgnoreOrderItems_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.DescriptionTransaction")]
        public string DescriptionTransaction { get; set; }
        public bool DescriptionTransaction_OverrideForStore { get; set; }

        /// <summary>
        /// The resource key repeats the lowercase spelling, but the key and the property name are
        /// separate strings and must be changed together to stay matched.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.StoreUrl")]
        public string StoreUrl { get; set; }

        /// <summary>
        /// The only property here without a NopResourceDisplayName attribute, so it has no resource
        /// label.
        /// </summary>
        public bool IsRegisted { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.LicenseStatus")]
        public LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// Nullable, so it can stay null when no end date is set.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.PayPalStandardPro.TrialPeriodEnd")]
        public DateTime? TrialPeriodEnd { get; set; }
        #endregion
    }
}
