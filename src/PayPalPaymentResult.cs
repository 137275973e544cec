namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents the result of a PayPal call
    /// </summary>
    public class PayPalPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();

        public bool Success => !Errors.Any();

        public void AddError(string error)
        {
            Errors.Add(error);
        }
    }
}
