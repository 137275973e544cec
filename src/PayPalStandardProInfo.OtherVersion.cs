using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Payments.PayPalStandardPro;

/// <summary>
/// Represents the PayPalStandardPro payment object
/// </summary>
[Serializable]
public class PayPalStandardProInfo
{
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
    public decimal OrderSubTotal { get; set; }
    public string PaymentMethodSystemName { get; set; }

    /// <summary>
    /// Gets or sets the payment ID
    /// </summary>
    public string PaymentID { get; set; }

    /// <summary>
    /// Gets or sets the payer ID
    /// </summary>
    public string PayerID { get; set; }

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
