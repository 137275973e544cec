using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Payments.PayPalStandardPro;

/// <summary>
/// PayPal payment request
/// </summary>
[Serializable]
public class PayPalPaymentRequest
{
    /// <summary>
    /// Gets or sets the order Id
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the store Id
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the customer Id
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Gets or sets the order GUID
    /// </summary>
    public Guid OrderGuid { get; set; } = Guid.Empty;

    /// <summary>
    /// Gets or sets the order total
    /// </summary>
    public decimal OrderTotal { get; set; }

    /// <summary>
    /// Gets or sets the transaction Id
    /// </summary>
    public string TransactionId { get; set; }

    /// <summary>
    /// Gets or sets the payer Id
    /// </summary>
    public string PayerId { get; set; }

    /// <summary>
    /// Gets or sets the token
    /// </summary>
    public string Token { get; set; }

    /// <summary>
    /// Gets or sets the initial order Id
    /// </summary>
    public int InitialOrderId { get; set; }

    /// <summary>
    /// Gets or sets the recurring cycle length
    /// </summary>
    public int RecurringCycleLength { get; set; }

    /// <summary>
    /// Gets or sets the recurring cycle period
    /// </summary>
    public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }

    /// <summary>
    /// Gets or sets the total cycles
    /// </summary>
    public int RecurringTotalCycles { get; set; }
}
