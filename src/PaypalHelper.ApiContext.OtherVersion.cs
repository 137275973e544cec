/*
 * Builds a PayPal SDK API context from the plugin's payment settings by choosing sandbox or live
 * mode, getting an OAuth access token from the client credentials, and adding a partner
 * attribution header.
 */
using PayPal.Api;

namespace MelveVo.Plugin.Payments.PayPalStandardPro;

/// <summary>
/// Represents common PayPal helper
/// </summary>
public class PaypalHelper
{
    #region Utilities

    /// <summary>
    /// Gets the PayPal API context
    /// </summary>
    /// <param name="paypalPaymentSettings">PayPal payment settings</param>
    /// <returns>Context</returns>
    public static APIContext GetApiContext(PayPalStandardProPaymentSettings paypalPaymentSettings)
    {
        var mode = paypalPaymentSettings.UseSandbox ? "sandbox" : "live";
        var config = new Dictionary<string, string>
        {
            { "clientId", paypalPaymentSettings.ClientId },
            { "clientSecret", paypalPaymentSettings.ClientSecret },
            { "mode", mode }
        };
        // The same config dictionary feeds both the token request and the context, so both use the
        // same mode and credentials.
        var accessToken = new OAuthTokenCredential(config).GetAccessToken();
        var apiContext = new APIContext(accessToken)
        {
            Config = config
        };

        // Creates the header dictionary when it is missing, so the indexer write below has a
        // target.
        if (apiContext.HTTPHeaders == null)
            apiContext.HTTPHeaders = new Dictionary<string, string>();

        apiContext.HTTPHeaders[PayPalStandardProPaymentDefaults.PartnerAttributionIdHeader] = "nopCommerce_SP";

        return apiContext;
    }

    #endregion
}
