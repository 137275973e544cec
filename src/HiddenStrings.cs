namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Stands in for the hidden-string lookup the code calls as <c>12345.LN()</c>: it decodes nothing and, as the host's
    /// localization does for a resource it doesn't hold, gives back its own key (the number)
    /// </summary>
    public static class HiddenStrings
    {
        public static string LN(this int id) => id.ToString();
    }
}
