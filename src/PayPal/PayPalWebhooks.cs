using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;

/// <summary>
/// PayPal webhook event type
/// </summary>
public class WebhookEventTypeItem
{
    [JsonProperty("name")]
    public string Name { get; set; }
}

/// <summary>
/// PayPal webhook request (POST /v1/notifications/webhooks)
/// </summary>
public class CreateWebhookRequest
{
    [JsonProperty("url")]
    public string Url { get; set; }

    [JsonProperty("event_types")]
    public List<WebhookEventTypeItem> EventTypes { get; set; }
}

/// <summary>
/// PayPal webhook
/// </summary>
public class WebhookResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }
}

/// <summary>
/// PayPal webhook signature verification request (POST /v1/notifications/verify-webhook-signature)
/// </summary>
public class VerifyWebhookSignatureRequest
{
    [JsonProperty("auth_algo")]
    public string AuthAlgo { get; set; }

    [JsonProperty("cert_url")]
    public string CertUrl { get; set; }

    [JsonProperty("transmission_id")]
    public string TransmissionId { get; set; }

    [JsonProperty("transmission_sig")]
    public string TransmissionSig { get; set; }

    [JsonProperty("transmission_time")]
    public string TransmissionTime { get; set; }

    [JsonProperty("webhook_id")]
    public string WebhookId { get; set; }

    [JsonProperty("webhook_event")]
    public object WebhookEvent { get; set; }
}

/// <summary>
/// PayPal webhook signature verification result
/// </summary>
public class VerifyWebhookSignatureResponse
{
    [JsonProperty("verification_status")]
    public string VerificationStatus { get; set; }
}

/// <summary>
/// PayPal webhook event
/// </summary>
public class PayPalWebhookEvent
{
    [JsonProperty("event_type")]
    public string EventType { get; set; }

    [JsonProperty("resource_type")]
    public string ResourceType { get; set; }

    [JsonProperty("summary")]
    public string Summary { get; set; }

    [JsonProperty("resource")]
    public object Resource { get; set; }
}

/// <summary>
/// PayPal capture resource of a webhook event
/// </summary>
public class CaptureWebhookResource
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("invoice_id")]
    public string InvoiceId { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    [JsonProperty("amount")]
    public Money Amount { get; set; }
}

/// <summary>
/// PayPal amount of a sale (v1)
/// </summary>
public class SaleAmount
{
    [JsonProperty("total")]
    public string Total { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }
}

/// <summary>
/// PayPal sale resource of a webhook event (subscription payments)
/// </summary>
public class SaleWebhookResource
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("billing_agreement_id")]
    public string BillingAgreementId { get; set; }

    [JsonProperty("invoice_number")]
    public string InvoiceNumber { get; set; }

    [JsonProperty("amount")]
    public SaleAmount Amount { get; set; }
}
