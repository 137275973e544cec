using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;

/// <summary>
/// PayPal money (currency code and value)
/// </summary>
public class Money
{
    [JsonProperty("currency_code")]
    public string CurrencyCode { get; set; }

    [JsonProperty("value")]
    public string Value { get; set; }
}

/// <summary>
/// PayPal portable address
/// </summary>
public class AddressPortable
{
    [JsonProperty("address_line_1")]
    public string AddressLine1 { get; set; }

    [JsonProperty("address_line_2")]
    public string AddressLine2 { get; set; }

    [JsonProperty("admin_area_2")]
    public string AdminArea2 { get; set; }

    [JsonProperty("admin_area_1")]
    public string AdminArea1 { get; set; }

    [JsonProperty("postal_code")]
    public string PostalCode { get; set; }

    [JsonProperty("country_code")]
    public string CountryCode { get; set; }
}

/// <summary>
/// PayPal full name of a recipient
/// </summary>
public class ShippingName
{
    [JsonProperty("full_name")]
    public string FullName { get; set; }
}

/// <summary>
/// PayPal name of a payer
/// </summary>
public class PayerName
{
    [JsonProperty("given_name")]
    public string GivenName { get; set; }

    [JsonProperty("surname")]
    public string Surname { get; set; }
}

/// <summary>
/// PayPal application context (where the buyer returns to)
/// </summary>
public class ApplicationContext
{
    [JsonProperty("return_url")]
    public string ReturnUrl { get; set; }

    [JsonProperty("cancel_url")]
    public string CancelUrl { get; set; }

    [JsonProperty("user_action")]
    public string UserAction { get; set; }
}

/// <summary>
/// PayPal HATEOAS link
/// </summary>
public class LinkDescription
{
    [JsonProperty("href")]
    public string Href { get; set; }

    [JsonProperty("rel")]
    public string Rel { get; set; }
}

/// <summary>
/// PayPal error detail
/// </summary>
public class PayPalErrorDetail
{
    [JsonProperty("field")]
    public string Field { get; set; }

    [JsonProperty("issue")]
    public string Issue { get; set; }
}

/// <summary>
/// PayPal error response
/// </summary>
public class PayPalErrorResponse
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("details")]
    public List<PayPalErrorDetail> Details { get; set; }
}

/// <summary>
/// PayPal OAuth2 token response
/// </summary>
public class PayPalTokenResponse
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
}
