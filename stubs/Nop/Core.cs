// Stand-in for the store host's Nop.Core: base entity, paged list, helpers, web helper, work and store context over the in-memory data.
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.StandIn;

namespace Nop.Core
{
    public abstract partial class BaseEntity
    {
        public int Id { get; set; }
    }

    public partial interface IPagedList<T> : IList<T> { }

    public partial class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize)
        {
            pageSize = Math.Max(pageSize, 1);
            TotalCount = source.Count;
            TotalPages = TotalCount / pageSize + (TotalCount % pageSize > 0 ? 1 : 0);
            PageIndex = pageIndex;
            PageSize = pageSize;
            AddRange(source.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int TotalPages { get; }
    }

    public partial class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    public partial class CommonHelper
    {
        //local part: dot-separated atoms; domain: dot-separated labels (letters, digits, inner hyphens) and a top-level label of letters
        private static readonly Regex _emailRegex = new(
            @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]{2,63}$",
            RegexOptions.Compiled);

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
                return false;

            email = email.Trim();

            return email.Length <= 254 && _emailRegex.IsMatch(email);
        }

        /// <summary>Converts a value to the destination type (invariant culture, type converters as the host does)</summary>
        public static object To(object value, Type destinationType)
        {
            if (value == null)
                return null;

            var sourceType = value.GetType();
            if (destinationType.IsAssignableFrom(sourceType))
                return value;

            var underlyingType = Nullable.GetUnderlyingType(destinationType) ?? destinationType;

            var destinationConverter = TypeDescriptor.GetConverter(underlyingType);
            if (destinationConverter.CanConvertFrom(sourceType))
                return destinationConverter.ConvertFrom(null, CultureInfo.InvariantCulture, value);

            var sourceConverter = TypeDescriptor.GetConverter(sourceType);
            if (sourceConverter.CanConvertTo(underlyingType))
                return sourceConverter.ConvertTo(null, CultureInfo.InvariantCulture, value, underlyingType);

            if (underlyingType.IsEnum && value is int intValue)
                return Enum.ToObject(underlyingType, intValue);

            return Convert.ChangeType(value, underlyingType, CultureInfo.InvariantCulture);
        }

        public static T To<T>(object value)
        {
            return (T)To(value, typeof(T));
        }

        /// <summary>Splits a camel-cased enum name into words ("AuthorizeAndCapture" → "Authorize And Capture")</summary>
        public static string ConvertEnum(string str)
        {
            if (string.IsNullOrEmpty(str))
                return string.Empty;

            var result = string.Empty;
            foreach (var c in str)
                if (c.ToString() != c.ToString().ToLowerInvariant())
                    result += " " + c;
                else
                    result += c;

            return result.TrimStart();
        }
    }

    public partial interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
    }

    public partial interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Currency> GetWorkingCurrencyAsync();
    }

    public partial interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>Store location from the current store's URL</summary>
    public partial class WebHelper : IWebHelper
    {
        private readonly IStoreContext _storeContext;

        public WebHelper(IStoreContext storeContext)
        {
            _storeContext = storeContext;
        }

        /// <summary>
        /// Builds the location only from the current store's URL: useSsl true turns http into
        /// https, and null or false keeps the URL's scheme. The host instead builds it from the
        /// request's host and path base, takes null to mean the current connection's security, and
        /// uses the store URL only when there is no host.
        /// </summary>
        public string GetStoreLocation(bool? useSsl = null)
        {
            var store = _storeContext.GetCurrentStoreAsync().Result;
            var location = store?.Url?.Trim() ?? string.Empty;

            if (useSsl == true && location.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                location = "https://" + location["http://".Length..];

            if (!location.EndsWith('/'))
                location += "/";

            return location;
        }
    }

    /// <summary>Current store and admin store scope, from NopStandInData</summary>
    public partial class WebStoreContext : IStoreContext
    {
        private readonly NopStandInData _data;

        public WebStoreContext(NopStandInData data)
        {
            _data = data;
        }

        public Task<Store> GetCurrentStoreAsync()
        {
            // Gives null when there are no stores, where the host throws. The host also first
            // looks for the store whose hosts match the request host, and only then falls back to
            // the first store.
            var store = _data.GetById<Store>(_data.CurrentStoreId) ?? _data.FirstOrDefault<Store>(_ => true);

            return Task.FromResult(store);
        }

        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            //as the host: with fewer than two stores there is no store scope
            if (_data.Count<Store>() < 2)
                return Task.FromResult(0);

            var storeId = _data.ActiveStoreScopeConfiguration;

            return Task.FromResult(storeId > 0 && _data.GetById<Store>(storeId) != null ? storeId : 0);
        }
    }

    /// <summary>Current customer and working currency, from NopStandInData</summary>
    public partial class WebWorkContext : IWorkContext
    {
        private readonly NopStandInData _data;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;

        public WebWorkContext(NopStandInData data,
            IGenericAttributeService genericAttributeService,
            ISettingService settingService,
            IStoreContext storeContext)
        {
            _data = data;
            _genericAttributeService = genericAttributeService;
            _settingService = settingService;
            _storeContext = storeContext;
        }

        public Task<Customer> GetCurrentCustomerAsync()
        {
            var customer = _data.GetById<Customer>(_data.CurrentCustomerId);

            if (customer == null)
            {
                //as the host: a visitor without a customer record becomes a new guest
                customer = _data.Insert(new Customer
                {
                    CustomerGuid = Guid.NewGuid(),
                    Active = true,
                    CreatedOnUtc = DateTime.UtcNow
                });
                _data.CurrentCustomerId = customer.Id;
            }

            return Task.FromResult(customer);
        }

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();

            //the customer's chosen currency
            var currencyId = await _genericAttributeService.GetAttributeAsync<int>(customer, NopCustomerDefaults.CurrencyIdAttribute, store?.Id ?? 0);
            var currency = _data.GetById<Currency>(currencyId);
            if (currency != null && currency.Published)
                return currency;

            //else the primary store currency
            var currencySettings = await _settingService.LoadSettingAsync<CurrencySettings>(store?.Id ?? 0);
            currency = _data.GetById<Currency>(currencySettings.PrimaryStoreCurrencyId);

            return currency ?? _data.FirstOrDefault<Currency>(c => c.Published);
        }
    }
}

namespace Nop.Core.Configuration
{
    public partial interface ISettings { }
}
