// Stand-in for the store host's smaller Nop.Services parts: plug-in descriptor and base, logger, notifications, events, permissions, and namespaces the plug-in only imports.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.StandIn;

namespace Nop.Services.Plugins
{
    /// <summary>What the host reads from a plug-in's plugin.json, plus the loaded assembly</summary>
    public partial class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public IList<string> SupportedVersions { get; set; } = new List<string>();
        public string Author { get; set; }
        public int DisplayOrder { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }

        [JsonIgnore]
        public System.Reflection.Assembly ReferencedAssembly { get; set; }

        [JsonIgnore]
        public Type PluginType { get; set; }

        public static PluginDescriptor GetPluginDescriptorFromText(string text)
        {
            return string.IsNullOrEmpty(text) ? new PluginDescriptor() : JsonConvert.DeserializeObject<PluginDescriptor>(text);
        }
    }

    public partial interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract partial class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Logging
{
    public partial interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
    }

    /// <summary>Writes log records into NopStandInData.Logs</summary>
    public partial class DefaultLogger : ILogger
    {
        private readonly NopStandInData _data;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public DefaultLogger(NopStandInData data, IHttpContextAccessor httpContextAccessor)
        {
            _data = data;
            _httpContextAccessor = httpContextAccessor;
        }

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
        {
            return InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);
        }

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null)
        {
            return InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? string.Empty, customer);
        }

        /// <summary>
        /// This stub stores every record as given. The host first drops messages that match the
        /// common settings' ignore word list, and its records also carry the client IP address and
        /// referrer URL.
        /// </summary>
        public virtual Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;

            var log = _data.Insert(new Log
            {
                LogLevel = logLevel,
                ShortMessage = shortMessage,
                FullMessage = fullMessage,
                CustomerId = customer?.Id,
                PageUrl = request == null ? string.Empty : $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{request.QueryString}",
                CreatedOnUtc = DateTime.UtcNow
            });

            return Task.FromResult(log);
        }
    }
}

namespace Nop.Services.Messages
{
    public partial interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    public enum NotifyType { Success, Error, Warning }

    public partial class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; }
    }

    public static partial class NopMessageDefaults
    {
        public static string NotificationListKey => "NotificationList";
    }

    /// <summary>Keeps the notifications as the host does: a JSON list of NotifyData in TempData["NotificationList"] of the current request</summary>
    public partial class NotificationService : INotificationService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        public void SuccessNotification(string message, bool encode = true)
        {
            PrepareTempData(NotifyType.Success, message, encode);
        }

        public void ErrorNotification(string message, bool encode = true)
        {
            PrepareTempData(NotifyType.Error, message, encode);
        }

        protected virtual void PrepareTempData(NotifyType type, string message, bool encode = true)
        {
            var context = _httpContextAccessor.HttpContext;
            // Without a request, the stub drops the message. The host passes the null context to
            // the temp-data factory, which throws ArgumentNullException.
            if (context == null)
                return;

            var tempData = _tempDataDictionaryFactory.GetTempData(context);

            var messages = tempData.TryGetValue(NopMessageDefaults.NotificationListKey, out var stored) && stored != null
                ? JsonConvert.DeserializeObject<IList<NotifyData>>(stored.ToString())
                : new List<NotifyData>();

            messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });

            tempData[NopMessageDefaults.NotificationListKey] = JsonConvert.SerializeObject(messages);
        }
    }
}

namespace Nop.Services.Events
{
    public partial interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public partial interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Hands the event to every IConsumer&lt;TEvent&gt; registered in DI; a failing consumer is logged and the others still run</summary>
    public partial class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    // If the logger itself throws, the exception escapes here and stops the
                    // remaining consumers. The host wraps this logging in its own try/catch and
                    // swallows such failures.
                    var logger = _serviceProvider.GetService<Logging.ILogger>();
                    if (logger != null)
                        await logger.ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}

namespace Nop.Services.Security
{
    public partial class StandardPermission
    {
        public partial class Configuration
        {
            public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
        }
    }
}

// namespaces the plug-in imports without using their types
namespace Nop.Services.Discounts { public partial interface IDiscountService { } }
namespace Nop.Services.Finance { internal static class NamespaceMarker { } } // not a host namespace, but imported by PayPalService.CreatePayment.cs
namespace Nop.Services.Helpers { public partial interface IDateTimeHelper { } }
namespace Nop.Services.Html { public partial interface IHtmlFormatter { } }
namespace Nop.Services.Shipping { public partial interface IShippingService { } }
