/*
 * Provides static helpers for the PayPal payment code: building a PayPalV2Client from plugin
 * settings, checking that an ID has an expected shape, rounding and formatting amounts by
 * currency, and reading localized text with a fallback. RoundAmount and FormatAmount both consult
 * the same zero-decimal currency list, so for any code they agree on the number of decimals. The
 * constants name attribute keys for the order GUID and access token, plus PayPal transmission
 * header names.
 */
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using Nop.Services.Localization;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents paypal helper
    /// </summary>
    public static class PaypalHelper
    {
        #region Field

        /// <summary>
        /// Currency codes that get no decimal places, matched ignoring case; every other code,
        /// including null, falls through to two decimals.
        /// </summary>
        private static readonly string[] _zeroDecimalCurrencies =
        [
            "JPY",
            "KRW",
            "CLP"
        ];

        /// <summary>
        /// Accepts 1 to 25 characters of ASCII letters, digits, underscore or hyphen; the pattern
        /// is anchored at both ends, compiled once and shared by all calls.
        /// </summary>
        private static readonly Regex _idRegex = new("^[A-Za-z0-9_-]{1,25}$", RegexOptions.Compiled);

        #endregion

        #region Constants

        public const string OrderGuidAttribute = "PayPalStandardPro.OrderGuid";

        public const string PaypalAccessTokenAttribute = "PayPalStandardPro.AccessToken";

        public const string PAY_PAL_AUTH_ALGO_HEADER = "PAYPAL-AUTH-ALGO";
        public const string PAY_PAL_CERT_URL_HEADER = "PAYPAL-CERT-URL";
        public const string PAY_PAL_TRANSMISSION_ID = "PAYPAL-TRANSMISSION-ID";
        public const string PAY_PAL_TRANSMISSION_SIG = "PAYPAL-TRANSMISSION-SIG";
        public const string PAY_PAL_TRANSMISSION_TIME = "PAYPAL-TRANSMISSION-TIME";

        #endregion

        #region Methods

        public static PayPalV2Client GetApiClient(PayPalStandardProPaymentSettings paypalPaymentSettings, ZENDATRALogger zendatraLogger = null)
        {
            Func<string, Task> logger = null;

            // The client gets a logger only when the settings enable debug info and a logger
            // instance is passed; otherwise null is handed to the client.
            if (paypalPaymentSettings.showDebugInfo && zendatraLogger != null)
            {
                logger = zendatraLogger.LogMessageAsync;
            }

            return new PayPalV2Client(
                paypalPaymentSettings.ClientId,
                paypalPaymentSettings.ClientSecret,
                paypalPaymentSettings.UseSandbox,
                logger,
                paypalPaymentSettings.PayPalApiUrl);
        }

        public static bool IsValidId(string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;

            return _idRegex.IsMatch(id);
        }

        public static decimal RoundAmount(decimal amount, string currencyCode)
        {
            // Math.Round without a mode rounds halves to even, so 10.125 USD gives 10.12 and 2.5
            // JPY gives 2.
            var decimals = IsZeroDecimalCurrency(currencyCode) ? 0 : 2;
            return Math.Round(amount, decimals);
        }

        public static string FormatAmount(this decimal amount, string currencyCode)
        {
            var rounded = RoundAmount(amount, currencyCode);
            // Invariant culture keeps a dot as separator whatever the server culture; 12.5 USD
            // formats as 12.50 and 1499.7 JPY as 1500.
            var format = IsZeroDecimalCurrency(currencyCode) ? "0" : "0.00";
            return rounded.ToString(format, CultureInfo.InvariantCulture);
        }

        public static async Task<string> GetResourceAsync(
            ILocalizationService localizationService,
            string resourceKey,
            string fallback)
        {
            var resource = await localizationService.GetResourceAsync(resourceKey);

            // Treats an empty result, or one equal to the key itself ignoring case, as missing and
            // returns the fallback instead.
            if (string.IsNullOrEmpty(resource) ||
                resource.Equals(resourceKey, StringComparison.OrdinalIgnoreCase))
            {
                return fallback;
            }

            return resource;
        }

        private static bool IsZeroDecimalCurrency(string currencyCode)
        {
            return _zeroDecimalCurrencies.Contains(currencyCode, StringComparer.OrdinalIgnoreCase);
        }

        #endregion
    }
}
