/*
 * Carries the outcome of one PayPal call from the service methods back to their caller: order
 * identity and amounts, the approval link and transaction, subscription and card identifiers
 * filled in as each step learns them, and an error list. Callers read Success, which depends only
 * on whether that list is empty, so any AddError turns the result into a failure.
 */
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents the result of a PayPal call
    /// </summary>
    public class PayPalPaymentResult
    {
        public Guid OrderGuid { get; set; }

        public decimal OrderTotal { get; set; }

        public decimal OrderSubTotal { get; set; }

        public string CurrencyCode { get; set; }

        public string ApprovalUrl { get; set; }

        public string TransactionId { get; set; }

        public string Token { get; set; }

        public string Email { get; set; }

        public string AuthorizationTransactionId { get; set; }

        public string AuthorizationTransactionCode { get; set; }

        public string AuthorizationTransactionResult { get; set; }

        public string CaptureTransactionId { get; set; }

        public string CaptureTransactionResult { get; set; }

        public string SubscriptionTransactionId { get; set; }

        public string AvsResult { get; set; }

        public string Cvv2Result { get; set; }

        public string CardBrand { get; set; }

        public string PaidWith { get; set; }

        public string PayerAccount { get; set; }

        /// <summary>
        /// Starts as Pending; none of the methods shown here changes it, so it stays Pending unless
        /// the caller sets it.
        /// </summary>
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;

        /// <summary>
        /// Initialised to an empty list so that AddError and Success work on a fresh instance;
        /// replacing it with null through the setter would make both throw.
        /// </summary>
        public IList<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// True exactly when no error has been recorded; setting other properties has no effect on
        /// it.
        /// </summary>
        public bool Success => !Errors.Any();

        public void AddError(string error)
        {
            Errors.Add(error);
        }
    }
}
