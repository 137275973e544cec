namespace MelveVo.Plugin.Payments.PayPalStandardPro.Validators
{
    /// <summary>
    /// Represents the PayPal REST subscription endpoints
    /// </summary>
    public static class PayPalRESTSubscriptionConstant
    {
        /// <summary>
        /// Path of a subscription (followed by the subscription id)
        /// </summary>
        public const string SubscriptionGetEndpoint = "v1/billing/subscriptions/";
    }
}
