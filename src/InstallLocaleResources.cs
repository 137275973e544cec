/*
 * Registers this plugin's English locale texts with the host's localization service when the
 * plugin is installed or updated, and removes them when it is uninstalled. The static _resources
 * dictionary is the single list used by all three methods, so a key added there is installed,
 * updated and later removed without any other change. Because the dictionary uses indexer
 * initializers, a repeated key would not throw; the last text written for it would be kept. The
 * class is static and cannot take constructor injection, so each method resolves
 * ILocalizationService through EngineContext.Current. That means it can only run once the engine
 * has been started.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Adds, updates and removes the locale resources of the plugin
    /// </summary>
    public static class InstallLocaleResources
    {
        /// <summary>
        /// The plugin's resources, keyed as the code reads them
        /// </summary>
        private static readonly Dictionary<string, string> _resources = new Dictionary<string, string>
        {
            //payment processor
            ["Plugins.ZENDATRA.Pay.Pro.PaymentMethodDescription"] = "Pay by PayPal: you will be redirected to PayPal to complete the payment.",
            ["Plugins.ZENDATRA.Pay.Pro.PaymentMethodDescription.Error"] = "The customer has either changed their payment choice or attempted to complete payment without approving at PayPal.",
            ["Plugins.ZENDATRA.Pay.Pro.PaymentMethodDescription.ErrFormat"] = "PayPal error: {0}",
            ["Plugins.ZENDATRA.Pay.Pro.RecurringPayment.Currency.Error"] = "All recurring products of the order must have the same cycle length, cycle period and total cycles.",
            ["Plugins.ZENDATRA.Pay.Pro.TechnicalSupport.Error"] = "The payment could not be started at PayPal. Please contact technical support.",

            //system warnings
            ["Plugin.MelveVo.PayPalStandardPro.PluginExpired"] = "The licence of the plugin has expired.",
            ["Plugin.MelveVo.PayPalStandardPro.PluginNotRegistred"] = "The plugin is not registered.",

            //configuration page
            ["Plugins.ZENDATRA.LovePA-STD-PRO.Settings.UpdatedSuccess"] = "The settings have been saved.",
            ["Plugins.ZENDATRA.LovePA-STD-PRO.Settings.CreateWebhookFailure"] = "The webhook could not be created at PayPal. See the log for details.",
            ["Plugins.ZENDATRA.LovePA-STD-PRO.Settings.WebHookCreated"] = "The webhook has been created.",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.ClientId"] = "Client ID",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.ClientSecret"] = "Client secret",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.TransactMode"] = "Transaction mode",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.SupportMultiCurrency"] = "Support multi-currency",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.WebhookId"] = "Webhook ID",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.UseSandbox"] = "Use sandbox",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.AdditionalFee"] = "Additional fee",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.AdditionalFeePercentage"] = "Additional fee as a percentage",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.CreateOrderMode"] = "Create order mode",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.SkipPaymentInfo"] = "Skip the payment info page",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.ShowConfirmPage"] = "Show the confirm page",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.IgnoreOrderItems"] = "Don't send the order items",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.DescriptionTransaction"] = "Transaction description",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.showDebugInfo"] = "Write the debug log",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.SerialNumber"] = "Serial number",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.StoreUrl"] = "Store URL",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.LicenseStatus"] = "Licence status",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.TrialPeriodEnd"] = "End of the trial period",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.IsRegisted"] = "Registered",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.Title"] = "PayPal Standard Pro settings",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.OverrideForStore"] = "Override for this store",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.None"] = "None",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.Save"] = "Save",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.CreateWebhook"] = "Create webhook",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.GetLogFile"] = "Download the log file",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.ClearLogFile"] = "Clear the log file",
            ["Admin.MelveVo.Plugin.Payments.PayPalStandardPro.ExtendTrial"] = "Extend the trial period",

            //checkout (payment controller)
            ["Nop.Plugin.Payments.PayPalStandardPro.PaymentError"] = "PayPal error: {0}",
            ["Nop.Plugin.Payments.PayPalStandardPro.NoApprovalUrl"] = "PayPal gave no approval URL. Please try again or choose another payment method.",
            ["MelveVo.Plugin.Payments.PayPalStandardPro.Errors.Token.Tag"] = "PayPal returned no order ID.",
            ["MelveVo.Plugin.Payments.PayPalStandardPro.Errors.PayerID.Tag"] = "PayPal returned no payer ID.",
            ["MelveVo.Plugin.Payments.PayPalStandardPro.Customer.Message"] = "The PayPal payment could not be confirmed.",
            ["MelveVo.Plugin.Payments.PayPalStandardPro.Controller.Exception"] = "The order total could not be calculated.",
            ["MelveVo.Plugin.Payments.PayPalStandardPro.Exception.Error7"] = "The PayPal order total ({0}) does not match the cart total ({1}).",
            ["PayPalStandardPro.PayPalTotalCalculationError"] = "The order total could not be calculated.",
            ["PayPalStandardPro.PayPalErrorPP"] = "No PayPal payment was found for this checkout. Please pay with PayPal again.",
            ["PayPalStandardPro.PayPalErrorPID"] = "The PayPal payment ID is missing.",
            ["PayPalStandardPro.PayPalErrorEP"] = "The PayPal payer ID is missing.",
            ["PayPalStandardPro.PayPalOrderAmountMatch"] = "The PayPal amount ({0}) does not match the order total ({1}).",
            ["PayPalStandardPro.PayPalPaymentNotSuccess"] = "The PayPal payment was not successful.",
            ["PayPalStandardPro.PayPalPlaceOrderError"] = "The order could not be placed.",
            ["Plugins.MelveVo.PayPalStandardPro.Errors.TotalOrCurrencyDoesntMatch"] = "The PayPal amount ({0}) or currency does not match the cart total ({1}).",
            ["Plugins.Payments.PayPalStandardPro.ViewPaymentInfo"] = "Your payment has been completed.",
            ["Plugins.Payments.PayPalStandardPro.RestartPaymentInfo"] = "Your payment was not completed ({0}). Please restart the payment.",

            //PayPal service
            ["plugins.payments.paypalexpress.orderwithnocapture"] = "The order has no captured PayPal payment to refund.",
        };

        /// <summary>
        /// Adds the plugin's resources
        /// </summary>
        public static async Task InstallAsync()
        {
            // Sends the whole dictionary in one call, so each key gets the text shown in
            // _resources. The same call is used by UpdateAsync, so running install twice updates
            // the texts instead of failing on existing names.
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);
        }

        /// <summary>
        /// Adds the plugin's resources that are missing and updates the others
        /// </summary>
        public static async Task UpdateAsync()
        {
            // Matches InstallAsync on purpose. Because the service adds or updates, this call adds
            // keys that are new in _resources and rewrites the text of keys already stored.
            // Resources that were removed from the dictionary are left in place.
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);
        }

        /// <summary>
        /// Removes the resources starting with the prefix, and the plugin's resources outside it
        /// </summary>
        /// <param name="prefix">Prefix of resource names</param>
        public static async Task UnInstallAsync(string prefix)
        {
            // Resolved once and reused for the prefix delete and for each per-key delete below.
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

            // Removes in one call every resource whose name begins with the prefix. For example,
            // with the prefix "Admin.MelveVo.Plugin.Payments.PayPalStandardPro.", all
            // configuration-page labels go here. The keys in _resources use several different
            // roots, such as "Plugins.ZENDATRA.", "PayPalStandardPro." and "Nop.Plugin.Payments.",
            // so one prefix cannot reach them all.
            await localizationService.DeleteLocaleResourcesAsync(prefix);
            // Deletes, one at a time, each dictionary key that the prefix call above did not
            // cover; keys the prefix already removed are skipped. Each key is passed to the same
            // prefix-based delete, so a key that is also the start of other names takes those with
            // it. For example, "Plugins.ZENDATRA.Pay.Pro.PaymentMethodDescription" also covers its
            // ".Error" and ".ErrFormat" entries. Deleting them again afterwards finds nothing. A
            // null prefix would make StartsWith throw, so callers must pass a value.
            foreach (var key in _resources.Keys.Where(key => !key.StartsWith(prefix)))
                await localizationService.DeleteLocaleResourcesAsync(key);
        }
    }
}
