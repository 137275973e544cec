// Stands in for PayPal's REST API (not PayPal's code): catalog products, billing plans and subscriptions (v1), and the buyer's approval of a subscription.
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PayPalStandIn;

internal sealed partial class PayPalApi
{
    private static readonly Regex DateTimeRegex = new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:\d{2})$", RegexOptions.Compiled);

    //interval units and the largest interval count PayPal takes for each
    private static readonly Dictionary<string, int> IntervalUnits = new()
    {
        ["DAY"] = 365,
        ["WEEK"] = 52,
        ["SEMI_MONTH"] = 1,
        ["MONTH"] = 12,
        ["YEAR"] = 1
    };

    private sealed class Subscription
    {
        public string Id, PlanId, Status, StatusUpdateTime, StatusChangeNote, StartTime, Quantity, CustomId, CreateTime, UpdateTime;
        public string ReturnUrl, CancelUrl, BaToken, Token;
        public JObject Subscriber;
        public JObject LastPayment;
        public bool SetupFeeUnreported;
        public string NextBillingTime;
        public readonly Dictionary<string, int> CyclesCompleted = new();
    }

    private readonly Dictionary<string, JObject> _products = new();
    private readonly Dictionary<string, JObject> _plans = new();
    private readonly Dictionary<string, Subscription> _subscriptions = new();

    private static string RequiredString(JObject body, string name)
    {
        var value = body?[name]?.ToString();
        return string.IsNullOrEmpty(value) ? throw ApiError.Missing("/" + name) : value;
    }

    private static string OneOf(string value, string field, params string[] allowed) =>
        allowed.Contains(value) ? value : throw ApiError.Invalid(field, "INVALID_PARAMETER_VALUE", "The value of a field is invalid.", value);

    private static int ReadInt(JToken token, string field, int defaultValue, int min, int max)
    {
        if (token is null || token.Type == JTokenType.Null)
            return defaultValue;
        if (!int.TryParse(token.ToString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
            throw ApiError.Invalid(field, "INVALID_PARAMETER_SYNTAX", "The value of a field does not conform to the expected format.", token.ToString());
        if (value < min || value > max)
            throw ApiError.Invalid(field, "INVALID_PARAMETER_VALUE", $"The value must be between {min} and {max}.", token.ToString());
        return value;
    }

    #region Products

    /// <summary>
    /// POST /v1/catalogs/products
    /// </summary>
    public Reply CreateProduct(JObject body)
    {
        var name = RequiredString(body, "name");
        var type = OneOf(RequiredString(body, "type"), "/type", "PHYSICAL", "DIGITAL", "SERVICE");
        var id = body["id"]?.ToString();
        if (string.IsNullOrEmpty(id))
            id = NewId(17, "PROD-");
        else if (_products.ContainsKey(id))
            throw ApiError.Unprocessable("DUPLICATE_RESOURCE_IDENTIFIER", "The specified resource identifier already exists.", "/id", id);

        var now = Now();
        var product = new JObject { ["id"] = id, ["name"] = name };
        if (body["description"] is not null)
            product["description"] = body["description"].DeepClone();
        product["type"] = type;
        foreach (var field in new[] { "category", "image_url", "home_url" })
            if (body[field] is not null)
                product[field] = body[field].DeepClone();
        product["create_time"] = now;
        product["update_time"] = now;
        product["links"] = new JArray
        {
            Link($"{Url}/v1/catalogs/products/{id}", "self", "GET"),
            Link($"{Url}/v1/catalogs/products/{id}", "edit", "PATCH")
        };
        _products[id] = product;

        return new Reply(201, product);
    }

    #endregion

    #region Plans

    /// <summary>
    /// POST /v1/billing/plans
    /// </summary>
    public Reply CreatePlan(JObject body)
    {
        var productId = RequiredString(body, "product_id");
        if (!_products.ContainsKey(productId))
            throw ApiError.NotFound("/product_id", productId, "body");
        var name = RequiredString(body, "name");
        var status = OneOf(body["status"]?.ToString() ?? "ACTIVE", "/status", "CREATED", "ACTIVE", "INACTIVE");
        if (body["billing_cycles"] is not JArray cycles || cycles.Count == 0)
            throw ApiError.Missing("/billing_cycles");

        var now = Now();
        var billingCycles = new JArray();
        for (var i = 0; i < cycles.Count; i++)
        {
            var path = $"/billing_cycles/{i}";
            var cycle = cycles[i] as JObject ?? throw ApiError.Missing(path);
            var frequency = cycle["frequency"] as JObject ?? throw ApiError.Missing(path + "/frequency");
            var unit = frequency["interval_unit"]?.ToString() ?? throw ApiError.Missing(path + "/frequency/interval_unit");
            if (!IntervalUnits.TryGetValue(unit, out var maxCount))
                throw ApiError.Invalid(path + "/frequency/interval_unit", "INVALID_PARAMETER_VALUE", "The value of a field is invalid.", unit);
            var count = ReadInt(frequency["interval_count"], path + "/frequency/interval_count", 1, 1, maxCount);

            //the tenure type is taken in any letter case and kept in upper case
            var tenureType = OneOf(cycle["tenure_type"]?.ToString().ToUpperInvariant() ?? throw ApiError.Missing(path + "/tenure_type"), path + "/tenure_type", "REGULAR", "TRIAL");
            var sequence = ReadInt(cycle["sequence"] ?? throw ApiError.Missing(path + "/sequence"), path + "/sequence", 1, 1, 99);
            var totalCycles = ReadInt(cycle["total_cycles"], path + "/total_cycles", 1, 0, 999);
            var price = ReadMoney(cycle.SelectToken("pricing_scheme.fixed_price"), path + "/pricing_scheme/fixed_price", tenureType == "REGULAR");

            var billingCycle = new JObject
            {
                ["frequency"] = new JObject { ["interval_unit"] = unit, ["interval_count"] = count },
                ["tenure_type"] = tenureType,
                ["sequence"] = sequence,
                ["total_cycles"] = totalCycles
            };
            if (price is not null)
                billingCycle["pricing_scheme"] = new JObject
                {
                    ["version"] = 1,
                    ["fixed_price"] = Money(price.Value.value, price.Value.currencyCode),
                    ["create_time"] = now,
                    ["update_time"] = now
                };
            billingCycles.Add(billingCycle);
        }

        var preferences = body["payment_preferences"] as JObject;
        var setupFee = ReadMoney(preferences?["setup_fee"], "/payment_preferences/setup_fee", false);
        var paymentPreferences = new JObject
        {
            ["service_type"] = "PREPAID",
            ["auto_bill_outstanding"] = preferences?["auto_bill_outstanding"]?.Type == JTokenType.Boolean ? (bool)preferences["auto_bill_outstanding"] : true
        };
        if (setupFee is not null)
            paymentPreferences["setup_fee"] = Money(setupFee.Value.value, setupFee.Value.currencyCode);
        paymentPreferences["setup_fee_failure_action"] = OneOf(preferences?["setup_fee_failure_action"]?.ToString() ?? "CANCEL",
            "/payment_preferences/setup_fee_failure_action", "CONTINUE", "CANCEL");
        paymentPreferences["payment_failure_threshold"] = ReadInt(preferences?["payment_failure_threshold"], "/payment_preferences/payment_failure_threshold", 0, 0, 999);

        var id = NewId(20, "P-");
        var plan = new JObject
        {
            ["id"] = id,
            ["product_id"] = productId,
            ["name"] = name,
            ["status"] = status
        };
        if (body["description"] is not null)
            plan["description"] = body["description"].DeepClone();
        plan["usage_type"] = "LICENSED";
        plan["billing_cycles"] = billingCycles;
        plan["payment_preferences"] = paymentPreferences;
        if (body["taxes"] is not null)
            plan["taxes"] = body["taxes"].DeepClone();
        // Always false here: any quantity_supported in the request body is ignored, unlike PayPal,
        // which takes the merchant's value.
        plan["quantity_supported"] = false;
        plan["create_time"] = now;
        plan["update_time"] = now;
        plan["links"] = new JArray
        {
            Link($"{Url}/v1/billing/plans/{id}", "self", "GET"),
            Link($"{Url}/v1/billing/plans/{id}", "edit", "PATCH")
        };
        _plans[id] = plan;

        return new Reply(201, plan);
    }

    /// <summary>
    /// GET /v1/billing/plans/{id}
    /// </summary>
    public Reply GetPlan(string id) =>
        id is not null && _plans.TryGetValue(id, out var plan) ? new Reply(200, plan) : throw ApiError.NotFound("plan_id", id);

    #endregion

    #region Subscriptions

    /// <summary>
    /// POST /v1/billing/subscriptions: status APPROVAL_PENDING with an "approve" link
    /// </summary>
    public Reply CreateSubscription(JObject body)
    {
        var planId = RequiredString(body, "plan_id");
        if (!_plans.TryGetValue(planId, out var plan))
            throw ApiError.NotFound("/plan_id", planId, "body");
        if (plan["status"]?.ToString() != "ACTIVE")
            throw ApiError.Unprocessable("PLAN_STATUS_INVALID", "Invalid plan status for create subscription action; plan status should be active.", "/plan_id", planId);

        var startTime = body["start_time"]?.ToString();
        if (string.IsNullOrEmpty(startTime))
            startTime = Now();
        else if (!DateTimeRegex.IsMatch(startTime) || !DateTimeOffset.TryParse(startTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var start))
            throw ApiError.Invalid("/start_time", "INVALID_PARAMETER_SYNTAX", "The value of a field does not conform to the expected format.", startTime);
        else
            startTime = start.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        var context = body["application_context"] as JObject;
        var now = Now();
        var subscription = new Subscription
        {
            Id = NewId(12, "I-"),
            PlanId = planId,
            Status = "APPROVAL_PENDING",
            StatusUpdateTime = now,
            StartTime = startTime,
            Quantity = body["quantity"]?.ToString() ?? "1",
            CustomId = body["custom_id"]?.ToString(),
            Subscriber = body["subscriber"]?.DeepClone() as JObject,
            ReturnUrl = context?["return_url"]?.ToString(),
            CancelUrl = context?["cancel_url"]?.ToString(),
            BaToken = NewId(17, "BA-"),
            Token = NewId(17),
            CreateTime = now,
            UpdateTime = now
        };
        _subscriptions[subscription.Id] = subscription;

        return new Reply(201, SubscriptionJson(subscription));
    }

    private Subscription FindSubscription(string id) =>
        id is not null && _subscriptions.TryGetValue(id, out var subscription) ? subscription : throw ApiError.NotFound("subscription_id", id);

    /// <summary>
    /// GET /v1/billing/subscriptions/{id}
    /// </summary>
    public Reply GetSubscription(string id) => new(200, SubscriptionJson(FindSubscription(id)));

    /// <summary>
    /// POST /v1/billing/subscriptions/{id}/cancel: reason required; only an active or suspended subscription; 204
    /// </summary>
    public Reply CancelSubscription(string id, JObject body)
    {
        var subscription = FindSubscription(id);
        var reason = RequiredString(body, "reason");
        if (subscription.Status != "ACTIVE" && subscription.Status != "SUSPENDED")
            throw ApiError.Unprocessable("SUBSCRIPTION_STATUS_INVALID", "Invalid subscription status for cancel action; subscription status should be active or suspended.");

        subscription.Status = "CANCELLED";
        subscription.StatusChangeNote = reason;
        subscription.StatusUpdateTime = subscription.UpdateTime = Now();

        return new Reply(204, null);
    }

    private JObject SubscriptionJson(Subscription subscription)
    {
        var plan = _plans[subscription.PlanId];
        var json = new JObject
        {
            ["id"] = subscription.Id,
            ["plan_id"] = subscription.PlanId,
            ["start_time"] = subscription.StartTime,
            ["quantity"] = subscription.Quantity
        };
        if (subscription.Subscriber is not null)
            json["subscriber"] = subscription.Subscriber.DeepClone();

        if (subscription.Status != "APPROVAL_PENDING")
        {
            var currency = plan.SelectToken("payment_preferences.setup_fee.currency_code")?.ToString()
                ?? plan.SelectToken("billing_cycles[0].pricing_scheme.fixed_price.currency_code")?.ToString();
            var billingInfo = new JObject
            {
                ["outstanding_balance"] = Money(0, currency),
                ["cycle_executions"] = new JArray(plan["billing_cycles"].Select(cycle => new JObject
                {
                    ["tenure_type"] = cycle["tenure_type"],
                    ["sequence"] = cycle["sequence"],
                    ["cycles_completed"] = subscription.CyclesCompleted.GetValueOrDefault(cycle["sequence"].ToString()),
                    ["cycles_remaining"] = (int)cycle["total_cycles"] == 0 ? 0 : (int)cycle["total_cycles"] - subscription.CyclesCompleted.GetValueOrDefault(cycle["sequence"].ToString()),
                    ["current_pricing_scheme_version"] = 1,
                    ["total_cycles"] = cycle["total_cycles"]
                }))
            };
            if (subscription.LastPayment is not null)
                billingInfo["last_payment"] = subscription.LastPayment.DeepClone();
            if (subscription.Status == "ACTIVE" && NextCycle(subscription) is not null)
                billingInfo["next_billing_time"] = subscription.NextBillingTime ?? subscription.StartTime;
            billingInfo["failed_payments_count"] = 0;
            json["billing_info"] = billingInfo;
        }

        if (subscription.CustomId is not null)
            json["custom_id"] = subscription.CustomId;
        // Always false here, because CreateSubscription ignores any plan override in the request
        // body, which PayPal accepts and applies to the subscription.
        json["plan_overridden"] = false;
        json["status"] = subscription.Status;
        if (subscription.StatusChangeNote is not null)
            json["status_change_note"] = subscription.StatusChangeNote;
        json["status_update_time"] = subscription.StatusUpdateTime;
        json["create_time"] = subscription.CreateTime;
        json["update_time"] = subscription.UpdateTime;

        var self = $"{Url}/v1/billing/subscriptions/{subscription.Id}";
        var links = new JArray();
        if (subscription.Status == "APPROVAL_PENDING")
            links.Add(Link($"{Url}{BuyerPages.SubscriptionPath}?ba_token={subscription.BaToken}", "approve", "GET"));
        if (subscription.Status == "ACTIVE")
            links.Add(Link(self + "/cancel", "cancel", "POST"));
        if (subscription.Status != "CANCELLED")
            links.Add(Link(self, "edit", "PATCH"));
        links.Add(Link(self, "self", "GET"));
        json["links"] = links;

        return json;
    }

    /// <summary>
    /// The plan's next cycle with executions left, in sequence order (total_cycles 0: without end); null when all are paid
    /// </summary>
    private JToken NextCycle(Subscription subscription) => _plans[subscription.PlanId]["billing_cycles"].OrderBy(cycle => (int)cycle["sequence"])
        .FirstOrDefault(cycle => (int)cycle["total_cycles"] == 0 || subscription.CyclesCompleted.GetValueOrDefault(cycle["sequence"].ToString()) < (int)cycle["total_cycles"]);

    /// <summary>
    /// One payment of an active subscription, as the sale PayPal reports in PAYMENT.SALE.COMPLETED: first the setup fee taken at
    /// approval; then each call charges the next cycle (its price), recorded in billing_info (cycle executions, last payment, next billing time)
    /// </summary>
    public JObject SubscriptionSale(string subscriptionId)
    {
        if (string.IsNullOrEmpty(subscriptionId))
            throw ApiError.Invalid("subscription_id", "MISSING_REQUIRED_PARAMETER", "Give subscription_id.");
        var subscription = FindSubscription(subscriptionId);
        if (subscription.Status != "ACTIVE")
            throw ApiError.Unprocessable("SUBSCRIPTION_STATUS_INVALID", $"The subscription is {subscription.Status}: only an active subscription is billed.", "subscription_id", subscriptionId);

        JToken amount;
        if (subscription.SetupFeeUnreported)
        {
            amount = subscription.LastPayment["amount"];
            subscription.SetupFeeUnreported = false;
        }
        else
        {
            // The charge happens when this method is called, whatever next_billing_time says.
            // Nothing here bills on a schedule, unlike PayPal, which bills an active subscription
            // by itself when each billing time comes.
            var cycle = NextCycle(subscription)
                ?? throw ApiError.Unprocessable("SUBSCRIPTION_CYCLES_COMPLETED", "All billing cycles of the subscription are paid.", "subscription_id", subscriptionId);
            var sequence = cycle["sequence"].ToString();
            var price = cycle.SelectToken("pricing_scheme.fixed_price");
            amount = price ?? Money(0, _plans[subscription.PlanId].SelectToken("payment_preferences.setup_fee.currency_code")?.ToString());
            subscription.CyclesCompleted[sequence] = subscription.CyclesCompleted.GetValueOrDefault(sequence) + 1;
            subscription.LastPayment = new JObject { ["amount"] = amount.DeepClone(), ["time"] = Now() };

            var time = DateTimeOffset.Parse(subscription.NextBillingTime ?? subscription.StartTime, CultureInfo.InvariantCulture).UtcDateTime;
            var count = (int)cycle["frequency"]["interval_count"];
            time = cycle["frequency"]["interval_unit"].ToString() switch
            {
                "DAY" => time.AddDays(count),
                "WEEK" => time.AddDays(7 * count),
                "SEMI_MONTH" => time.AddDays(15 * count),
                "MONTH" => time.AddMonths(count),
                _ => time.AddYears(count)
            };
            subscription.NextBillingTime = time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            subscription.UpdateTime = Now();
        }

        var now = Now();
        return new JObject
        {
            ["id"] = NewId(17),
            ["state"] = "completed",
            ["amount"] = new JObject { ["total"] = amount["value"], ["currency"] = amount["currency_code"], ["details"] = new JObject { ["subtotal"] = amount["value"] } },
            ["payment_mode"] = "INSTANT_TRANSFER",
            ["billing_agreement_id"] = subscription.Id,
            ["create_time"] = now,
            ["update_time"] = now
        };
    }

    #endregion

    #region Buyer's side

    private Subscription FindSubscriptionByBaToken(string baToken) =>
        baToken is null ? null : _subscriptions.Values.FirstOrDefault(s => s.BaToken == baToken);

    /// <summary>
    /// What the approval page shows; null for an unknown subscription
    /// </summary>
    public IReadOnlyList<string> DescribeSubscription(string baToken)
    {
        var subscription = FindSubscriptionByBaToken(baToken);
        if (subscription is null)
            return null;

        var plan = _plans[subscription.PlanId];
        var lines = new List<string> { $"Subscription {subscription.Id} to plan \"{plan["name"]}\", status {subscription.Status}" };
        var setupFee = plan.SelectToken("payment_preferences.setup_fee");
        if (setupFee is not null)
            lines.Add($"Pay now: {setupFee["value"]} {setupFee["currency_code"]}");
        foreach (var cycle in plan["billing_cycles"])
        {
            var price = cycle.SelectToken("pricing_scheme.fixed_price");
            lines.Add($"Then {price?["value"]} {price?["currency_code"]} every {cycle["frequency"]["interval_count"]} {cycle["frequency"]["interval_unit"]}(S), {cycle["total_cycles"]} time(s) ({cycle["tenure_type"]})");
        }

        return lines;
    }

    /// <summary>
    /// The buyer approves: the subscription becomes ACTIVE (the setup fee is its last payment);
    /// the buyer goes back to return_url with subscription_id, ba_token and token
    /// </summary>
    public BuyerResult ApproveSubscription(string baToken)
    {
        var subscription = FindSubscriptionByBaToken(baToken);
        if (subscription is null)
            return new BuyerResult(null, "Unknown subscription.");

        if (subscription.Status == "APPROVAL_PENDING")
        {
            // The subscriber comes from the merchant's subscriber data, or is a test buyer, not
            // the PayPal account that signed in as at PayPal.
            var payer = NewPayer(subscription.Subscriber);
            subscription.Subscriber ??= new JObject();
            subscription.Subscriber["email_address"] = payer["email_address"];
            subscription.Subscriber["payer_id"] = payer["payer_id"];
            subscription.Subscriber["name"] ??= payer["name"];

            var setupFee = _plans[subscription.PlanId].SelectToken("payment_preferences.setup_fee");
            if (setupFee is not null)
                subscription.LastPayment = new JObject { ["amount"] = setupFee.DeepClone(), ["time"] = Now() };
            subscription.SetupFeeUnreported = setupFee is not null;

            subscription.Status = "ACTIVE";
            subscription.StatusUpdateTime = subscription.UpdateTime = Now();
        }
        else if (subscription.Status != "ACTIVE")
        {
            return new BuyerResult(null, $"The subscription is {subscription.Status} and can't be approved.");
        }

        return string.IsNullOrEmpty(subscription.ReturnUrl)
            ? new BuyerResult(null, "Approved. The subscription gave no return_url.")
            : new BuyerResult(BuyerPages.AppendQuery(subscription.ReturnUrl,
                ("subscription_id", subscription.Id), ("ba_token", subscription.BaToken), ("token", subscription.Token)), null);
    }

    /// <summary>
    /// The buyer cancels: back to cancel_url with ba_token and token; the subscription stays as it is
    /// </summary>
    public BuyerResult CancelSubscriptionApproval(string baToken)
    {
        var subscription = FindSubscriptionByBaToken(baToken);
        if (subscription is null)
            return new BuyerResult(null, "Unknown subscription.");

        return string.IsNullOrEmpty(subscription.CancelUrl)
            ? new BuyerResult(null, "Cancelled. The subscription gave no cancel_url.")
            : new BuyerResult(BuyerPages.AppendQuery(subscription.CancelUrl, ("ba_token", subscription.BaToken), ("token", subscription.Token)), null);
    }

    #endregion
}
