using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;

/// <summary>
/// PayPal amount breakdown
/// </summary>
public class AmountBreakdown
{
    [JsonProperty("item_total")]
    public Money ItemTotal { get; set; }

    [JsonProperty("shipping")]
    public Money Shipping { get; set; }

    [JsonProperty("tax_total")]
    public Money TaxTotal { get; set; }

    [JsonProperty("discount")]
    public Money Discount { get; set; }
}

/// <summary>
/// PayPal amount with breakdown
/// </summary>
public class AmountWithBreakdown
{
    [JsonProperty("currency_code")]
    public string CurrencyCode { get; set; }

    [JsonProperty("value")]
    public string Value { get; set; }

    [JsonProperty("breakdown")]
    public AmountBreakdown Breakdown { get; set; }
}

/// <summary>
/// PayPal order item
/// </summary>
public class OrderItem
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("sku")]
    public string Sku { get; set; }

    [JsonProperty("unit_amount")]
    public Money UnitAmount { get; set; }

    [JsonProperty("quantity")]
    public string Quantity { get; set; }
}

/// <summary>
/// PayPal shipping detail
/// </summary>
public class ShippingDetail
{
    [JsonProperty("name")]
    public ShippingName Name { get; set; }

    [JsonProperty("address")]
    public AddressPortable Address { get; set; }
}

/// <summary>
/// PayPal purchase unit of an order request
/// </summary>
public class PurchaseUnit
{
    [JsonProperty("amount")]
    public AmountWithBreakdown Amount { get; set; }

    [JsonProperty("items")]
    public List<OrderItem> Items { get; set; }

    [JsonProperty("shipping")]
    public ShippingDetail Shipping { get; set; }

    [JsonProperty("invoice_id")]
    public string InvoiceId { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }
}

/// <summary>
/// PayPal payer of an order
/// </summary>
public class OrderPayer
{
    [JsonProperty("email_address")]
    public string EmailAddress { get; set; }

    [JsonProperty("name")]
    public PayerName Name { get; set; }

    [JsonProperty("address")]
    public AddressPortable Address { get; set; }
}

/// <summary>
/// PayPal create order request (POST /v2/checkout/orders)
/// </summary>
public class CreateOrderRequest
{
    [JsonProperty("intent")]
    public string Intent { get; set; }

    [JsonProperty("purchase_units")]
    public List<PurchaseUnit> PurchaseUnits { get; set; }

    [JsonProperty("application_context")]
    public ApplicationContext ApplicationContext { get; set; }

    [JsonProperty("payer")]
    public OrderPayer Payer { get; set; }
}

/// <summary>
/// PayPal create order response
/// </summary>
public class CreateOrderResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("links")]
    public List<LinkDescription> Links { get; set; }
}

/// <summary>
/// PayPal purchase unit of an order read back (GET /v2/checkout/orders/{id})
/// </summary>
public class GetOrderPurchaseUnit
{
    [JsonProperty("amount")]
    public AmountWithBreakdown Amount { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    [JsonProperty("invoice_id")]
    public string InvoiceId { get; set; }
}

/// <summary>
/// PayPal get order response
/// </summary>
public class GetOrderResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("purchase_units")]
    public List<GetOrderPurchaseUnit> PurchaseUnits { get; set; }

    [JsonProperty("payer")]
    public OrderPayer Payer { get; set; }
}

/// <summary>
/// PayPal processor response of an authorization or capture
/// </summary>
public class ProcessorResponse
{
    [JsonProperty("avs_code")]
    public string AvsCode { get; set; }

    [JsonProperty("cvv_code")]
    public string CvvCode { get; set; }

    [JsonProperty("response_code")]
    public string ResponseCode { get; set; }
}

/// <summary>
/// PayPal authorization or capture of an order
/// </summary>
public class OrderPaymentTransaction
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("amount")]
    public Money Amount { get; set; }

    [JsonProperty("custom_id")]
    public string CustomId { get; set; }

    [JsonProperty("invoice_id")]
    public string InvoiceId { get; set; }

    [JsonProperty("processor_response")]
    public ProcessorResponse ProcessorResponse { get; set; }
}

/// <summary>
/// PayPal payments of a purchase unit
/// </summary>
public class PaymentCollection
{
    [JsonProperty("authorizations")]
    public List<OrderPaymentTransaction> Authorizations { get; set; }

    [JsonProperty("captures")]
    public List<OrderPaymentTransaction> Captures { get; set; }
}

/// <summary>
/// PayPal purchase unit of an authorized or captured order
/// </summary>
public class CaptureOrderPurchaseUnit
{
    [JsonProperty("payments")]
    public PaymentCollection Payments { get; set; }
}

/// <summary>
/// PayPal card details of a payment source
/// </summary>
public class CardResponse
{
    [JsonProperty("brand")]
    public string Brand { get; set; }

    [JsonProperty("last_digits")]
    public string LastDigits { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }
}

/// <summary>
/// PayPal Apple Pay / Google Pay payment source
/// </summary>
public class CardWalletResponse
{
    [JsonProperty("card")]
    public CardResponse Card { get; set; }

    [JsonProperty("email_address")]
    public string EmailAddress { get; set; }
}

/// <summary>
/// PayPal Venmo payment source
/// </summary>
public class VenmoWalletResponse
{
    [JsonProperty("user_name")]
    public string UserName { get; set; }

    [JsonProperty("email_address")]
    public string EmailAddress { get; set; }
}

/// <summary>
/// PayPal wallet payment source
/// </summary>
public class PayPalWalletResponse
{
    [JsonProperty("account_id")]
    public string AccountId { get; set; }

    [JsonProperty("account_status")]
    public string AccountStatus { get; set; }

    [JsonProperty("email_address")]
    public string EmailAddress { get; set; }
}

/// <summary>
/// PayPal payment source of an order
/// </summary>
public class PaymentSourceResponse
{
    [JsonProperty("card")]
    public CardResponse Card { get; set; }

    [JsonProperty("apple_pay")]
    public CardWalletResponse ApplePay { get; set; }

    [JsonProperty("google_pay")]
    public CardWalletResponse GooglePay { get; set; }

    [JsonProperty("venmo")]
    public VenmoWalletResponse Venmo { get; set; }

    [JsonProperty("paypal")]
    public PayPalWalletResponse PayPal { get; set; }
}

/// <summary>
/// PayPal response of POST /v2/checkout/orders/{id}/authorize and /capture
/// </summary>
public class CaptureOrderResponse
{
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("payer")]
    public OrderPayer Payer { get; set; }

    [JsonProperty("purchase_units")]
    public List<CaptureOrderPurchaseUnit> PurchaseUnits { get; set; }

    [JsonProperty("payment_source")]
    public PaymentSourceResponse PaymentSource { get; set; }
}
