/*
 * Admin pages of a payment plugin that read, edit and store PayPal settings for the active store
 * scope, and that also register a PayPal webhook, serve or clear the plugin log file, and extend a
 * trial period. The GET Configure action builds a ConfigurationModel from the loaded settings and
 * from per-store override flags. The POST actions share one form and are chosen by the button that
 * was pressed. Each of them writes its changes and then calls the GET Configure again, so the page
 * shows what is now stored. CreateWebHookAsync signals every failure with an empty string, and
 * GetWebhookId saves the id only when it is not empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalStandardPro;
using MelveVo.Plugin.Payments.PayPalStandardPro.Domain;
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Microsoft.AspNetCore.Mvc;

using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using static Nop.Web.Framework.Mvc.Filters.CheckPermissionAttribute;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers
{
    /// <summary>
    /// Every action checks the payment-method management permission before it runs.
    /// </summary>
    [Area(AreaNames.ADMIN)]
    public class PayPalStandardProSettingsController : BaseAdminController
    {
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreService _storeService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        /// <summary>
        /// The constructor sets this to false, and DeBugLogAsync writes only while it is true.
        /// </summary>
        private bool _isDebugMode;
        private readonly TestDataPlugin _testDataPlugin;
        private readonly ZENDATRALogger _zendatraLogger;

        public PayPalStandardProSettingsController(
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreService storeService,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger
            )
        {
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeService = storeService;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _testDataPlugin = testDataPlugin;
            _isDebugMode = false;
            _zendatraLogger = zendatraLogger;
        }

        #region Methods

        // Helpers

        private async Task DeBugLogAsync(string message)
        {
            // Both checks must pass: messages are dropped when debug mode is off or when no logger
            // was injected.
            if (_isDebugMode == true && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Safely call _notificationService.ErrorNotification with a plain string:
        /// msg is a potentially raw text string, including HTML
        /// </summary>
        /// <param name="msg">Text string of the message to appear in the GUI</param>
        /// <param name="encodeMessage"> if true, HTML encode the string (default = true)</param>
        private void ErrorNotification(string msg, bool encodeMessage = true)
        {
            _notificationService.ErrorNotification(msg, encodeMessage);
        }

        /// <summary>
        /// Safely call _notificationService.SuccessNotification with a plain string:
        /// msg is a potentially raw text string, including HTML
        /// </summary>
        /// <param name="msg">Text string of the message to appear in the GUI</param>
        /// <param name="encodeMessage"> if true, HTML encode the string (default = true)</param>
        private void SuccessNotification(string msg, bool encodeMessage = true)
        {
            _notificationService.SuccessNotification(msg, encodeMessage);
        }

        /// <summary>
        /// Returns the path of a view of this plugin.
        /// </summary>
        /// <param name="viewName">Name of the view, without extension</param>
        /// <returns>Path of the view</returns>
        private string GetCshtmlPath(string viewName)
        {
            // Builds the path by plain concatenation, so GetCshtmlPath("SettingsStd") gives
            // "~/Plugins/Payments.PayPalStandardPro/Views/SettingsStd.cshtml".
            return "~/Plugins/Payments.PayPalStandardPro/Views/" + viewName + ".cshtml";
        }

        /// <summary>
        /// Shows the licence message, if there is one, as an error notification.
        /// </summary>
        /// <returns></returns>
        private async Task UpdateTestDataFromServer()
        {
            string message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            // A null or empty message raises no notification, so a normal licence state adds
            // nothing to the page.
            if (!string.IsNullOrEmpty(message))
            {
                // Uses the default encoding, so any HTML in the licence text is shown as literal
                // text.
                ErrorNotification(message);
            }
        }

        /// <summary>
        /// Creates the Web hook in PayPal and return the WebHook ID. The WebHook does not get saved.
        /// </summary>
        /// <returns>An empty string if there is a problem</returns>
        protected async Task<string> CreateWebHookAsync()
        {
            // Scope 0 means the settings shared by all stores; a positive value is a store id, and
            // LoadSettingAsync applies that store's values over the shared ones.
            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            PayPalStandardProPaymentSettings payPalStandardProPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(storeScope);

            // Declared outside the try so that the PayPal error log can name the URL; it stays
            // empty if the failure happens before the URL is built.
            string webhookUrl = "";
            try
            {
                // Create the WebHook.
                PayPalV2Client client = PaypalHelper.GetApiClient(payPalStandardProPaymentSettings, null);

                // If a WebHook ID exists, first try to fetch the WebHook.
                if (!string.IsNullOrEmpty(payPalStandardProPaymentSettings.WebhookId))
                {
                    // This inner try makes a failed lookup of the stored id fall through to
                    // creating a new webhook instead of ending the method.
                    try
                    {
                        // Looks up the stored webhook id at PayPal with a GET request.
                        WebhookResponse existingWebhook = await client.GetAsync<WebhookResponse>(
                            "v1/notifications/webhooks/" + payPalStandardProPaymentSettings.WebhookId);

                        // The stored id is reused only when PayPal returns an object with a
                        // non-empty Id; a null or empty result also falls through to creation.
                        if (existingWebhook != null && !string.IsNullOrEmpty(existingWebhook.Id))
                        {
                            // WebHook exists. Return.
                            return existingWebhook.Id;
                        }
                    }
                    catch (PayPalV2Exception)
                    {
                        // WebHook not found on PayPal. Create a new one below.
                    }
                }

                // Create a new WebHook.
                Nop.Core.Domain.Stores.Store store = storeScope > 0
                    ? await _storeService.GetStoreByIdAsync(storeScope)
                    : await _storeContext.GetCurrentStoreAsync();
                // Whitespace and any trailing slashes are removed before the path is appended, so
                // store URLs that end with "/" or "//" both give exactly one slash before
                // "Plugins".
                webhookUrl = store.Url.Trim().TrimEnd('/') + "/Plugins/paymentpaypalstandardpro/Webhook/";

                // PayPal sends only these five event types to the webhook URL.
                CreateWebhookRequest request = new CreateWebhookRequest
                {
                    Url = webhookUrl,
                    EventTypes = new List<WebhookEventTypeItem>
                    {
                        new WebhookEventTypeItem { Name = "CHECKOUT.ORDER.COMPLETED" },
                        new WebhookEventTypeItem { Name = "PAYMENT.CAPTURE.COMPLETED" },
                        new WebhookEventTypeItem { Name = "PAYMENT.CAPTURE.REFUNDED" },
                        new WebhookEventTypeItem { Name = "PAYMENT.CAPTURE.REVERSED" },
                        new WebhookEventTypeItem { Name = "PAYMENT.SALE.COMPLETED" }
                    }
                };

                // Registers the new webhook; it is not saved here, because GetWebhookId stores the
                // returned id.
                WebhookResponse response = await client.PostAsync<WebhookResponse>(
                    "v1/notifications/webhooks",
                    request);

                // A null response or a null Id becomes an empty string, the same failure signal
                // the catch blocks return.
                return response?.Id ?? string.Empty;
            }
            catch (PayPalV2Exception exc)
            {
                // Logs PayPal's message and error name together with the URL that was being
                // registered.
                await _logger.ErrorAsync("PayPal error: " + exc.Message + " Error: " + exc.ErrorName + " Creating Webhook: " + webhookUrl + ".");

                foreach (PayPalErrorDetail detail in exc.Details)
                {
                    // Each detail is logged as its own entry in the form "field: issue".
                    await _logger.ErrorAsync(detail.Field + ": " + detail.Issue);
                }

                return string.Empty;
            }
            catch (Exception exc)
            {
                // Logs the inner exception's message when there is one, otherwise the outer one,
                // and reports failure with an empty string.
                await _logger.ErrorAsync(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
                return string.Empty;
            }
        }

        #endregion

        #region Methods	

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            await InstallLocaleResources.UpdateAsync();
            
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // Every field shown on the page comes from this scope-resolved settings object.
            var payPalStandardProPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(storeScope);

            // Clear model values, and safely copy the ones that we want.
            ConfigurationModel model = new ConfigurationModel();
            model.ClientId = payPalStandardProPaymentSettings.ClientId;
            model.ClientSecret = payPalStandardProPaymentSettings.ClientSecret;
            // The enum is cast to int so it can bind to the select list; the POST action casts it
            // back.
            model.TransactModeId = (int)payPalStandardProPaymentSettings.TransactMode; // Convert to int
            model.WebhookId = payPalStandardProPaymentSettings.WebhookId;
            model.UseSandbox = payPalStandardProPaymentSettings.UseSandbox;
            model.SupportMultiCurrency = payPalStandardProPaymentSettings.SupportMultiCurrency;
            model.AdditionalFee = payPalStandardProPaymentSettings.AdditionalFee;
            model.AdditionalFeePercentage = payPalStandardProPaymentSettings.AdditionalFeePercentage;
            model.ShowConfirmPage = payPalStandardProPaymentSettings.ShowConfirmPage;
            model.IgnoreOrderItems = payPalStandardProPaymentSettings.IgnoreOrderItems;
            
            model.DescriptionTransaction = payPalStandardProPaymentSettings.DescriptionTransaction;
            model.SerialNumber = payPalStandardProPaymentSettings.SerialNumber;
            // SerialNumber and showDebugInfo have no per-store flag below, because the POST action
            // always saves them for store 0.
            model.showDebugInfo = payPalStandardProPaymentSettings.showDebugInfo;

            // Load select lists with all values
            model.TransactModeValues = await payPalStandardProPaymentSettings.TransactMode.ToSelectListAsync(useLocalization: true);

            model.SkipPaymentInfo = payPalStandardProPaymentSettings.SkipPaymentInfo;

            model.CreateOrderModeId = (int)payPalStandardProPaymentSettings.CreateOrderMode;
            model.CreateOrderModeValues = await payPalStandardProPaymentSettings.CreateOrderMode.ToSelectListAsync(useLocalization: true);

            // Lets the view tell whether it is editing the shared settings or the settings of one
            // store.
            model.ActiveStoreScopeConfiguration = storeScope;
            
            // The licence status, store URL, trial end and registration flag all come from
            // TestDataPlugin and are shown only for information; the POST action does not read
            // them back.
            model.LicenseStatus = await this._testDataPlugin.GetLicenseStatusAsync();

            model.StoreUrl = await this._testDataPlugin.GetStoreUrlAsync();

            model.TrialPeriodEnd = this._testDataPlugin.GetTrialPeriodEnd();

            model.IsRegisted = this._testDataPlugin.IsRegisted;

            // Override flags are filled only when one store is selected; for scope 0 they keep
            // their default of false. Each flag is true when that store has its own stored value
            // for the setting.
            if (storeScope > 0)
            {
                model.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.ClientId, storeScope);
                model.ClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.ClientSecret, storeScope);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.TransactMode, storeScope);
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.UseSandbox, storeScope);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.SupportMultiCurrency, storeScope);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.AdditionalFeePercentage, storeScope);
                model.ShowConfirmPage_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.ShowConfirmPage, storeScope);
                model.IgnoreOrderItems_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.IgnoreOrderItems, storeScope);
                model.DescriptionTransaction_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.DescriptionTransaction, storeScope);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.SkipPaymentInfo, storeScope);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(payPalStandardProPaymentSettings, x => x.CreateOrderMode, storeScope);

            }

            // Adds the licence message, if there is one, to the notifications shown with this
            // view.
            await this.UpdateTestDataFromServer();

            return View(GetCshtmlPath("SettingsStd"), model);
        }

        [HttpPost]
        [FormValueRequired("save")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // On a validation error the GET action reloads the stored settings, so the posted
            // values are not shown back.
            if (!ModelState.IsValid)
                return await Configure();

            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // Loads the current settings so that values not posted on the form keep their stored
            // contents.
            var payPalStandardProPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(storeScope);

            // save settings
            payPalStandardProPaymentSettings.ClientId = model.ClientId;
            payPalStandardProPaymentSettings.ClientSecret = model.ClientSecret;
            // Turns the posted int back into the enum, matching the cast in the GET action.
            payPalStandardProPaymentSettings.TransactMode = (TransactMode)model.TransactModeId; // Convert to int
            payPalStandardProPaymentSettings.WebhookId = model.WebhookId;
            payPalStandardProPaymentSettings.UseSandbox = model.UseSandbox;
            payPalStandardProPaymentSettings.SupportMultiCurrency = model.SupportMultiCurrency;
            payPalStandardProPaymentSettings.AdditionalFee = model.AdditionalFee;
            payPalStandardProPaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            payPalStandardProPaymentSettings.ShowConfirmPage = model.ShowConfirmPage;
            payPalStandardProPaymentSettings.IgnoreOrderItems = model.IgnoreOrderItems;

            payPalStandardProPaymentSettings.DescriptionTransaction = model.DescriptionTransaction;
            payPalStandardProPaymentSettings.SkipPaymentInfo = model.SkipPaymentInfo;
            payPalStandardProPaymentSettings.CreateOrderMode = (CreateOrderMode)model.CreateOrderModeId;
            payPalStandardProPaymentSettings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial becomes "", and any other value is trimmed; " AB12 " is
            // stored as "AB12".
            payPalStandardProPaymentSettings.SerialNumber = String.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();


            // Store id 0 saves the value as a setting shared by all stores, whatever scope is
            // selected. The false argument leaves the cache uncleared for now.
            await _settingService.SaveSettingAsync(payPalStandardProPaymentSettings, x => x.showDebugInfo, 0, false);

            // When the plugin is installed, 'SerialNumber' doesn't exist. When the Save button is pressed, the setting gets newly created.
            await _settingService.SaveSettingAsync(payPalStandardProPaymentSettings, x => x.SerialNumber, 0, false);

            // For each field, an override flag of true, or scope 0, saves the value for that
            // scope; otherwise the store's own value is deleted and the store falls back to the
            // shared setting.
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.ClientId, model.ClientId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.ClientSecret, model.ClientSecret_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.WebhookId, model.ClientId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.ShowConfirmPage, model.ShowConfirmPage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.IgnoreOrderItems, model.IgnoreOrderItems_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.DescriptionTransaction, model.DescriptionTransaction_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeScope, false);

            // The cache is cleared once, after all the saves that skipped it, and the settings
            // dictionary entry is removed as well, so the next load reads the new values.
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Runs after the settings are saved, so it sees the serial number just stored.
            await this._testDataPlugin.RefreshRegisterAsync();

            string msg = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.LovePA-STD-PRO.Settings.UpdatedSuccess");
            // The success message is shown on the page that the call below renders.
            SuccessNotification(msg, true);

            // The page is rendered again with the GET action rather than by a redirect, so the
            // notification and the reloaded values come back in the same response.
            return await Configure();
        }

        /// <summary>
        /// The form posts to Configure; FormValueRequired sends the request here only when the
        /// "createwebhook" button was pressed, and to the save action otherwise.
        /// </summary>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("createwebhook")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetWebhookId(ConfigurationModel model)
        {
            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var payPalStandardProPaymentSettings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(storeScope);

            // CreateWebHookAsync loads its own settings for the same active scope and returns the
            // existing webhook id when PayPal still knows it.
            string webhookId = await CreateWebHookAsync();

            // An empty id means the lookup and creation both failed; nothing is saved and the
            // stored WebhookId stays as it was.
            if (String.IsNullOrEmpty(webhookId))
            {
                string msg = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.LovePA-STD-PRO.Settings.CreateWebhookFailure");
                ErrorNotification(msg, true);
                return await Configure();
            }

            payPalStandardProPaymentSettings.WebhookId = webhookId;

            // The override flag is true, so the id is always saved for the current scope, and the
            // last argument clears the settings cache.
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalStandardProPaymentSettings, x => x.WebhookId, true, storeScope, true);

            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            await Configure();

            string msg2 = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.LovePA-STD-PRO.Settings.WebHookCreated");
            // Because it is queued after the earlier render, this success message appears on the
            // page returned below.
            SuccessNotification(msg2, true);

            return await Configure();
        }

        #endregion

        #region Methods	

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public IActionResult ClearLogFile()
        {
            // Clears the log and then redirects, so refreshing the page does not clear it again.
            _zendatraLogger.ClearLogFile();
            return RedirectToAction("Configure", "PayPalStandardProSettings", new { area = AreaNames.ADMIN });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {
            // A null result means there is nothing to send, and the admin is returned to the
            // settings page without a notification.
            byte[] bytes = await _zendatraLogger.ReadAllBytesAsync();
            if (bytes != null)
            {
                // Sends the bytes as a plain-text download named after the log file.
                return File(bytes, "text/plain", Path.GetFileName(_zendatraLogger.GetLogFilePath()));
            }
            return RedirectToAction("Configure", "PayPalStandardProSettings", new { area = AreaNames.ADMIN });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {

            // A false result means the trial was not extended; debug output is logged only in
            // debug mode, and each error from TestDataPlugin becomes its own notification.
            if (!await this._testDataPlugin.RenewTrialPeriodAsync())
            {
                await this.DeBugLogAsync(_testDataPlugin.GetDebug());
                if (_testDataPlugin.HasErrors())
                {
                    foreach (string message in _testDataPlugin.GetErrors())
                    {
                        ErrorNotification(message);
                    }
                }
            }
            else {

                // This message is fixed in English and is not looked up through the localization
                // service.
                SuccessNotification("The trial period has been extended.", true);
            }

            // Both branches end in this redirect, and the notification service carries the queued
            // notifications over to the settings page.
            return RedirectToAction("Configure", "PayPalStandardProSettings", new { area = AreaNames.ADMIN });

        }

        #endregion
    }
}
