using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Models
{
    /// <summary>
    /// Represents the model of the confirm page
    /// </summary>
    public record PayPalConfirmModel : BaseNopModel
    {
        public bool TermsOfServiceOnOrderConfirmPage { get; set; }

        public bool TermsOfServicePopup { get; set; }

        public IList<string> Warnings { get; set; } = new List<string>();
    }
}
