using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;

/// <summary>
/// PayPal capture request of an authorization (POST /v2/payments/authorizations/{id}/capture)
/// </summary>
public class AuthorizationCaptureRequest
{
    [JsonProperty("amount")]
    public Money Amount { get; set; }

    [JsonProperty("final_capture")]
    public bool IsFinalCapture { get; set; }
}

/// <summary>
/// PayPal capture of an authorization
/// </summary>
public class AuthorizationCaptureResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }
}

/// <summary>
/// PayPal refund request of a capture (POST /v2/payments/captures/{id}/refund)
/// </summary>
public class RefundRequest
{
    [JsonProperty("amount")]
    public Money Amount { get; set; }
}

/// <summary>
/// PayPal refund of a capture (no field of it is read)
/// </summary>
public class RefundResponse
{
}
