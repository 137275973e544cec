namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Prefix of a PayPal invoice id that carries the custom order number
        /// </summary>
        public const string CustomOrderNumberPrefix = PayPalStandardProDefaults.InvoicePrefix + "-";
    }
}
