namespace MelveVo.Plugin.Payments.PayPalStandardPro.Utilities
{
    /// <summary>
    /// Represents the verification statuses of a PayPal webhook signature (v1/notifications/verify-webhook-signature)
    /// </summary>
    public static class VerificationStatuses
    {
        public const string Success = "SUCCESS";
    }
}
