/*
 * Adds one warning to the admin system warnings when a TestDataPlugin instance reports IsExpired
 * or, failing that, does not report IsRegisted. The text is a localized resource prefixed with the
 * plugin system name; in every other case the list is left untouched.
 */
#region Usings

using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Common;

#endregion

namespace MelveVo.Plugin.Payments.PayPalStandardPro;

/// <summary>
/// Represents system warning creation event consumer
/// </summary>
public class SystemWarningCreatedEventConsumer : Nop.Services.Events.IConsumer<SystemWarningCreatedEvent>
{
    private readonly ILocalizationService _localizationService;

    public SystemWarningCreatedEventConsumer(ILocalizationService localizationService)
    {
        _localizationService = localizationService;
    }
    /// <summary>
    /// Handle system warning creation event
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        // An empty string means no warning, and it stays empty when neither check matches.
        var expWarn = string.Empty;

        //check for expiration of the plugin
        var df = new TestDataPlugin();
        // Expiry is tested first, so a plugin that is both expired and not registered shows only
        // the expired message.
        if (df.IsExpired)
            expWarn = await _localizationService.GetResourceAsync("Plugin.MelveVo.PayPalStandardPro.PluginExpired");
        else if (!df.IsRegisted)
            expWarn = await _localizationService.GetResourceAsync("Plugin.MelveVo.PayPalStandardPro.PluginNotRegistred");

        // An empty localized resource also ends here without adding anything.
        if (string.IsNullOrEmpty(expWarn))
            return;

        // DontEncode is set, so the resource text is shown without HTML encoding and may carry
        // markup.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.Warning,
            Text = $"{PayPalStandardProDefaults.SystemName}: {expWarn}",
            DontEncode = true
        });
    }
}
