using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;

/// <summary>
/// PayPal catalog product request (POST /v1/catalogs/products)
/// </summary>
public class CreateProductRequest
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("category")]
    public string Category { get; set; }
}

/// <summary>
/// PayPal catalog product
/// </summary>
public class CreateProductResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }
}

/// <summary>
/// PayPal billing frequency
/// </summary>
public class BillingFrequency
{
    [JsonProperty("interval_unit")]
    public string IntervalUnit { get; set; }

    [JsonProperty("interval_count")]
    public int IntervalCount { get; set; }
}

/// <summary>
/// PayPal pricing scheme
/// </summary>
public class PricingScheme
{
    [JsonProperty("fixed_price")]
    public Money FixedPrice { get; set; }
}

/// <summary>
/// PayPal billing cycle of a plan
/// </summary>
public class BillingCycle
{
    [JsonProperty("frequency")]
    public BillingFrequency Frequency { get; set; }

    [JsonProperty("tenure_type")]
    public string TenureType { get; set; }

    [JsonProperty("sequence")]
    public int Sequence { get; set; }

    [JsonProperty("total_cycles")]
    public int TotalCycles { get; set; }

    [JsonProperty("pricing_scheme")]
    public PricingScheme PricingScheme { get; set; }
}

/// <summary>
/// PayPal payment preferences of a plan
/// </summary>
public class PlanPaymentPreferences
{
    [JsonProperty("auto_bill_outstanding")]
    public bool AutoBillOutstanding { get; set; }

    [JsonProperty("setup_fee")]
    public Money SetupFee { get; set; }

    [JsonProperty("setup_fee_failure_action")]
    public string SetupFeeFailureAction { get; set; }

    [JsonProperty("payment_failure_threshold")]
    public int PaymentFailureThreshold { get; set; }
}

/// <summary>
/// PayPal plan request (POST /v1/billing/plans)
/// </summary>
public class CreatePlanRequest
{
    [JsonProperty("product_id")]
    public string ProductId { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("billing_cycles")]
    public List<BillingCycle> BillingCycles { get; set; }

    [JsonProperty("payment_preferences")]
    public PlanPaymentPreferences PaymentPreferences { get; set; }
}

/// <summary>
/// PayPal plan
/// </summary>
public class CreatePlanResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }
}

/// <summary>
/// PayPal plan read back (GET /v1/billing/plans/{id})
/// </summary>
public class PlanDetail
{
    [JsonProperty("payment_preferences")]
    public PlanPaymentPreferences PaymentPreferences { get; set; }
}

/// <summary>
/// PayPal shipping address of a subscriber
/// </summary>
public class SubscriberShippingAddress
{
    [JsonProperty("name")]
    public ShippingName Name { get; set; }

    [JsonProperty("address")]
    public AddressPortable Address { get; set; }
}

/// <summary>
/// PayPal subscriber
/// </summary>
public class SubscriptionSubscriber
{
    [JsonProperty("name")]
    public PayerName Name { get; set; }

    [JsonProperty("email_address")]
    public string EmailAddress { get; set; }

    [JsonProperty("shipping_address")]
    public SubscriberShippingAddress ShippingAddress { get; set; }
}

/// <summary>
/// PayPal subscription request (POST /v1/billing/subscriptions)
/// </summary>
public class CreateSubscriptionRequest
{
    [JsonProperty("plan_id")]
    public string PlanId { get; set; }

    [JsonProperty("start_time")]
    public string StartTime { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    [JsonProperty("subscriber")]
    public SubscriptionSubscriber Subscriber { get; set; }

    [JsonProperty("application_context")]
    public ApplicationContext ApplicationContext { get; set; }
}

/// <summary>
/// PayPal subscription created
/// </summary>
public class CreateSubscriptionResponse : CreateOrderResponse
{
}

/// <summary>
/// PayPal subscription read back (GET /v1/billing/subscriptions/{id})
/// </summary>
public class SubscriptionDetail
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    [JsonProperty("plan_id")]
    public string PlanId { get; set; }

    [JsonProperty("subscriber")]
    public SubscriptionSubscriber Subscriber { get; set; }
}
