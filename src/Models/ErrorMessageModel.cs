using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Models
{
    /// <summary>
    /// Represents the model of the error page
    /// </summary>
    public record ErrorMessageModel : BaseNopModel
    {
        public IList<string> Warnings { get; set; } = new List<string>();

        public string InlineErrorMessage { get; set; }
    }
}
