/*
 * Turns PayPal processor results and payment-source data into fields on a payment result, and
 * later into readable name/value lines. ApplyPaymentDetails stores the trimmed raw AVS and CVV2
 * codes along with a derived card brand, paid-with text and payer-account text. GetDetails then
 * expands the codes through the lookup tables and drops blank values. FormatOrderNote joins those
 * lines under a title. FormatLogDetails gives a one-line summary of the raw values. The only
 * shared state is the read-only lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;

namespace MelveVo.Plugin.Payments.PayPalStandardPro;

/// <summary>
///     Formats PayPal payment-detail fields (AVS, CVV2, paid-with wallet, payer account) for
///     display.
/// </summary>
public static class PaymentDetailsHelper
{
    #region Constants

    /// <summary>
    /// These labels name the entries GetDetails emits; DetailNames lists them in the same order.
    /// </summary>
    public const string AvsResultName = "AVS result";
    public const string Cvv2ResultName = "CVV2 result";
    public const string PaidWithName = "Paid with";
    public const string PayerAccountName = "Payer account";
    public const string OrderNoteTitle = "PayPal payment details";

    #endregion

    #region PayPal code descriptions

    //AVS code descriptions
    private static readonly Dictionary<string, string> AvsDescriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = "Address only match",
        ["B"] = "International address only match",
        ["C"] = "International neither match",
        ["D"] = "International postal and address match",
        ["E"] = "Not allowed for MOTO transactions",
        ["G"] = "Global unavaliable",
        ["I"] = "International unavaliable",
        ["M"] = "Postal and address match",
        ["N"] = "No match",
        ["O"] = "No response",
        ["P"] = "Postal match",
        ["R"] = "Retry",
        ["S"] = "Service not supported",
        ["U"] = "System unavailable",
        ["W"] = "Postal match",
        ["X"] = "Address and 9-digit postal code match",
        ["Y"] = "Address match",
        ["Z"] = "Postal code match",
    };

    //Brand-specific AVS code descriptions, checked before the general ones
    private static readonly Dictionary<string, string> VisaAvsDescriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = "Address match",
        ["E"] = "N/A",
        ["G"] = "N/A",
        ["I"] = "N/A",
        ["N"] = "No match",
        ["O"] = "Error",
        ["P"] = "Postal match",
        ["R"] = "N/A",
        ["S"] = "N/A",
        ["U"] = "N/A",
        ["W"] = "9 digit code match",
        ["X"] = "Address and 9 digit code match",
        ["Y"] = "Address and 5 digit code match",
        ["Z"] = "5 digit code match",
    };

    //CVV2 code descriptions
    private static readonly Dictionary<string, string> Cvv2Descriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["E"] = "Error",
        ["I"] = "Card not certified",
        ["M"] = "Match",
        ["N"] = "No match",
        ["P"] = "Not processed",
        ["S"] = "Service not supported",
        ["U"] = "Issuer not certified",
        ["X"] = "No response",
    };

    #endregion

    #region Formatting

    /// <summary>
    /// A missing description leaves the bare code, so unknown "Q" gives "Q" while "M" in the CVV2
    /// table gives "M - Match".
    /// </summary>
    private static string Combine(string code, string description) =>
        !string.IsNullOrEmpty(description) ? $"{code} - {description}" : code;

    public static string FormatAvs(string code, string cardBrand)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        // Trimming comes before the lookup because the keys are bare letters; the case-insensitive
        // comparer lets "y" match, but the code is shown as given.
        code = code.Trim();
        // The Visa table is tried only when the brand equals VISA, ignoring case, and a code it
        // lacks falls back to the general table. Example: "Y" with VISA gives "Y - Address and 5
        // digit code match", "Y" with MASTERCARD gives "Y - Address match", and "B" with VISA
        // falls through to "International address only match".
        var description = (string.Equals(cardBrand, "VISA", StringComparison.OrdinalIgnoreCase)
                ? VisaAvsDescriptions.GetValueOrDefault(code)
                : null)
            ?? AvsDescriptions.GetValueOrDefault(code);

        return Combine(code, description);
    }

    public static string FormatCvv(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        code = code.Trim();
        var description = Cvv2Descriptions.GetValueOrDefault(code);

        return Combine(code, description);
    }

    /// <summary>
    /// Sources are checked in a fixed order and the first non-null one wins, the same order
    /// FormatPaidWith uses; the result feeds only the log line.
    /// </summary>
    public static string GetSourceName(PaymentSourceResponse paymentSource)
    {
        if (paymentSource == null)
            return null;

        if (paymentSource.Card != null)
            return "card";

        if (paymentSource.ApplePay != null)
            return "apple_pay";

        if (paymentSource.GooglePay != null)
            return "google_pay";

        if (paymentSource.Venmo != null)
            return "venmo";

        if (paymentSource.PayPal != null)
            return "paypal";

        return null;
    }

    //Card brand backing the charge's "paid with" payment source.
    public static string GetCardBrand(PaymentSourceResponse paymentSource) =>
        paymentSource?.Card?.Brand
            ?? paymentSource?.ApplePay?.Card?.Brand
            ?? paymentSource?.GooglePay?.Card?.Brand;

    //PayPal sends upper-case codes (VISA, DISCOVER) that read badly as-is.
    private static string FormatTitleCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Lower-casing first is needed because ToTitleCase leaves all-caps words unchanged;
        // "DEBIT" becomes "Debit" and "SOME_BRAND" becomes "Some Brand".
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Trim().Replace('_', ' ').ToLowerInvariant());
    }

    //Card brand codes the plugin knows by name; anything else is title-cased as-is.
    private static string FormatCardBrand(string brand) =>
        brand?.Trim().ToUpperInvariant() switch
        {
            "VISA" => "Visa",
            "MASTERCARD" => "MasterCard",
            "AMEX" => "American Express",
            "DISCOVER" => "Discover",
            null or "" => null,
            _ => FormatTitleCase(brand),
        };

    /// <summary>
    /// Brand VISA, last digits "1234" and type CREDIT give "Visa ending 1234 (Credit)".
    /// </summary>
    private static string FormatCardSummary(CardResponse card)
    {
        if (card == null)
            return null;

        var parts = new List<string>();
        var brand = FormatCardBrand(card.Brand);
        if (!string.IsNullOrEmpty(brand))
            parts.Add(brand);
        if (!string.IsNullOrWhiteSpace(card.LastDigits))
            parts.Add($"ending {card.LastDigits.Trim()}");

        // A card with only a type still yields null, because the type suffix is added only after a
        // brand or digits exist.
        if (!parts.Any())
            return null;

        var summary = string.Join(" ", parts);
        // An UNKNOWN type is left out, as is a blank type.
        if (!string.IsNullOrWhiteSpace(card.Type) && !card.Type.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
            summary += $" ({FormatTitleCase(card.Type)})";

        return summary;
    }

    /// <summary>
    /// Wallet sources append their backing card summary, and a wallet without card data returns
    /// just the wallet name, such as "Apple Pay".
    /// </summary>
    public static string FormatPaidWith(PaymentSourceResponse paymentSource)
    {
        if (paymentSource == null)
            return null;

        if (paymentSource.Card != null)
            return WithCardSummary("Card", paymentSource.Card);

        if (paymentSource.ApplePay != null)
            return WithCardSummary("Apple Pay", paymentSource.ApplePay.Card);

        if (paymentSource.GooglePay != null)
            return WithCardSummary("Google Pay", paymentSource.GooglePay.Card);

        if (paymentSource.Venmo != null)
            return "Venmo";

        if (paymentSource.PayPal != null)
            return "PayPal";

        return null;
    }

    //Append the backing card summary to the wallet name, when a card is present.
    private static string WithCardSummary(string wallet, CardResponse card)
    {
        var cardSummary = FormatCardSummary(card);

        return !string.IsNullOrEmpty(cardSummary) ? $"{wallet} - {cardSummary}" : wallet;
    }

    public static string FormatPayerAccount(PaymentSourceResponse paymentSource)
    {
        // Direct card payments have no payer account, so the card check comes before any wallet
        // check.
        if (paymentSource == null || paymentSource.Card != null)
            return null;

        if (paymentSource.PayPal != null)
        {
            var paypal = paymentSource.PayPal;
            var account = "PayPal account";
            if (!string.IsNullOrWhiteSpace(paypal.AccountId))
                account += $" {paypal.AccountId.Trim()}";
            if (!string.IsNullOrWhiteSpace(paypal.AccountStatus))
                account += $" {paypal.AccountStatus.Trim()}";

            // With email E, account id X1 and status VERIFIED, the result is "E - PayPal account
            // X1 VERIFIED". With no email, the result is the account text only when an id exists,
            // so a status alone gives null.
            return !string.IsNullOrWhiteSpace(paypal.EmailAddress)
                ? $"{paypal.EmailAddress.Trim()} - {account}"
                : !string.IsNullOrWhiteSpace(paypal.AccountId) ? account : null;
        }

        if (paymentSource.Venmo != null)
        {
            var venmo = paymentSource.Venmo;
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(venmo.UserName))
            {
                var userName = venmo.UserName.Trim();
                // The '@' is added only when missing, so "user" and "@user" both become "@user".
                parts.Add(userName.StartsWith('@') ? userName : $"@{userName}");
            }

            if (!string.IsNullOrWhiteSpace(venmo.EmailAddress))
                parts.Add(venmo.EmailAddress.Trim());

            return !parts.Any() ? null : string.Join(" ", parts) + " (Venmo account)";
        }

        // Reached when neither PayPal nor Venmo is set. Anything other than Apple Pay is labelled
        // Google Pay, but a null GooglePay gives a null email and so a null result.
        var wallet = paymentSource.ApplePay != null ? "Apple Pay" : "Google Pay";
        var email = paymentSource.ApplePay != null ? paymentSource.ApplePay.EmailAddress : paymentSource.GooglePay?.EmailAddress;

        return !string.IsNullOrWhiteSpace(email) ? $"{email.Trim()} - {wallet} account" : null;
    }

    public static void ApplyPaymentDetails(PayPalPaymentResult result, ProcessorResponse processorResponse, PaymentSourceResponse paymentSource)
    {
        if (result == null)
            return;

        // Raw codes overwrite existing values only when non-blank. The next three fields are
        // always assigned, even with null.
        if (!string.IsNullOrWhiteSpace(processorResponse?.AvsCode))
            result.AvsResult = processorResponse.AvsCode.Trim();
        if (!string.IsNullOrWhiteSpace(processorResponse?.CvvCode))
            result.Cvv2Result = processorResponse.CvvCode.Trim();

        // The brand is kept so that GetDetails can pick the Visa AVS table later.
        result.CardBrand = GetCardBrand(paymentSource);
        result.PaidWith = FormatPaidWith(paymentSource);
        result.PayerAccount = FormatPayerAccount(paymentSource);
    }

    public static readonly string[] DetailNames = [AvsResultName, Cvv2ResultName, PaidWithName, PayerAccountName];

    public static IList<KeyValuePair<string, string>> GetDetails(PayPalPaymentResult payment)
    {
        var details = new List<KeyValuePair<string, string>>();
        // Blank values are skipped and kept values are trimmed, so the list holds only displayable
        // entries.
        void Add(string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                details.Add(new KeyValuePair<string, string>(name, value.Trim()));
        }

        // A null payment yields an empty list rather than null, which FormatOrderNote relies on.
        if (payment == null)
            return details;

        // AVS and CVV2 are stored raw and expanded only here, while the paid-with and payer texts
        // were formatted when they were stored.
        Add(AvsResultName, FormatAvs(payment.AvsResult, payment.CardBrand));
        Add(Cvv2ResultName, FormatCvv(payment.Cvv2Result));
        Add(PaidWithName, payment.PaidWith);
        Add(PayerAccountName, payment.PayerAccount);

        return details;
    }

    public static string FormatOrderNote(PayPalPaymentResult payment)
    {
        var details = GetDetails(payment);
        // Returning null when nothing is known avoids a note holding only the title.
        if (!details.Any())
            return null;

        // Each detail goes on its own line as "Name: value" after the title.
        var lines = new StringBuilder();
        lines.Append(OrderNoteTitle);
        foreach (var detail in details)
            lines.Append($"{Environment.NewLine}{detail.Key}: {detail.Value}");

        return lines.ToString();
    }

    /// <summary>
    /// Raw, unexpanded values are written, and null parts interpolate as empty, giving for example
    /// "AVS=, CVV2=, Response=, PaidWith=" when everything is missing.
    /// </summary>
    public static string FormatLogDetails(ProcessorResponse processorResponse, PaymentSourceResponse paymentSource) =>
        $"AVS={processorResponse?.AvsCode}, CVV2={processorResponse?.CvvCode}, Response={processorResponse?.ResponseCode}, PaidWith={GetSourceName(paymentSource)}";

    #endregion
}
