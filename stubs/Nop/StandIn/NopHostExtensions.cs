// Stand-in for the store host's start-up (its engine, plug-in manager and route publisher): registers the stand-in services and loads the plug-in.
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.StandIn
{
    public static class NopHostExtensions
    {
        /// <summary>
        /// Registers the stand-in host (NopStandInData, services, settings, session, TempData) and the plug-in found in
        /// pluginDirectory (its plugin.json and assembly): its start-ups' services, payment methods, event consumers, route
        /// providers and controllers. Services registered before this call are kept.
        /// </summary>
        /// <returns>The MVC builder (for example to add Razor runtime compilation)</returns>
        public static IMvcBuilder AddNopHost(this IServiceCollection services, IConfiguration configuration, string pluginDirectory)
        {
            services.TryAddSingleton<NopStandInData>();
            services.AddHttpContextAccessor();
            services.AddDistributedMemoryCache();
            services.AddSession(options =>
            {
                options.Cookie.Name = NopHttpDefaults.SessionCookie;
                options.Cookie.HttpOnly = true;
                options.Cookie.IsEssential = true;
            });

            //core
            services.TryAddScoped<IStoreContext, WebStoreContext>();
            services.TryAddScoped<IWorkContext, WebWorkContext>();
            services.TryAddScoped<IWebHelper, WebHelper>();
            services.TryAddSingleton<INopFileProvider>(serviceProvider => new NopFileProvider(serviceProvider.GetService<IWebHostEnvironment>()));
            services.TryAddSingleton<IStaticCacheManager, MemoryCacheManager>();

            //services
            services.TryAddScoped<ISettingService, SettingService>();
            services.TryAddScoped<ILocalizationService, LocalizationService>();
            services.TryAddScoped<ICustomerService, CustomerService>();
            services.TryAddScoped<IAddressService, AddressService>();
            services.TryAddScoped<IGenericAttributeService, GenericAttributeService>();
            services.TryAddScoped<ICurrencyService, CurrencyService>();
            services.TryAddScoped<ICountryService, CountryService>();
            services.TryAddScoped<IStateProvinceService, StateProvinceService>();
            services.TryAddScoped<IStoreService, StoreService>();
            services.TryAddScoped<IProductService, ProductService>();
            services.TryAddScoped<IProductAttributeParser, ProductAttributeParser>();
            services.TryAddScoped<IPriceCalculationService, PriceCalculationService>();
            services.TryAddScoped<IPriceFormatter, PriceFormatter>();
            services.TryAddScoped<IAttributeParser<CheckoutAttribute, CheckoutAttributeValue>, CheckoutAttributeParser>();
            services.TryAddScoped<ITaxService, TaxService>();
            services.TryAddScoped<IOrderService, OrderService>();
            services.TryAddScoped<IShoppingCartService, ShoppingCartService>();
            services.TryAddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.TryAddScoped<IOrderProcessingService, OrderProcessingService>();
            services.TryAddScoped<PaymentService>();
            services.TryAddScoped<IPaymentService>(serviceProvider => serviceProvider.GetRequiredService<PaymentService>());
            services.TryAddScoped<ILogger, DefaultLogger>();
            services.TryAddScoped<INotificationService, NotificationService>();
            services.TryAddScoped<IEventPublisher, EventPublisher>();

            //the plug-in
            var descriptor = PluginDescriptor.GetPluginDescriptorFromText(File.ReadAllText(Path.Combine(pluginDirectory, "plugin.json")));
            var assembly = LoadPluginAssembly(descriptor, pluginDirectory);
            descriptor.ReferencedAssembly = assembly;
            services.AddSingleton(descriptor);

            var pluginTypes = GetTypes(assembly).Where(type => type.IsClass && !type.IsAbstract).ToList();

            //settings: every ISettings class, loaded for the current store as the host does
            var settingsTypes = new[] { typeof(ISettings).Assembly, assembly, Assembly.GetEntryAssembly() }
                .Where(a => a != null).Distinct()
                .SelectMany(GetTypes)
                .Where(type => type.IsClass && !type.IsAbstract && typeof(ISettings).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                .Distinct();
            foreach (var settingsType in settingsTypes)
            {
                services.TryAddScoped(settingsType, serviceProvider =>
                {
                    var storeId = serviceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result?.Id ?? 0;

                    return serviceProvider.GetRequiredService<ISettingService>().LoadSettingAsync(settingsType, storeId).Result;
                });
            }

            //start-ups, by their order
            var startups = pluginTypes.Where(type => typeof(INopStartup).IsAssignableFrom(type))
                .Select(type => (INopStartup)Activator.CreateInstance(type))
                .OrderBy(startup => startup.Order)
                .ToList();
            foreach (var startup in startups)
            {
                startup.ConfigureServices(services, configuration);
                services.AddSingleton(startup);
            }

            //payment methods, with their descriptor
            foreach (var paymentMethodType in pluginTypes.Where(type => typeof(IPaymentMethod).IsAssignableFrom(type)))
            {
                descriptor.PluginType = paymentMethodType;
                // Payment methods become scoped DI services so that PaymentService can find them
                // with GetServices<IPaymentMethod>; the host instead has the plug-in descriptor
                // create the instance without registering it.
                services.AddScoped(paymentMethodType, serviceProvider =>
                {
                    var paymentMethod = (IPaymentMethod)ActivatorUtilities.CreateInstance(serviceProvider, paymentMethodType);
                    paymentMethod.PluginDescriptor = descriptor;

                    return paymentMethod;
                });
                services.AddScoped(serviceProvider => (IPaymentMethod)serviceProvider.GetRequiredService(paymentMethodType));
            }

            //event consumers
            foreach (var consumerType in pluginTypes)
            {
                foreach (var consumerInterface in consumerType.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumerInterface, consumerType);
            }

            //route providers
            foreach (var routeProviderType in pluginTypes.Where(type => typeof(IRouteProvider).IsAssignableFrom(type)))
                services.AddSingleton(typeof(IRouteProvider), routeProviderType);

            //MVC with the plug-in's controllers and view components; JSON property names as declared (the host's Newtonsoft default)
            var mvcBuilder = services.AddControllersWithViews()
                .AddSessionStateTempDataProvider()
                .AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);
            mvcBuilder.ConfigureApplicationPartManager(manager =>
            {
                if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == assembly))
                    manager.ApplicationParts.Add(new AssemblyPart(assembly));
            });

            return mvcBuilder;
        }

        /// <summary>
        /// Sets EngineContext.Current, adds session and routing, runs the plug-in start-ups' Configure, and maps the routes of
        /// every IRouteProvider in DI (highest Priority first), then the area route and the default route.
        /// </summary>
        public static WebApplication UseNopHost(this WebApplication app)
        {
            EngineContext.Current = new NopEngine(app.Services);

            app.UseSession();
            app.UseRouting();

            foreach (var startup in app.Services.GetServices<INopStartup>().OrderBy(startup => startup.Order))
                startup.Configure(app);

            foreach (var routeProvider in app.Services.GetServices<IRouteProvider>().OrderByDescending(routeProvider => routeProvider.Priority))
                routeProvider.RegisterRoutes(app);

            app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}/{id?}");
            app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

            return app;
        }

        /// <summary>The plug-in assembly by the name in plugin.json's FileName: already loaded or resolvable by the app, else the file in the plug-in directory</summary>
        private static Assembly LoadPluginAssembly(PluginDescriptor descriptor, string pluginDirectory)
        {
            if (string.IsNullOrEmpty(descriptor.FileName))
                throw new NopException($"plugin.json in {pluginDirectory} names no FileName");

            var assemblyName = Path.GetFileNameWithoutExtension(descriptor.FileName);

            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName);
            if (assembly != null)
                return assembly;

            try
            {
                return Assembly.Load(new AssemblyName(assemblyName));
            }
            catch (FileNotFoundException)
            {
                return Assembly.LoadFrom(Path.Combine(pluginDirectory, descriptor.FileName));
            }
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exc)
            {
                return exc.Types.Where(type => type != null);
            }
        }
    }
}
