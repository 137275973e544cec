namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents the names of the plugin's views
    /// </summary>
    public static class PayPalDefaults
    {
        /// <summary>
        /// Name of the view of the "payment info" checkout step
        /// </summary>
        public const string PAYMENT_INFO_VIEW = "PaymentInfo";
    }
}
