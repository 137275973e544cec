// Stands in for PayPal's REST API (not PayPal's code): Orders v2 (create, get, authorize, capture) and the buyer's approval of an order.
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace PayPalStandIn;

internal sealed partial class PayPalApi
{
    private const string MerchantId = "STANDINMERCH1";

    private sealed class Order
    {
        public string Id, Intent, Status, ReturnUrl, CancelUrl, CreateTime, UpdateTime;
        public bool PaymentSourceGiven;
        public JArray Units = new();
        public JObject PayerHint;
        public JObject Payer;
        public List<string> AuthorizationIds = new();
        public List<string> CaptureIds = new();
    }

    private readonly Dictionary<string, Order> _orders = new();
    private readonly Dictionary<string, string> _payerIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// POST /v2/checkout/orders
    /// </summary>
    public Reply CreateOrder(JObject body)
    {
        var intent = body?["intent"]?.ToString();
        if (string.IsNullOrEmpty(intent))
            throw ApiError.Missing("/intent");
        if (intent != "CAPTURE" && intent != "AUTHORIZE")
            throw ApiError.Invalid("/intent", "INVALID_PARAMETER_VALUE", "The value of a field is invalid.", intent);
        if (body["purchase_units"] is not JArray units || units.Count == 0)
            throw ApiError.Missing("/purchase_units");

        var paypalSource = body.SelectToken("payment_source.paypal") as JObject;
        var context = paypalSource?["experience_context"] as JObject ?? body["application_context"] as JObject;
        var order = new Order
        {
            Id = NewId(17),
            Intent = intent,
            Status = paypalSource is null ? "CREATED" : "PAYER_ACTION_REQUIRED",
            PaymentSourceGiven = paypalSource is not null,
            ReturnUrl = context?["return_url"]?.ToString(),
            CancelUrl = context?["cancel_url"]?.ToString(),
            PayerHint = paypalSource ?? body["payer"] as JObject,
            CreateTime = Now()
        };

        for (var i = 0; i < units.Count; i++)
            order.Units.Add(ReadPurchaseUnit(units[i] as JObject, $"/purchase_units/{i}", units.Count));

        _orders[order.Id] = order;

        return new Reply(201, OrderJson(order));
    }

    /// <summary>
    /// Checks a purchase unit as PayPal does (amount, breakdown and items add up) and keeps it as sent, with the payee added
    /// </summary>
    private static JObject ReadPurchaseUnit(JObject unit, string path, int unitCount)
    {
        if (unit is null)
            throw ApiError.Invalid(path, "INVALID_PARAMETER_SYNTAX", "The value of a field does not conform to the expected format.");

        var (total, currency) = ReadMoney(unit["amount"], path + "/amount").Value;
        if (total <= 0)
            throw ApiError.Unprocessable("CANNOT_BE_ZERO_OR_NEGATIVE", "Must be greater than zero.", path + "/amount/value", Format(total, currency));
        if (unitCount > 1 && string.IsNullOrEmpty(unit["reference_id"]?.ToString()))
            throw ApiError.Unprocessable("REFERENCE_ID_REQUIRED", "'reference_id' is required for each 'purchase_unit' if multiple 'purchase_unit' are provided.", path + "/reference_id");

        var breakdown = unit["amount"]["breakdown"] as JObject;
        decimal? Part(string name)
        {
            var part = ReadMoney(breakdown?[name], $"{path}/amount/breakdown/{name}", false);
            if (part is not null && part.Value.currencyCode != currency)
                throw ApiError.Unprocessable("CURRENCY_MISMATCH", "Currency code should be the same for all amounts in a purchase unit.", $"{path}/amount/breakdown/{name}/currency_code", part.Value.currencyCode);
            return part?.value;
        }

        if (breakdown is not null)
        {
            var sum = (Part("item_total") ?? 0) + (Part("tax_total") ?? 0) + (Part("shipping") ?? 0) + (Part("handling") ?? 0)
                + (Part("insurance") ?? 0) - (Part("shipping_discount") ?? 0) - (Part("discount") ?? 0);
            if (sum != total)
                throw ApiError.Unprocessable("AMOUNT_MISMATCH", "Should equal item_total + tax_total + shipping + handling + insurance - shipping_discount - discount.", path + "/amount/value", Format(total, currency));
        }

        if (unit["items"] is JArray items && items.Count > 0)
        {
            var itemTotal = Part("item_total")
                ?? throw ApiError.Unprocessable("ITEM_TOTAL_REQUIRED", "If item details are specified (items.unit_amount and items.quantity) corresponding amount.breakdown.item_total is required.", path + "/amount/breakdown/item_total");

            decimal itemSum = 0, taxSum = 0;
            var anyTax = false;
            for (var j = 0; j < items.Count; j++)
            {
                var itemPath = $"{path}/items/{j}";
                var item = items[j] as JObject
                    ?? throw ApiError.Invalid(itemPath, "INVALID_PARAMETER_SYNTAX", "The value of a field does not conform to the expected format.");
                if (string.IsNullOrEmpty(item["name"]?.ToString()))
                    throw ApiError.Missing(itemPath + "/name");

                var quantityText = item["quantity"]?.ToString();
                if (string.IsNullOrEmpty(quantityText))
                    throw ApiError.Missing(itemPath + "/quantity");
                if (!int.TryParse(quantityText, NumberStyles.None, CultureInfo.InvariantCulture, out var quantity) || quantity < 1)
                    throw ApiError.Invalid(itemPath + "/quantity", "INVALID_PARAMETER_SYNTAX", "The value of a field does not conform to the expected format.", quantityText);

                var unitAmount = ReadMoney(item["unit_amount"], itemPath + "/unit_amount").Value;
                var tax = ReadMoney(item["tax"], itemPath + "/tax", false);
                if (unitAmount.currencyCode != currency || (tax is not null && tax.Value.currencyCode != currency))
                    throw ApiError.Unprocessable("CURRENCY_MISMATCH", "Currency code should be the same for all amounts in a purchase unit.", itemPath);

                itemSum += unitAmount.value * quantity;
                if (tax is not null)
                {
                    anyTax = true;
                    taxSum += tax.Value.value * quantity;
                }
            }

            if (itemSum != itemTotal)
                throw ApiError.Unprocessable("ITEM_TOTAL_MISMATCH", "Should equal sum of (unit_amount * quantity) across all items for a given purchase_unit.", path + "/amount/breakdown/item_total", Format(itemTotal, currency));

            if (anyTax)
            {
                var taxTotal = Part("tax_total")
                    ?? throw ApiError.Unprocessable("TAX_TOTAL_REQUIRED", "If item details are specified (items.tax_total and items.quantity) corresponding amount.breakdown.tax_total is required.", path + "/amount/breakdown/tax_total");
                if (taxSum != taxTotal)
                    throw ApiError.Unprocessable("TAX_TOTAL_MISMATCH", "Should equal sum of (tax * quantity) across all items for a given purchase_unit.", path + "/amount/breakdown/tax_total", Format(taxTotal, currency));
            }
        }

        var stored = (JObject)unit.DeepClone();
        stored.Remove("payments");
        if (string.IsNullOrEmpty(stored["reference_id"]?.ToString()))
            stored.AddFirst(new JProperty("reference_id", "default"));
        // A unit without a payee gets one fixed merchant, unlike PayPal, which fills in the
        // merchant account whose credentials created the order.
        stored["payee"] ??= new JObject { ["email_address"] = "merchant@example.com", ["merchant_id"] = MerchantId };

        return stored;
    }

    private Order FindOrder(string id) =>
        id is not null && _orders.TryGetValue(id, out var order) ? order : throw ApiError.NotFound("order_id", id);

    /// <summary>
    /// GET /v2/checkout/orders/{id}
    /// </summary>
    public Reply GetOrder(string id) => new(200, OrderJson(FindOrder(id)));

    /// <summary>
    /// POST /v2/checkout/orders/{id}/authorize or /capture (action AUTHORIZE or CAPTURE): only an approved order, once
    /// </summary>
    public Reply PayOrder(string id, string action)
    {
        var order = FindOrder(id);
        if (order.Intent != action)
            throw ApiError.Unprocessable("ACTION_DOES_NOT_MATCH_INTENT", action == "CAPTURE"
                ? "Order was created with an intent to 'AUTHORIZE'. Please use v2/checkout/orders/order_id/authorize to complete the transaction or alternately Create an order with an intent of 'CAPTURE'."
                : "Order was created with an intent to 'CAPTURE'. Please use v2/checkout/orders/order_id/capture to complete the transaction or alternately Create an order with an intent of 'AUTHORIZE'.");
        if (order.Status == "COMPLETED")
            throw action == "CAPTURE"
                ? ApiError.Unprocessable("ORDER_ALREADY_CAPTURED", "Order already captured. If 'intent=CAPTURE' only one capture per order is allowed.")
                : ApiError.Unprocessable("ORDER_ALREADY_AUTHORIZED", "Order already authorized. If 'intent=AUTHORIZE' only one authorization per order is allowed.");
        if (order.Status != "APPROVED")
            throw ApiError.Unprocessable("ORDER_NOT_APPROVED", "Payer has not yet approved the Order for payment. Please redirect the payer to the 'rel':'approve' url returned as part of the HATEOAS links within the Create Order call or provide a valid payment_source in the request.");

        foreach (var unit in order.Units)
        {
            var invoiceId = unit["invoice_id"]?.ToString();
            if (!string.IsNullOrEmpty(invoiceId)
                && (_captures.Values.Any(c => c.InvoiceId == invoiceId && c.OrderId != order.Id)
                    || _authorizations.Values.Any(a => a.InvoiceId == invoiceId && a.OrderId != order.Id && a.Status != "VOIDED")))
            {
                throw ApiError.Unprocessable("DUPLICATE_INVOICE_ID", "Duplicate Invoice ID detected. To avoid a potential duplicate transaction your account setting requires that Invoice Id be unique for each transaction.");
            }
        }

        // Each unit is authorized or captured in full and never declined here, whereas PayPal can
        // refuse the payment, for instance with INSTRUMENT_DECLINED.
        for (var i = 0; i < order.Units.Count; i++)
        {
            var unit = order.Units[i];
            var (value, currency) = ReadMoney(unit["amount"], "/amount").Value;
            if (action == "AUTHORIZE")
                order.AuthorizationIds.Add(NewAuthorization(order, i, unit, value, currency).Id);
            else
                order.CaptureIds.Add(NewCapture(order.Id, null, i, unit["invoice_id"]?.ToString(), unit["custom_id"]?.ToString(), value, currency, true).Id);
        }

        order.Status = "COMPLETED";
        order.UpdateTime = Now();

        return new Reply(201, OrderJson(order));
    }

    /// <summary>
    /// The order as PayPal shows it, with the current state of its authorizations and captures
    /// </summary>
    private JObject OrderJson(Order order)
    {
        var json = new JObject
        {
            ["id"] = order.Id,
            ["intent"] = order.Intent,
            ["status"] = order.Status
        };
        if (order.Payer is not null)
            json["payment_source"] = new JObject { ["paypal"] = PayPalSourceJson(order.Payer) };

        var units = new JArray();
        for (var i = 0; i < order.Units.Count; i++)
        {
            var unit = (JObject)order.Units[i].DeepClone();
            var payments = new JObject();
            var authorizations = order.AuthorizationIds.Select(id => _authorizations[id]).Where(a => a.UnitIndex == i).Select(AuthorizationJson).ToList();
            var captures = order.CaptureIds.Select(id => _captures[id]).Where(c => c.UnitIndex == i).Select(CaptureJson).ToList();
            if (authorizations.Any())
                payments["authorizations"] = new JArray(authorizations);
            if (captures.Any())
                payments["captures"] = new JArray(captures);
            if (payments.HasValues)
                unit["payments"] = payments;
            units.Add(unit);
        }

        json["purchase_units"] = units;
        if (order.Payer is not null)
            json["payer"] = order.Payer.DeepClone();
        json["create_time"] = order.CreateTime;
        if (order.UpdateTime is not null)
            json["update_time"] = order.UpdateTime;

        var self = $"{Url}/v2/checkout/orders/{order.Id}";
        var links = new JArray { Link(self, "self", "GET") };
        if (order.Status == "CREATED")
            links.Add(Link($"{Url}{BuyerPages.OrderPath}?token={order.Id}", "approve", "GET"));
        if (order.Status == "PAYER_ACTION_REQUIRED")
            links.Add(Link($"{Url}{BuyerPages.OrderPath}?token={order.Id}", "payer-action", "GET"));
        if (order.Status != "COMPLETED")
            links.Add(Link(self, "update", "PATCH"));
        if (order.Status == "APPROVED")
            links.Add(Link($"{self}/{order.Intent.ToLowerInvariant()}", order.Intent.ToLowerInvariant(), "POST"));
        json["links"] = links;

        return json;
    }

    private static JObject PayPalSourceJson(JObject payer) => new()
    {
        ["email_address"] = payer["email_address"]?.DeepClone(),
        ["account_id"] = payer["payer_id"]?.DeepClone(),
        ["account_status"] = "VERIFIED",
        ["name"] = payer["name"]?.DeepClone(),
        ["address"] = payer["address"]?.DeepClone()
    };

    /// <summary>
    /// The buyer who approves: the payer the merchant named (if any), else a test buyer; one payer id per e-mail address
    /// </summary>
    private JObject NewPayer(JToken hint)
    {
        var email = hint?["email_address"]?.ToString();
        if (string.IsNullOrEmpty(email))
            email = "buyer@example.com";
        if (!_payerIds.TryGetValue(email, out var payerId))
            _payerIds[email] = payerId = NewId(13);

        return new JObject
        {
            ["name"] = new JObject
            {
                ["given_name"] = hint?.SelectToken("name.given_name")?.ToString() ?? "Test",
                ["surname"] = hint?.SelectToken("name.surname")?.ToString() ?? "Buyer"
            },
            ["email_address"] = email,
            ["payer_id"] = payerId,
            ["address"] = new JObject { ["country_code"] = hint?.SelectToken("address.country_code")?.ToString() ?? "US" }
        };
    }

    #region Buyer's side

    /// <summary>
    /// What the approval page shows; null for an unknown order
    /// </summary>
    public IReadOnlyList<string> DescribeOrder(string id)
    {
        if (id is null || !_orders.TryGetValue(id, out var order))
            return null;

        var lines = new List<string> { $"Order {order.Id} ({order.Intent}), status {order.Status}" };
        foreach (var unit in order.Units)
        {
            var (value, currency) = ReadMoney(unit["amount"], "/amount").Value;
            var description = unit["description"]?.ToString();
            lines.Add($"Pay {Format(value, currency)} {currency}" + (string.IsNullOrEmpty(description) ? "" : $" - {description}"));
            if (unit["items"] is JArray items)
                foreach (var item in items)
                    lines.Add($"{item["quantity"]} x {item["name"]} at {item["unit_amount"]?["value"]} {item["unit_amount"]?["currency_code"]}");
        }

        return lines;
    }

    /// <summary>
    /// The buyer approves: the order becomes APPROVED with a payer; the buyer goes back to return_url with token and PayerID
    /// </summary>
    public BuyerResult ApproveOrder(string id)
    {
        if (id is null || !_orders.TryGetValue(id, out var order))
            return new BuyerResult(null, "Unknown order.");

        if (order.Status == "CREATED" || order.Status == "PAYER_ACTION_REQUIRED")
        {
            // The payer is built from the merchant's hint, or is a test buyer, not the account
            // that signed in as at PayPal. So an e-mail address sent by the merchant becomes the
            // payer's address, and it also selects the payer id.
            order.Payer = NewPayer(order.PayerHint);
            order.Status = "APPROVED";
            order.UpdateTime = Now();
        }
        else if (order.Status != "APPROVED")
        {
            return new BuyerResult(null, $"The order is {order.Status} and can't be approved.");
        }

        return string.IsNullOrEmpty(order.ReturnUrl)
            ? new BuyerResult(null, "Approved. The order gave no return_url.")
            : new BuyerResult(BuyerPages.AppendQuery(order.ReturnUrl, ("token", order.Id), ("PayerID", order.Payer["payer_id"].ToString())), null);
    }

    /// <summary>
    /// The buyer cancels: back to cancel_url with token; the order stays as it is
    /// </summary>
    public BuyerResult CancelOrder(string id)
    {
        if (id is null || !_orders.TryGetValue(id, out var order))
            return new BuyerResult(null, "Unknown order.");

        return string.IsNullOrEmpty(order.CancelUrl)
            ? new BuyerResult(null, "Cancelled. The order gave no cancel_url.")
            : new BuyerResult(BuyerPages.AppendQuery(order.CancelUrl, ("token", order.Id)), null);
    }

    #endregion
}
