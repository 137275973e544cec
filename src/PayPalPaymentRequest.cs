/*
 * Carries the identifiers, total, PayPal payer and token values and recurring schedule for one
 * order payment as a plain serializable object; it holds no logic, so any rule about these values
 * lies with whoever fills and reads it.
 */
using Nop.Core.Domain.Catalog;
using System;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents a PayPal payment request
    /// </summary>
    [Serializable]
    public class PayPalPaymentRequest
    {
        public int OrderId { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string TransactionId { get; set; }
        public string PayerId { get; set; }
        public string Token { get; set; }

        public int InitialOrderId { get; set; }
        public int RecurringCycleLength { get; set; }
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }
        public int RecurringTotalCycles { get; set; }
    }
}
