namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Stands in for the hidden-string lookup the code calls as <c>12345.LN()</c>: it decodes nothing
    /// </summary>
    public static class HiddenStrings
    {
        public static string LN(this int id) => string.Empty;
    }
}
