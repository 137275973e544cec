// Stands in for PayPal's REST API (not PayPal's code): webhooks (create, list, get), signature verification, and the tester's signed webhook events.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayPalStandIn;

internal sealed partial class PayPalApi
{
    private const string AuthAlgo = "SHA256withRSA";

    private static readonly HttpClient WebhookClient = new() { Timeout = TimeSpan.FromSeconds(60) };

    private static readonly Dictionary<string, string> EventDescriptions = new()
    {
        ["CHECKOUT.ORDER.COMPLETED"] = "Checkout Order Completed",
        ["PAYMENT.CAPTURE.COMPLETED"] = "Payment completed for an order.",
        ["PAYMENT.CAPTURE.REFUNDED"] = "A merchant refunds a payment capture.",
        ["PAYMENT.CAPTURE.REVERSED"] = "PayPal reverses a payment capture.",
        ["PAYMENT.SALE.COMPLETED"] = "A sale completes.",
        ["*"] = "ALL"
    };

    private sealed class Webhook
    {
        public string Id, Url;
        public List<string> EventTypes;
    }

    /// <summary>
    /// A webhook delivery the stand-in signed: only these verify
    /// </summary>
    private sealed class Transmission
    {
        public string WebhookId, Signature, Time, CertUrl;
        public JToken Event;
    }

    private readonly List<Webhook> _webhooks = new();
    private readonly Dictionary<string, Transmission> _transmissions = new();
    /// <summary>
    /// A random key is made for each instance, so a signature made in one run never verifies in
    /// another. PayPal instead signs with an RSA private key whose certificate is published at the
    /// cert URL.
    /// </summary>
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);

    private static ApiError ValidationError(params JObject[] details) =>
        new(400, "VALIDATION_ERROR", "Invalid request - see details", details);

    private JObject WebhookJson(Webhook webhook)
    {
        var self = $"{Url}/v1/notifications/webhooks/{webhook.Id}";
        return new JObject
        {
            ["id"] = webhook.Id,
            ["url"] = webhook.Url,
            ["event_types"] = new JArray(webhook.EventTypes.Select(name => new JObject
            {
                ["name"] = name,
                ["description"] = EventDescriptions.GetValueOrDefault(name, name),
                ["status"] = "ENABLED"
            })),
            ["links"] = new JArray
            {
                Link(self, "self", "GET"),
                Link(self, "update", "PATCH"),
                Link(self, "delete", "DELETE")
            }
        };
    }

    /// <summary>
    /// POST /v1/notifications/webhooks: url (absolute http(s), not yet registered) and event_types[{name}]
    /// </summary>
    public Reply CreateWebhook(JObject body)
    {
        var url = body?["url"]?.ToString();
        if (string.IsNullOrEmpty(url))
            throw ValidationError(ApiError.Detail("url", null, null, "Required field cannot be blank", "A webhook URL is required."));
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw ValidationError(ApiError.Detail("url", url, null, "Invalid URL", "The webhook URL must be an absolute http or https URL."));
        if (_webhooks.Any(w => w.Url == url))
            throw new ApiError(400, "WEBHOOK_URL_ALREADY_EXISTS", "Webhook URL already exists");

        var names = (body["event_types"] as JArray)?.Select(type => type?["name"]?.ToString()).ToList();
        if (names is null || names.Count == 0 || names.Any(string.IsNullOrEmpty))
            throw ValidationError(ApiError.Detail("event_types", null, null, "Required field cannot be blank", "Each event type needs a name."));

        var webhook = new Webhook { Id = NewId(17), Url = url, EventTypes = names.Distinct().ToList() };
        // This stub sets no limit on how many webhooks can be registered. PayPal allows at most
        // ten webhooks per app.
        _webhooks.Add(webhook);

        return new Reply(201, WebhookJson(webhook));
    }

    /// <summary>
    /// GET /v1/notifications/webhooks
    /// </summary>
    public Reply ListWebhooks() => new(200, new JObject { ["webhooks"] = new JArray(_webhooks.Select(WebhookJson)) });

    /// <summary>
    /// GET /v1/notifications/webhooks/{id}
    /// </summary>
    public Reply GetWebhook(string id) =>
        new(200, WebhookJson(_webhooks.FirstOrDefault(w => w.Id == id) ?? throw ApiError.NotFound("webhook_id", id)));

    /// <summary>
    /// POST /v1/notifications/verify-webhook-signature: SUCCESS only for a delivery this stand-in signed,
    /// for that webhook id and that event (compared as JSON), FAILURE otherwise
    /// </summary>
    public Reply VerifyWebhookSignature(JObject body)
    {
        var fields = new[] { "auth_algo", "cert_url", "transmission_id", "transmission_sig", "transmission_time", "webhook_id", "webhook_event" };
        var missing = fields.Where(field => body?[field] is null || body[field].Type == JTokenType.Null || body[field].ToString() == string.Empty).ToArray();
        if (missing.Any())
            throw ValidationError(missing.Select(field => ApiError.Detail(field, null, null, "Required field cannot be blank", $"{field} is required.")).ToArray());

        var webhookId = body["webhook_id"].ToString();
        if (_webhooks.All(w => w.Id != webhookId))
            throw ApiError.NotFound("webhook_id", webhookId, "body");

        // This stub only verifies a delivery it recorded itself, by comparing the fields and the
        // event JSON. PayPal checks the signature itself against its certificate.
        var verified = _transmissions.TryGetValue(body["transmission_id"].ToString(), out var transmission)
            && transmission.WebhookId == webhookId
            && transmission.Signature == body["transmission_sig"].ToString()
            && transmission.Time == body["transmission_time"].ToString()
            && transmission.CertUrl == body["cert_url"].ToString()
            && AuthAlgo == body["auth_algo"].ToString()
            && JToken.DeepEquals(transmission.Event, body["webhook_event"]);

        return new Reply(200, new JObject { ["verification_status"] = verified ? "SUCCESS" : "FAILURE" });
    }

    /// <summary>
    /// This stub signs the transmission id, time, webhook id and a hex SHA-256 of the body with
    /// HMAC-SHA256, though the headers name SHA256withRSA. PayPal signs the first three of these
    /// fields plus a CRC32 of the body with RSA. So a receiver that checks the signature locally
    /// against the certificate rejects these deliveries, and only this stub's verify endpoint
    /// accepts them.
    /// </summary>
    private string Sign(string transmissionId, string time, string webhookId, string body)
    {
        var bodyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        return Convert.ToBase64String(HMACSHA256.HashData(_signingKey, Encoding.UTF8.GetBytes($"{transmissionId}|{time}|{webhookId}|{bodyHash}")));
    }

    /// <summary>
    /// POST /standin/webhooks/send (tester's side): fields capture_id or order_id, event_type
    /// (PAYMENT.CAPTURE.COMPLETED by default, PAYMENT.CAPTURE.REFUNDED, PAYMENT.CAPTURE.REVERSED);
    /// or subscription_id with event_type PAYMENT.SALE.COMPLETED (one payment of the subscription a call).
    /// Builds the event as PayPal does, signs it per webhook, posts it to every webhook registered for the event type
    /// and answers with the target URLs and the HTTP status codes they answered.
    /// </summary>
    public async Task<Reply> SendWebhookEventAsync(Dictionary<string, string> form)
    {
        var eventType = form.GetValueOrDefault("event_type");
        if (string.IsNullOrEmpty(eventType))
            eventType = "PAYMENT.CAPTURE.COMPLETED";

        var deliveries = new List<(Webhook webhook, string transmissionId, string time, string signature)>();
        string body;
        JObject webhookEvent;
        try
        {
            lock (Sync)
            {
                webhookEvent = BuildEvent(form, eventType);
                body = webhookEvent.ToString(Formatting.None);

                foreach (var webhook in _webhooks.Where(w => w.EventTypes.Contains(eventType) || w.EventTypes.Contains("*")))
                {
                    var transmissionId = Guid.NewGuid().ToString();
                    var time = Now();
                    var signature = Sign(transmissionId, time, webhook.Id, body);
                    _transmissions[transmissionId] = new Transmission
                    {
                        WebhookId = webhook.Id,
                        Signature = signature,
                        Time = time,
                        CertUrl = CertUrl,
                        Event = ParseJson(body)
                    };
                    deliveries.Add((webhook, transmissionId, time, signature));
                }
            }
        }
        catch (ApiError error)
        {
            return error.ToReply();
        }

        var results = new JArray();
        // Each delivery is posted once, and its status code or error is only reported back. PayPal
        // retries deliveries that get no 2xx answer.
        foreach (var (webhook, transmissionId, time, signature) in deliveries)
        {
            var result = new JObject { ["webhook_id"] = webhook.Id, ["url"] = webhook.Url };
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, webhook.Url)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                request.Headers.Add("PAYPAL-TRANSMISSION-ID", transmissionId);
                request.Headers.Add("PAYPAL-TRANSMISSION-TIME", time);
                request.Headers.Add("PAYPAL-TRANSMISSION-SIG", signature);
                request.Headers.Add("PAYPAL-CERT-URL", CertUrl);
                request.Headers.Add("PAYPAL-AUTH-ALGO", AuthAlgo);
                request.Headers.TryAddWithoutValidation("User-Agent", "PayPal/AUHD-StandIn");

                using var response = await WebhookClient.SendAsync(request);
                result["status_code"] = (int)response.StatusCode;
            }
            catch (Exception exception)
            {
                result["status_code"] = 0;
                result["error"] = exception.Message;
            }

            results.Add(result);
        }

        return new Reply(200, new JObject
        {
            ["event_id"] = webhookEvent["id"],
            ["event_type"] = eventType,
            ["resource_type"] = webhookEvent["resource_type"],
            ["summary"] = webhookEvent["summary"],
            ["deliveries"] = results
        });
    }

    private string CertUrl => $"{Url}/v1/notifications/certs/CERT-STANDIN";

    /// <summary>
    /// The event PayPal sends: a capture for PAYMENT.CAPTURE.COMPLETED; the (last) refund for PAYMENT.CAPTURE.REFUNDED;
    /// for PAYMENT.CAPTURE.REVERSED the capture is reversed (what is not yet refunded goes back) and the reversal is sent;
    /// for PAYMENT.SALE.COMPLETED the subscription's next payment
    /// </summary>
    private JObject BuildEvent(Dictionary<string, string> form, string eventType)
    {
        if (eventType == "PAYMENT.SALE.COMPLETED")
        {
            RequireWebhookFor(eventType);
            var sale = SubscriptionSale(form.GetValueOrDefault("subscription_id"));
            return EventJson(eventType, "sale", "1.0", $"Payment completed for {sale["amount"]["total"]} {sale["amount"]["currency"]}", sale);
        }

        Capture capture;
        var captureId = form.GetValueOrDefault("capture_id");
        var orderId = form.GetValueOrDefault("order_id");
        if (!string.IsNullOrEmpty(captureId))
        {
            capture = _captures.TryGetValue(captureId, out var found) ? found : throw ApiError.NotFound("capture_id", captureId, "query");
        }
        else if (!string.IsNullOrEmpty(orderId))
        {
            var order = _orders.TryGetValue(orderId, out var foundOrder) ? foundOrder : throw ApiError.NotFound("order_id", orderId, "query");
            capture = order.CaptureIds.Select(id => _captures[id]).LastOrDefault()
                ?? throw ApiError.Unprocessable("ORDER_NOT_CAPTURED", "The order has no capture yet: capture it (or capture its authorization) first.", "order_id", orderId);
        }
        else
        {
            throw ApiError.Invalid("capture_id", "MISSING_REQUIRED_PARAMETER", "Give capture_id or order_id.");
        }

        RequireWebhookFor(eventType);

        string resourceType, summary;
        JObject resource;
        switch (eventType)
        {
            case "PAYMENT.CAPTURE.COMPLETED":
                resourceType = "capture";
                resource = CaptureJson(capture);
                summary = $"Payment completed for {Format(capture.Amount, capture.Currency)} {capture.Currency}";
                break;
            case "PAYMENT.CAPTURE.REFUNDED":
                var lastRefund = capture.RefundIds.Select(id => _refunds[id]).LastOrDefault()
                    ?? throw ApiError.Unprocessable("CAPTURE_NOT_REFUNDED", "The capture has no refund yet: refund it first.", "capture_id", capture.Id);
                resourceType = "refund";
                resource = RefundJson(lastRefund);
                summary = $"A {Format(lastRefund.Amount, lastRefund.Currency)} {lastRefund.Currency} capture payment was refunded";
                break;
            case "PAYMENT.CAPTURE.REVERSED":
                if (capture.Status != "COMPLETED" && capture.Status != "PARTIALLY_REFUNDED")
                    throw ApiError.Unprocessable("REVERSAL_NOT_ALLOWED", $"A capture in status {capture.Status} can't be reversed.", "capture_id", capture.Id);
                var reversal = NewRefund(capture, capture.Amount - capture.Refunded, null, "Payment reversed");
                capture.Status = "REVERSED";
                resourceType = "refund";
                resource = RefundJson(reversal);
                summary = $"A {Format(reversal.Amount, reversal.Currency)} {reversal.Currency} capture payment was reversed";
                break;
            default:
                throw ApiError.Invalid("event_type", "INVALID_PARAMETER_VALUE", "Use PAYMENT.CAPTURE.COMPLETED, PAYMENT.CAPTURE.REFUNDED, PAYMENT.CAPTURE.REVERSED or PAYMENT.SALE.COMPLETED.", eventType);
        }

        return EventJson(eventType, resourceType, "2.0", summary, resource);
    }

    private void RequireWebhookFor(string eventType)
    {
        if (_webhooks.All(w => !w.EventTypes.Contains(eventType) && !w.EventTypes.Contains("*")))
            throw ApiError.Unprocessable("NO_WEBHOOK_FOR_EVENT", $"No webhook is registered for {eventType}.", "event_type", eventType);
    }

    private JObject EventJson(string eventType, string resourceType, string resourceVersion, string summary, JObject resource)
    {
        var eventId = $"WH-{NewId(17)}-{NewId(17)}";
        return new JObject
        {
            ["id"] = eventId,
            ["event_version"] = "1.0",
            ["create_time"] = Now(),
            ["resource_type"] = resourceType,
            ["resource_version"] = resourceVersion,
            ["event_type"] = eventType,
            ["summary"] = summary,
            ["resource"] = resource,
            ["links"] = new JArray
            {
                Link($"{Url}/v1/notifications/webhooks-events/{eventId}", "self", "GET"),
                Link($"{Url}/v1/notifications/webhooks-events/{eventId}/resend", "resend", "POST")
            }
        };
    }
}
