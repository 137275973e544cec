// Stand-in for the store host's Nop.Web.Framework and Nop.Web models: base controllers and view component, MVC attributes, route provider contract, model and event types.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework
{
    public static partial class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract partial class NopViewComponent : ViewComponent { }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract partial class BaseController : Controller { }

    public abstract partial class BasePaymentController : BaseController { }

    /// <summary>Selects the action only for a POST whose form has one of the given (submit button) keys with a value</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public partial class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;

            var form = request.Form;

            return _submitButtonNames.Any(buttonName =>
                form.Keys.Any(key => key.Equals(buttonName, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(form[key])));
        }
    }
}

namespace Nop.Web.Framework.Filters { internal static class NamespaceMarker { } } // imported only (not a host namespace)
namespace Nop.Web.Framework.Infrastructure { public static partial class PublicWidgetZones { } }
namespace Nop.Web.Framework.Infrastructure.Extensions { internal static class NamespaceMarker { } } // imported only

namespace Nop.Web.Framework.Models
{
    public partial record BaseNopModel { }

    public partial interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Permission check on admin actions. The stand-in rebuilds no sign-in or customer roles, so every request is permitted;
    /// the attribute stays so the actions keep the host's shape.
    /// </summary>
    public sealed partial class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
        {
            Arguments = new object[] { permissionSystemName };
        }

        private class CheckPermissionFilter : IAsyncAuthorizationFilter
        {
            public CheckPermissionFilter(string permissionSystemName) { }

            public Task OnAuthorizationAsync(AuthorizationFilterContext context) => Task.CompletedTask;
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name of a model property: the resource key (the view may localize it)</summary>
    public sealed partial class NopResourceDisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) { }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public partial interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

// model namespaces the plug-in imports
namespace Nop.Web.Models.Checkout { public partial record CheckoutPaymentInfoModel : Nop.Web.Framework.Models.BaseNopModel { } }
namespace Nop.Web.Models.Common { public partial record AddressModel : Nop.Web.Framework.Models.BaseNopModel { } }
namespace Nop.Web.Models.Order { public partial record OrderDetailsModel : Nop.Web.Framework.Models.BaseNopModel { } }
namespace Nop.Web.Areas.Admin.Models.Orders { public partial record OrderModel : Nop.Web.Framework.Models.BaseNopModel { } }

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Nop.Web.Framework.AreaNames.ADMIN)]
    public abstract partial class BaseAdminController : Nop.Web.Framework.Controllers.BaseController { }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel { Pass, Recommendation, CopyrightRemovalKey, Warning, Fail }

    public partial record SystemWarningModel : Nop.Web.Framework.Models.BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published when the admin builds its system warnings; consumers add theirs</summary>
    public partial class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
