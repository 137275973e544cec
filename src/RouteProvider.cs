/*
 * Maps five fixed-path controller routes, all handled by the PayPalStandardProPayment controller.
 * One is the webhook endpoint, under a "Plugins/" prefix. The other four are the confirm and
 * cancel endpoints for orders and for recurring payments. Each route has a unique name.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    public class RouteProvider : IRouteProvider
    {
        /// <summary>
        /// None of the patterns has a route parameter, so each action gets its input from the query
        /// string or request body and never from the path.
        /// </summary>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            //webhook
            endpointRouteBuilder.MapControllerRoute("MelveVo.Plugin.Payments.PayPalStandardPro.Webhook",
                 "Plugins/paymentpaypalstandardpro/Webhook/",
                 new { controller = "PayPalStandardProPayment", action = "Webhook" }
                );

            endpointRouteBuilder.MapControllerRoute("MelveVo.Plugin.Payments.PayPalStandardPro.ConfirmOrder",
               "paymentpaypalstandardpro/confirmorder/",
               new { controller = "PayPalStandardProPayment", action = "ConfirmOrder" }
            );

            endpointRouteBuilder.MapControllerRoute("MelveVo.Plugin.Payments.PayPalStandardPro.CancelOrder",
                "paymentpaypalstandardpro/cancelorder/",
                new { controller = "PayPalStandardProPayment", action = "CancelOrder" }
            );

            endpointRouteBuilder.MapControllerRoute("MelveVo.Plugin.Payments.PayPalStandardPro.ConfirmRecurringPayment",
                "paymentpaypalstandardpro/confirmrecurringpayment/",
                new { controller = "PayPalStandardProPayment", action = "ConfirmRecurringPayment" }
            );

            endpointRouteBuilder.MapControllerRoute("MelveVo.Plugin.Payments.PayPalStandardPro.CancelRecurringPayment",
                "paymentpaypalstandardpro/cancelrecurringpayment/",
                new { controller = "PayPalStandardProPayment", action = "CancelRecurringPayment" }
            );
        }
        /// <summary>
        /// nopCommerce registers route providers in descending priority, so -100 adds these routes
        /// after providers with a higher value.
        /// </summary>
        public int Priority => -100;
    }
}
