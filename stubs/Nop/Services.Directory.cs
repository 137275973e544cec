// Stand-in for the store host's Nop.Services.Directory and Nop.Services.Stores: currencies (with conversion), countries, states and stores over NopStandInData.
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.StandIn;

namespace Nop.Services.Directory
{
    public partial interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    /// <summary>Currencies; a currency's Rate is its exchange rate, so conversion is amount × target rate / source rate</summary>
    public partial class CurrencyService : ICurrencyService
    {
        private readonly NopStandInData _data;
        private readonly CurrencySettings _currencySettings;

        public CurrencyService(NopStandInData data, CurrencySettings currencySettings)
        {
            _data = data;
            _currencySettings = currencySettings;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId)
        {
            return Task.FromResult(_data.GetById<Currency>(currencyId));
        }

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
        {
            if (string.IsNullOrEmpty(currencyCode))
                return Task.FromResult<Currency>(null);

            return Task.FromResult(_data.FirstOrDefault<Currency>(c => string.Equals(c.CurrencyCode, currencyCode, StringComparison.InvariantCultureIgnoreCase)));
        }

        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            ArgumentNullException.ThrowIfNull(targetCurrency);

            var primaryStoreCurrency = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
                ?? throw new Nop.Core.NopException("Primary store currency cannot be loaded");

            return ConvertCurrency(amount, primaryStoreCurrency, targetCurrency);
        }

        public static decimal ConvertCurrency(decimal amount, Currency sourceCurrency, Currency targetCurrency)
        {
            if (sourceCurrency.Id == targetCurrency.Id || amount == decimal.Zero)
                return amount;

            if (sourceCurrency.Rate == decimal.Zero)
                throw new Nop.Core.NopException($"Exchange rate not found for currency [{sourceCurrency.Name}]");

            // The host converts in two steps through the primary exchange-rate currency, dividing
            // by the source rate and then multiplying by the target rate. This stub skips that
            // currency and multiplies first. With rates 1.25 and 0.8, 10 gives 10 × 0.8 / 1.25 =
            // 6.4 either way, but the last decimal places can differ.
            return amount * targetCurrency.Rate / sourceCurrency.Rate;
        }
    }

    public partial interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
    }

    public partial class CountryService : ICountryService
    {
        private readonly NopStandInData _data;

        public CountryService(NopStandInData data)
        {
            _data = data;
        }

        public Task<Country> GetCountryByIdAsync(int countryId)
        {
            return Task.FromResult(_data.GetById<Country>(countryId));
        }
    }

    public partial interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
    }

    public partial class StateProvinceService : IStateProvinceService
    {
        private readonly NopStandInData _data;

        public StateProvinceService(NopStandInData data)
        {
            _data = data;
        }

        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId)
        {
            return Task.FromResult(_data.GetById<StateProvince>(stateProvinceId));
        }
    }
}

namespace Nop.Services.Stores
{
    public partial interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public partial class StoreService : IStoreService
    {
        private readonly NopStandInData _data;

        public StoreService(NopStandInData data)
        {
            _data = data;
        }

        public Task<Store> GetStoreByIdAsync(int storeId)
        {
            return Task.FromResult(_data.GetById<Store>(storeId));
        }
    }
}
