/*
 * ExampleSetup holds the app address, the addresses of the PayPal and licence servers, and fixed
 * API credentials. It also installs or uninstalls the payment plug-in through IPaymentMethod,
 * keeping the host's InstalledPlugins set in step. ExampleStartup runs as a hosted service: it
 * starts both servers, seeds stores, currencies, addresses, a customer and products, saves the
 * currency settings, then installs the plug-in inside a service scope. Installing fills only the
 * empty plug-in settings with these addresses and credentials, so values already saved are kept.
 * StopAsync disposes whichever servers were started.
 */
using LicenceStandIn;
using MelveVo.Plugin.Payments.PayPalStandardPro;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Payments;
using Nop.StandIn;
using PayPalStandIn;

namespace Example
{
    /// <summary>Addresses of the app and the stand-ins, and the API credentials the PayPal stand-in accepts</summary>
    public class ExampleSetup
    {
        /// <summary>
        /// The app uses this address when no urls setting is configured.
        /// </summary>
        public const string DefaultUrl = "http://127.0.0.1:5080";
        /// <summary>
        /// The PayPal server is started with this same pair, and install copies the pair into empty
        /// settings, so the two must match.
        /// </summary>
        public const string ClientId = "example-client-id";
        public const string ClientSecret = "example-client-secret";
        /// <summary>
        /// This must equal the plug-in descriptor's SystemName, because PaymentMethod and the
        /// InstalledPlugins set both key on it.
        /// </summary>
        public const string SystemName = "Payments.PayPalStandardPro"; //plugin.json

        /// <summary>
        /// These addresses are set once, before the instance is registered as a singleton.
        /// </summary>
        public string StoreUrl { get; set; }
        public string PayPalUrl { get; set; }
        public string LicenceUrl { get; set; }

        /// <summary>The plug-in as the host installs it (InstallAsync), then pointed at the stand-ins</summary>
        public async Task InstallPluginAsync(IServiceProvider services)
        {
            var data = services.GetRequiredService<NopStandInData>();
            // The plug-in's own install runs first. Adding the name to the set is what makes the
            // pages treat the plug-in as installed.
            await PaymentMethod(services).InstallAsync();
            data.InstalledPlugins.Add(SystemName);

            var settingService = services.GetRequiredService<ISettingService>();
            // The settings are loaded after InstallAsync, so anything it saved is seen, and only
            // empty values are filled in below.
            var settings = await settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>();
            if (string.IsNullOrEmpty(settings.PayPalApiUrl))
                settings.PayPalApiUrl = PayPalUrl;
            if (string.IsNullOrEmpty(settings.LicenseServerUrl))
                settings.LicenseServerUrl = LicenceUrl;
            if (string.IsNullOrEmpty(settings.ClientId))
                settings.ClientId = ClientId;
            if (string.IsNullOrEmpty(settings.ClientSecret))
                settings.ClientSecret = ClientSecret;
            await settingService.SaveSettingAsync(settings);
        }

        public async Task UninstallPluginAsync(IServiceProvider services)
        {
            // The plug-in's uninstall runs before the name leaves the set, which hides the payment
            // method from the pages.
            await PaymentMethod(services).UninstallAsync();
            services.GetRequiredService<NopStandInData>().InstalledPlugins.Remove(SystemName);
        }

        /// <summary>
        /// First throws when no registered payment method has this system name.
        /// </summary>
        public static IPaymentMethod PaymentMethod(IServiceProvider services) =>
            services.GetServices<IPaymentMethod>().First(m => m.PluginDescriptor.SystemName == SystemName);
    }

    /// <summary>On start: the stand-ins on loopback, the store's data, the plug-in installed; on stop: the stand-ins stopped</summary>
    public class ExampleStartup : IHostedService
    {
        private readonly IServiceProvider _services;
        private readonly ExampleSetup _setup;
        /// <summary>
        /// Both servers stay null until StartAsync assigns them, which is why StopAsync checks for
        /// null.
        /// </summary>
        private PayPalStandInServer _payPal;
        private LicenceStandInServer _licence;

        public ExampleStartup(IServiceProvider services, ExampleSetup setup)
        {
            _services = services;
            _setup = setup;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // The servers are started before seeding and installing, so they are listening when
            // the plug-in is installed.
            _payPal = await PayPalStandInServer.StartAsync(_setup.PayPalUrl, ExampleSetup.ClientId, ExampleSetup.ClientSecret);
            _licence = await LicenceStandInServer.StartAsync(_setup.LicenceUrl);

            var data = _services.GetRequiredService<NopStandInData>();
            // The first store becomes the current store.
            data.CurrentStoreId = data.Insert(new Store { Name = "Example store", Url = _setup.StoreUrl }).Id;
            //a second store, so that the admin can configure per store (store scope)
            data.Insert(new Store { Name = "Second store", Url = _setup.StoreUrl + "second/" });

            // USD has rate 1 and is saved below as the primary currency. EUR's 0.92 is relative to
            // it.
            var usd = data.Insert(new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1, DisplayLocale = "en-US" });
            data.Insert(new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 0.92m, DisplayLocale = "de-DE" });
            var us = data.Insert(new Country { Name = "United States", TwoLetterIsoCode = "US", ThreeLetterIsoCode = "USA" });
            var ny = data.Insert(new StateProvince { CountryId = us.Id, Name = "New York", Abbreviation = "NY" });
            // The local function is called twice, so the billing and shipping addresses are
            // separate records with identical content.
            Address NewAddress() => data.Insert(new Address
            {
                FirstName = "John", LastName = "Smith", Email = "john.smith@example.com", CountryId = us.Id, StateProvinceId = ny.Id,
                City = "New York", Address1 = "21 West 52nd Street", ZipPostalCode = "10021", PhoneNumber = "12345678", CreatedOnUtc = DateTime.UtcNow
            });
            // The seeded customer becomes the current customer, which cart, order and account
            // lookups key on.
            data.CurrentCustomerId = data.Insert(new Customer
            {
                CustomerGuid = Guid.NewGuid(), Username = "john.smith@example.com", Email = "john.smith@example.com", FirstName = "John", LastName = "Smith",
                CreatedOnUtc = DateTime.UtcNow, BillingAddressId = NewAddress().Id, ShippingAddressId = NewAddress().Id
            }).Id;

            data.Insert(new Product { Name = "Paper book", Sku = "BOOK-1", Price = 25m, IsShipEnabled = true });
            data.Insert(new Product { Name = "E-book", Sku = "EBOOK-1", Price = 9.99m });
            data.Insert(new Product { Name = "Coffee mug", Sku = "MUG-1", Price = 12.50m, IsShipEnabled = true });
            // The magazine recurs every 1 month for 12 cycles.
            data.Insert(new Product
            {
                Name = "Magazine subscription (monthly, 12 issues)", Sku = "MAG-12", Price = 4.99m,
                IsRecurring = true, RecurringCycleLength = 1, RecurringCyclePeriod = RecurringProductCyclePeriod.Months, RecurringTotalCycles = 12
            });
            // A flat shipping rate of 5 and a tax rate of 0 percent are set on the data object.
            data.ShippingRate = 5m;
            data.TaxRatePercent = 0m;

            // A scope is needed because this runs outside any request, and it is disposed when
            // StartAsync ends.
            using var scope = _services.CreateScope();
            // The primary currency is saved before the plug-in is installed.
            await scope.ServiceProvider.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = usd.Id });
            await _setup.InstallPluginAsync(scope.ServiceProvider);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Each server is disposed only if it was created, so stopping after a failed start
            // does not throw here.
            if (_payPal != null)
                await _payPal.DisposeAsync();
            if (_licence != null)
                await _licence.DisposeAsync();
        }
    }
}
