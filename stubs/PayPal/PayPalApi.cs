// Stands in for PayPal's REST API (not PayPal's code): in-memory state, ids, money, OAuth tokens and PayPal's error shape.
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayPalStandIn;

/// <summary>
/// An answer: HTTP status code and JSON body (null for no content)
/// </summary>
internal sealed record Reply(int Status, JToken Body);

/// <summary>
/// PayPal's error answer: name, message, debug_id and details[{field, value, location, issue, description}]
/// </summary>
internal sealed class ApiError : Exception
{
    private readonly int _status;
    private readonly JObject _body;

    public ApiError(int status, string name, string message, params JObject[] details) : base(message)
    {
        _status = status;
        _body = new JObject
        {
            ["name"] = name,
            ["message"] = message,
            ["debug_id"] = PayPalApi.NewDebugId()
        };
        if (details.Length > 0)
            _body["details"] = new JArray(details);
    }

    public Reply ToReply() => new(_status, _body);

    public static JObject Detail(string field, string value, string location, string issue, string description)
    {
        var detail = new JObject();
        if (field != null)
            detail["field"] = field;
        if (value != null)
            detail["value"] = value;
        if (location != null)
            detail["location"] = location;
        detail["issue"] = issue;
        detail["description"] = description;
        return detail;
    }

    public static ApiError NotFound(string field, string value, string location = "path") =>
        new(404, "RESOURCE_NOT_FOUND", "The specified resource does not exist.",
            Detail(field, value, location, "INVALID_RESOURCE_ID", "Specified resource ID does not exist. Please check the resource ID and try again."));

    public static ApiError Unprocessable(string issue, string description, string field = null, string value = null) =>
        new(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.",
            Detail(field, value, field is null ? null : "body", issue, description));

    public static ApiError Invalid(string field, string issue, string description, string value = null) =>
        new(400, "INVALID_REQUEST", "Request is not well-formed, syntactically incorrect, or violates schema.",
            Detail(field, value, "body", issue, description));

    public static ApiError Missing(string field) =>
        Invalid(field, "MISSING_REQUIRED_PARAMETER", "A required field / parameter is missing.");

    public static ApiError MalformedJson() =>
        Invalid(null, "MALFORMED_REQUEST_JSON", "The request JSON is not well formed.");

    public static ApiError AuthenticationFailure() =>
        new(401, "AUTHENTICATION_FAILURE", "Authentication failed due to invalid authentication credentials or a missing Authorization header.");
}

/// <summary>
/// The stand-in's state and endpoints (split over the PayPalApi.*.cs files). Callers hold <see cref="Sync"/> while calling the handlers.
/// </summary>
internal sealed partial class PayPalApi
{
    private static readonly string[] ZeroDecimalCurrencies = ["HUF", "JPY", "TWD"];
    private static readonly Regex ValueRegex = new(@"^-?([0-9]+|[0-9]*\.[0-9]+)$", RegexOptions.Compiled);
    private static readonly Regex CurrencyRegex = new("^[A-Z]{3}$", RegexOptions.Compiled);
    private const string Alphanumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    private const int TokenLifetimeSeconds = 32400;

    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly Dictionary<string, DateTime> _tokens = new();

    public PayPalApi(string url, string clientId, string clientSecret)
    {
        Url = url;
        _clientId = clientId;
        _clientSecret = clientSecret;
    }

    public object Sync { get; } = new();

    public string Url { get; }

    #region Ids, times, money

    /// <summary>
    /// An id like PayPal's: upper-case letters and digits (ids the plug-in validates are 25 characters at most)
    /// </summary>
    public static string NewId(int length, string prefix = "")
    {
        var chars = new char[length];
        for (var i = 0; i < length; i++)
            chars[i] = Alphanumeric[RandomNumberGenerator.GetInt32(Alphanumeric.Length)];
        return prefix + new string(chars);
    }

    public static string NewDebugId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(7)).ToLowerInvariant()[..13];

    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static int Digits(string currencyCode) => ZeroDecimalCurrencies.Contains(currencyCode) ? 0 : 2;

    public static string Format(decimal value, string currencyCode) =>
        Math.Round(value, Digits(currencyCode)).ToString(Digits(currencyCode) == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);

    public static JObject Money(decimal value, string currencyCode) => new()
    {
        ["currency_code"] = currencyCode,
        ["value"] = Format(value, currencyCode)
    };

    /// <summary>
    /// Reads a money object {currency_code, value}; null when absent and not required
    /// </summary>
    public static (decimal value, string currencyCode)? ReadMoney(JToken money, string field, bool required = true)
    {
        if (money is null || money.Type == JTokenType.Null)
        {
            if (required)
                throw ApiError.Missing(field);
            return null;
        }

        var currencyCode = money["currency_code"]?.ToString();
        var value = money["value"]?.ToString();
        if (string.IsNullOrEmpty(currencyCode))
            throw ApiError.Missing(field + "/currency_code");
        if (string.IsNullOrEmpty(value))
            throw ApiError.Missing(field + "/value");
        if (!CurrencyRegex.IsMatch(currencyCode))
            throw ApiError.Invalid(field + "/currency_code", "INVALID_PARAMETER_SYNTAX", "The value of a field does not conform to the expected format.", currencyCode);
        if (!ValueRegex.IsMatch(value))
            throw ApiError.Invalid(field + "/value", "INVALID_PARAMETER_SYNTAX", "The value of a field does not conform to the expected format.", value);

        var amount = decimal.Parse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        var decimals = value.Contains('.') ? value.Length - value.IndexOf('.') - 1 : 0;
        if (decimals > Digits(currencyCode))
            throw ApiError.Unprocessable("DECIMAL_PRECISION", "If the currency supports decimals, only two decimal place precision is supported.", field + "/value", value);

        return (amount, currencyCode);
    }

    /// <summary>
    /// Parses JSON keeping date-times and numbers as sent (so that times are read back as the text that was sent)
    /// </summary>
    public static JToken ParseJson(string text)
    {
        using var reader = new JsonTextReader(new StringReader(text))
        {
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal
        };
        var token = JToken.ReadFrom(reader);
        if (reader.Read())
            throw new JsonReaderException("Additional text after the JSON value.");
        return token;
    }

    public static JObject Link(string href, string rel, string method) => new()
    {
        ["href"] = href,
        ["rel"] = rel,
        ["method"] = method
    };

    /// <summary>
    /// PayPal's fee on a received payment (a fixed rate; only for the breakdown it shows)
    /// </summary>
    public static decimal Fee(decimal amount, string currencyCode)
    {
        var fee = Math.Round(amount * 0.0349m + (Digits(currencyCode) == 0 ? 49m : 0.49m), Digits(currencyCode));
        return Math.Min(fee, amount);
    }

    #endregion

    #region OAuth token

    /// <summary>
    /// POST /v1/oauth2/token: client credentials in Basic auth, grant_type=client_credentials
    /// </summary>
    public Reply IssueToken(string authorization, Dictionary<string, string> form)
    {
        if (!AuthenticationHeaderValue.TryParse(authorization, out var header)
            || !"Basic".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase)
            || !CredentialsMatch(header.Parameter))
        {
            return new Reply(401, new JObject { ["error"] = "invalid_client", ["error_description"] = "Client Authentication failed" });
        }

        if (!form.TryGetValue("grant_type", out var grantType) || string.IsNullOrEmpty(grantType))
            return new Reply(400, new JObject { ["error"] = "unsupported_grant_type", ["error_description"] = "Grant Type is NULL" });
        if (grantType != "client_credentials")
            return new Reply(400, new JObject { ["error"] = "unsupported_grant_type", ["error_description"] = "unsupported grant_type" });

        var token = "A21AA" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(60)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        lock (Sync)
            _tokens[token] = DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds);

        // The scope list and app_id here are fixed values, whatever the credentials; PayPal's
        // token answer gives the scopes granted to the app and the id of the app the credentials
        // belong to.
        return new Reply(200, new JObject
        {
            ["scope"] = "https://uri.paypal.com/services/payments/payment https://uri.paypal.com/services/payments/refund https://uri.paypal.com/services/subscriptions https://uri.paypal.com/services/applications/webhooks",
            ["access_token"] = token,
            ["token_type"] = "Bearer",
            ["app_id"] = "APP-STANDIN",
            ["expires_in"] = TokenLifetimeSeconds,
            ["nonce"] = Now() + NewId(20)
        });
    }

    private bool CredentialsMatch(string parameter)
    {
        string decoded;
        try
        {
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(parameter ?? string.Empty));
        }
        catch (FormatException)
        {
            return false;
        }

        var colon = decoded.IndexOf(':');
        return colon > 0 && decoded[..colon] == _clientId && decoded[(colon + 1)..] == _clientSecret;
    }

    public bool IsValidBearer(string authorization)
    {
        if (!AuthenticationHeaderValue.TryParse(authorization, out var header)
            || !"Bearer".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(header.Parameter))
        {
            return false;
        }

        lock (Sync)
            return _tokens.TryGetValue(header.Parameter, out var expires) && DateTime.UtcNow < expires;
    }

    #endregion
}
