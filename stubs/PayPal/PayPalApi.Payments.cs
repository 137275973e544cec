// Stands in for PayPal's REST API (not PayPal's code): Payments v2 (authorizations: capture, void; captures: get, refund).
using Newtonsoft.Json.Linq;

namespace PayPalStandIn;

internal sealed partial class PayPalApi
{
    private sealed class Authorization
    {
        public string Id, OrderId, Currency, Status, InvoiceId, CustomId, CreateTime, UpdateTime, ExpirationTime;
        public int UnitIndex;
        public decimal Amount, Captured;
    }

    private sealed class Capture
    {
        public string Id, OrderId, AuthorizationId, Currency, Status, InvoiceId, CustomId, CreateTime, UpdateTime;
        public int UnitIndex;
        public decimal Amount, Refunded;
        public bool FinalCapture;
        public List<string> RefundIds = new();
    }

    private sealed class Refund
    {
        public string Id, CaptureId, Currency, Status, InvoiceId, CustomId, NoteToPayer, CreateTime;
        public decimal Amount, TotalRefunded;
    }

    private readonly Dictionary<string, Authorization> _authorizations = new();
    private readonly Dictionary<string, Capture> _captures = new();
    private readonly Dictionary<string, Refund> _refunds = new();

    /// <summary>
    /// Always ELIGIBLE with the same two dispute categories in this stub, whereas PayPal sets the
    /// seller protection status per transaction and can also report it as partially eligible or not
    /// eligible.
    /// </summary>
    private static JObject SellerProtection() => new()
    {
        ["status"] = "ELIGIBLE",
        ["dispute_categories"] = new JArray("ITEM_NOT_RECEIVED", "UNAUTHORIZED_TRANSACTION")
    };

    private Authorization NewAuthorization(Order order, int unitIndex, JToken unit, decimal amount, string currency)
    {
        var now = Now();
        // The expiration time, 29 days ahead, is only reported. Nothing in this stub moves an
        // authorization to EXPIRED once that time passes, unlike PayPal, which expires
        // authorizations.
        var authorization = new Authorization
        {
            Id = NewId(17),
            OrderId = order.Id,
            UnitIndex = unitIndex,
            Amount = amount,
            Currency = currency,
            Status = "CREATED",
            InvoiceId = unit["invoice_id"]?.ToString(),
            CustomId = unit["custom_id"]?.ToString(),
            CreateTime = now,
            UpdateTime = now,
            ExpirationTime = DateTime.UtcNow.AddDays(29).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
        };
        _authorizations[authorization.Id] = authorization;
        return authorization;
    }

    private Capture NewCapture(string orderId, string authorizationId, int unitIndex, string invoiceId, string customId, decimal amount, string currency, bool finalCapture)
    {
        var now = Now();
        var capture = new Capture
        {
            Id = NewId(17),
            OrderId = orderId,
            AuthorizationId = authorizationId,
            UnitIndex = unitIndex,
            Amount = amount,
            Currency = currency,
            Status = "COMPLETED",
            InvoiceId = invoiceId,
            CustomId = customId,
            FinalCapture = finalCapture,
            CreateTime = now,
            UpdateTime = now
        };
        _captures[capture.Id] = capture;
        return capture;
    }

    private Refund NewRefund(Capture capture, decimal amount, string invoiceId, string noteToPayer)
    {
        capture.Refunded += amount;
        capture.UpdateTime = Now();
        var refund = new Refund
        {
            Id = NewId(17),
            CaptureId = capture.Id,
            Amount = amount,
            Currency = capture.Currency,
            Status = "COMPLETED",
            InvoiceId = invoiceId ?? capture.InvoiceId,
            CustomId = capture.CustomId,
            NoteToPayer = noteToPayer,
            TotalRefunded = capture.Refunded,
            CreateTime = capture.UpdateTime
        };
        _refunds[refund.Id] = refund;
        capture.RefundIds.Add(refund.Id);
        return refund;
    }

    private JObject AuthorizationJson(Authorization authorization)
    {
        var self = $"{Url}/v2/payments/authorizations/{authorization.Id}";
        var json = new JObject
        {
            ["id"] = authorization.Id,
            ["status"] = authorization.Status,
            ["amount"] = Money(authorization.Amount, authorization.Currency)
        };
        if (authorization.InvoiceId is not null)
            json["invoice_id"] = authorization.InvoiceId;
        if (authorization.CustomId is not null)
            json["custom_id"] = authorization.CustomId;
        json["seller_protection"] = SellerProtection();
        json["processor_response"] = new JObject { ["response_code"] = "0000" };
        json["supplementary_data"] = new JObject { ["related_ids"] = new JObject { ["order_id"] = authorization.OrderId } };
        json["expiration_time"] = authorization.ExpirationTime;
        json["create_time"] = authorization.CreateTime;
        json["update_time"] = authorization.UpdateTime;
        json["links"] = new JArray
        {
            Link(self, "self", "GET"),
            Link(self + "/capture", "capture", "POST"),
            Link(self + "/void", "void", "POST"),
            Link(self + "/reauthorize", "reauthorize", "POST"),
            Link($"{Url}/v2/checkout/orders/{authorization.OrderId}", "up", "GET")
        };
        return json;
    }

    private JObject CaptureJson(Capture capture)
    {
        var self = $"{Url}/v2/payments/captures/{capture.Id}";
        var fee = Fee(capture.Amount, capture.Currency);
        var json = new JObject
        {
            ["id"] = capture.Id,
            ["status"] = capture.Status,
            ["amount"] = Money(capture.Amount, capture.Currency),
            ["final_capture"] = capture.FinalCapture,
            ["seller_protection"] = SellerProtection(),
            ["seller_receivable_breakdown"] = new JObject
            {
                ["gross_amount"] = Money(capture.Amount, capture.Currency),
                ["paypal_fee"] = Money(fee, capture.Currency),
                ["net_amount"] = Money(capture.Amount - fee, capture.Currency)
            }
        };
        if (capture.InvoiceId is not null)
            json["invoice_id"] = capture.InvoiceId;
        if (capture.CustomId is not null)
            json["custom_id"] = capture.CustomId;
        json["processor_response"] = new JObject { ["response_code"] = "0000" };

        var relatedIds = new JObject { ["order_id"] = capture.OrderId };
        if (capture.AuthorizationId is not null)
            relatedIds["authorization_id"] = capture.AuthorizationId;
        json["supplementary_data"] = new JObject { ["related_ids"] = relatedIds };
        json["create_time"] = capture.CreateTime;
        json["update_time"] = capture.UpdateTime;
        json["links"] = new JArray
        {
            Link(self, "self", "GET"),
            Link(self + "/refund", "refund", "POST"),
            capture.AuthorizationId is not null
                ? Link($"{Url}/v2/payments/authorizations/{capture.AuthorizationId}", "up", "GET")
                : Link($"{Url}/v2/checkout/orders/{capture.OrderId}", "up", "GET")
        };
        return json;
    }

    private JObject RefundJson(Refund refund)
    {
        var json = new JObject
        {
            ["id"] = refund.Id,
            ["amount"] = Money(refund.Amount, refund.Currency),
            ["seller_payable_breakdown"] = new JObject
            {
                ["gross_amount"] = Money(refund.Amount, refund.Currency),
                ["paypal_fee"] = Money(0, refund.Currency),
                ["net_amount"] = Money(refund.Amount, refund.Currency),
                ["total_refunded_amount"] = Money(refund.TotalRefunded, refund.Currency)
            }
        };
        if (refund.InvoiceId is not null)
            json["invoice_id"] = refund.InvoiceId;
        if (refund.CustomId is not null)
            json["custom_id"] = refund.CustomId;
        if (refund.NoteToPayer is not null)
            json["note_to_payer"] = refund.NoteToPayer;
        json["status"] = refund.Status;
        json["create_time"] = refund.CreateTime;
        json["update_time"] = refund.CreateTime;
        json["links"] = new JArray
        {
            Link($"{Url}/v2/payments/refunds/{refund.Id}", "self", "GET"),
            Link($"{Url}/v2/payments/captures/{refund.CaptureId}", "up", "GET")
        };
        return json;
    }

    /// <summary>
    /// Reads an optional amount of a follow-up payment (capture of an authorization, refund): same currency, above zero, at most what is left
    /// </summary>
    private static decimal ReadFollowUpAmount(JObject body, string currency, decimal left, string exceededIssue, string exceededDescription)
    {
        var requested = ReadMoney(body?["amount"], "/amount", false);
        if (requested is null)
            return left;
        if (requested.Value.currencyCode != currency)
            throw ApiError.Unprocessable("CURRENCY_MISMATCH", $"The currency code must be {currency}, the currency of the original payment.", "/amount/currency_code", requested.Value.currencyCode);
        if (requested.Value.value <= 0)
            throw ApiError.Unprocessable("CANNOT_BE_ZERO_OR_NEGATIVE", "Must be greater than zero.", "/amount/value", Format(requested.Value.value, currency));
        if (requested.Value.value > left)
            throw ApiError.Unprocessable(exceededIssue, exceededDescription, "/amount/value", Format(requested.Value.value, currency));
        return requested.Value.value;
    }

    /// <summary>
    /// POST /v2/payments/authorizations/{id}/capture: amount optional (default: what is left), final_capture
    /// </summary>
    public Reply CaptureAuthorization(string id, JObject body)
    {
        var authorization = id is not null && _authorizations.TryGetValue(id, out var found) ? found : throw ApiError.NotFound("authorization_id", id);
        if (authorization.Status == "VOIDED")
            throw ApiError.Unprocessable("AUTHORIZATION_VOIDED", "A voided authorization cannot be captured or reauthorized.");
        if (authorization.Status == "CAPTURED")
            throw ApiError.Unprocessable("AUTHORIZATION_ALREADY_CAPTURED", "Authorization has been previously captured and hence cannot be captured again.");

        // This stub caps the total of all captures at the authorized amount. PayPal lets a
        // merchant capture somewhat more than was authorized, up to a limit.
        var amount = ReadFollowUpAmount(body, authorization.Currency, authorization.Amount - authorization.Captured,
            "MAX_CAPTURE_AMOUNT_EXCEEDED", "Capture amount exceeds allowable limit. Please contact customer service or your account manager to change the limit.");
        var finalCapture = body?["final_capture"]?.Type == JTokenType.Boolean && (bool)body["final_capture"];

        var capture = NewCapture(authorization.OrderId, authorization.Id, authorization.UnitIndex,
            body?["invoice_id"]?.ToString() ?? authorization.InvoiceId, authorization.CustomId, amount, authorization.Currency, finalCapture);
        _orders[authorization.OrderId].CaptureIds.Add(capture.Id);

        authorization.Captured += amount;
        authorization.Status = finalCapture || authorization.Captured >= authorization.Amount ? "CAPTURED" : "PARTIALLY_CAPTURED";
        authorization.UpdateTime = capture.CreateTime;

        return new Reply(201, CaptureJson(capture));
    }

    /// <summary>
    /// POST /v2/payments/authorizations/{id}/void: 204, the authorization becomes VOIDED
    /// </summary>
    public Reply VoidAuthorization(string id)
    {
        var authorization = id is not null && _authorizations.TryGetValue(id, out var found) ? found : throw ApiError.NotFound("authorization_id", id);
        if (authorization.Status == "VOIDED")
            throw ApiError.Unprocessable("PREVIOUSLY_VOIDED", "Authorization has been previously voided and hence cannot be voided again.");
        if (authorization.Status == "CAPTURED")
            throw ApiError.Unprocessable("PREVIOUSLY_CAPTURED", "Authorization has been previously captured and hence cannot be voided.");

        authorization.Status = "VOIDED";
        authorization.UpdateTime = Now();

        return new Reply(204, null);
    }

    private Capture FindCapture(string id) =>
        id is not null && _captures.TryGetValue(id, out var capture) ? capture : throw ApiError.NotFound("capture_id", id);

    /// <summary>
    /// GET /v2/payments/captures/{id}
    /// </summary>
    public Reply GetCapture(string id) => new(200, CaptureJson(FindCapture(id)));

    /// <summary>
    /// POST /v2/payments/captures/{id}/refund: amount optional (default: what is not yet refunded); refunded amounts add up
    /// </summary>
    public Reply RefundCapture(string id, JObject body)
    {
        var capture = FindCapture(id);
        if (capture.Status == "REFUNDED")
            throw ApiError.Unprocessable("CAPTURE_FULLY_REFUNDED", "The capture has already been fully refunded.");
        if (capture.Status != "COMPLETED" && capture.Status != "PARTIALLY_REFUNDED")
            throw ApiError.Unprocessable("REFUND_NOT_ALLOWED", $"A capture in status {capture.Status} can't be refunded.");

        var amount = ReadFollowUpAmount(body, capture.Currency, capture.Amount - capture.Refunded,
            "REFUND_AMOUNT_EXCEEDED", "The refund amount must be less than or equal to the capture amount that has not yet been refunded.");

        var refund = NewRefund(capture, amount, body?["invoice_id"]?.ToString(), body?["note_to_payer"]?.ToString());
        capture.Status = capture.Refunded >= capture.Amount ? "REFUNDED" : "PARTIALLY_REFUNDED";

        return new Reply(201, RefundJson(refund));
    }
}
