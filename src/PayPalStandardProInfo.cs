/*
 * Holds the state for one PayPal Standard Pro payment: store, customer, order GUID, total and
 * subtotal, currency code, payment method name, PayPal payment, payer and token IDs, and recurring
 * schedule. It is a serializable property bag with no behavior, so nothing here checks any value.
 */
using System;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents PayPal Standard Pro info
    /// </summary>
    [Serializable]
    public class PayPalStandardProInfo
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal OrderSubTotal { get; set; }
        public string CurrencyCode { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string PaymentID { get; set; }
        public string PayerID { get; set; }
        public string Token { get; set; }
        public int InitialOrderId { get; set; }
        public int RecurringCycleLength { get; set; }
        public RecurringProductCyclePeriod RecurringCyclePeriod { get; set; }
        public int RecurringTotalCycles { get; set; }
    }
}
