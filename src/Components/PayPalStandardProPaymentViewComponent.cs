/*
 * Provides a view component that renders the plugin's payment information view with a new, empty
 * PaymentInfoModel. Invoke builds the model and resolves the view file through GetViewName, which
 * turns a bare view name into a path under the plugin's Views folder.
 */
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Components
{
    /// <summary>
    /// 代表 PayPal 标准产品版支付视图组件类
    /// </summary>
    [ViewComponent(Name = "PayPalStandardProPayment")]
    public class PayPalStandardProPaymentViewComponent : NopViewComponent
    {
        /// <summary>
        /// 获取视图名称
        /// </summary>
        /// <param name="viewname">要获取的视图名称</param>
        /// <returns></returns>
        protected string GetViewName(string viewname)
        {
            // The name is joined as given, so the caller passes it without the extension; for
            // example, "X" becomes ~/Plugins/Payments.PayPalStandardPro/Views/X.cshtml.
            return "~/Plugins/Payments.PayPalStandardPro/Views/" + viewname + ".cshtml";
        }

        /// <summary>
        /// 调用视图组件方法
        /// </summary>
        /// <returns>视图组件结果</returns>
        public IViewComponentResult Invoke()
        {
            //创建实例
            var model = new PaymentInfoModel();

            //返回视图组件结果
            return View(GetViewName(PayPalDefaults.PAYMENT_INFO_VIEW), model);
        }
    }
}
