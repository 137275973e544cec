namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public static class PayPalStandardProDefaults
    {
    }
}
