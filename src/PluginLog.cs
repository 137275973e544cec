namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents the plugin's system name, as in plugin.json
    /// </summary>
    public static class PluginLog
    {
        public const string SystemName = "Payments.PayPalStandardPro";
    }
}
