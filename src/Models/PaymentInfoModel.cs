using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Models
{
    /// <summary>
    /// Represents the model of the payment info step
    /// </summary>
    public record PaymentInfoModel : BaseNopModel
    {
        public string ApprovalUrl { get; set; }

        public IList<string> Warnings { get; set; } = new List<string>();
    }
}
