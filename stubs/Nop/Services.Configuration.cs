// Stand-in for the store host's Nop.Services.Configuration: settings per store, kept as strings in NopStandInData.Settings.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.StandIn;

namespace Nop.Services.Configuration
{
    public partial interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    public static partial class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    /// <summary>
    /// Settings as the host keeps them: one record per "typename.propertyname" (lower case) and store; a store's value
    /// wins over the shared one (store 0). Values are strings, converted by the property's type (invariant culture,
    /// enums by name, List&lt;string&gt; comma-separated).
    /// </summary>
    public partial class SettingService : ISettingService
    {
        private readonly NopStandInData _data;

        public SettingService(NopStandInData data)
        {
            _data = data;
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            return (T)await LoadSettingAsync(typeof(T), storeId);
        }

        public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);

            foreach (var prop in GetProperties(type))
            {
                var value = GetSettingValue(SettingKey(type, prop.Name), storeId, loadSharedValueIfNotFound: true);
                if (value == null)
                    continue;

                if (!TryConvertFromString(value, prop.PropertyType, out var converted))
                    continue;

                prop.SetValue(settings, converted);
            }

            return Task.FromResult((ISettings)settings);
        }

        /// <summary>
        /// Unlike the host, this writes every readable and writable property, including ones whose
        /// type has no converter from string, which the host skips. It also leaves out the host's
        /// cache clearing after the write.
        /// </summary>
        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var prop in GetProperties(typeof(T)))
                SetSetting(SettingKey(typeof(T), prop.Name), ConvertToString(prop.GetValue(settings), prop.PropertyType), storeId);

            return Task.CompletedTask;
        }

        /// <summary>
        /// clearCache is ignored here. In the host, true clears the settings cache after the write;
        /// this stub has no cache to clear.
        /// </summary>
        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            var prop = GetProperty(keySelector);
            SetSetting(SettingKey(typeof(T), prop.Name), ConvertToString(prop.GetValue(settings), prop.PropertyType), storeId);

            return Task.CompletedTask;
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (storeId > 0)
            {
                //the store no longer overrides the setting: remove its own value
                var key = SettingKey(typeof(T), GetProperty(keySelector).Name);
                _data.Delete<Setting>(s => s.StoreId == storeId && string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
            }
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var key = SettingKey(typeof(T), GetProperty(keySelector).Name);

            return Task.FromResult(GetSettingValue(key, storeId, loadSharedValueIfNotFound: false) != null);
        }

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = GetProperties(typeof(T)).Select(p => SettingKey(typeof(T), p.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _data.Delete<Setting>(s => keys.Contains(s.Name));

            return Task.CompletedTask;
        }

        public Task ClearCacheAsync()
        {
            //nothing is cached: settings are read from the in-memory data each time
            return Task.CompletedTask;
        }

        protected static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.CanRead && p.CanWrite);
        }

        protected static string SettingKey(Type type, string propertyName)
        {
            return $"{type.Name}.{propertyName}".ToLowerInvariant();
        }

        protected static PropertyInfo GetProperty<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
        {
            var member = keySelector.Body as MemberExpression
                ?? (keySelector.Body as UnaryExpression)?.Operand as MemberExpression;

            if (member?.Member is not PropertyInfo propInfo)
                throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.");

            return propInfo;
        }

        protected string GetSettingValue(string key, int storeId, bool loadSharedValueIfNotFound)
        {
            var setting = _data.FirstOrDefault<Setting>(s => s.StoreId == storeId && string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));

            if (setting == null && storeId > 0 && loadSharedValueIfNotFound)
                setting = _data.FirstOrDefault<Setting>(s => s.StoreId == 0 && string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));

            return setting?.Value;
        }

        protected void SetSetting(string key, string value, int storeId)
        {
            var setting = _data.FirstOrDefault<Setting>(s => s.StoreId == storeId && string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));

            if (setting != null)
                setting.Value = value;
            else
                _data.Insert(new Setting { Name = key, Value = value, StoreId = storeId });
        }

        protected static string ConvertToString(object value, Type type)
        {
            if (value is IEnumerable<string> list)
                return string.Join(",", list);

            return TypeDescriptor.GetConverter(type).ConvertToInvariantString(value) ?? string.Empty;
        }

        protected static bool TryConvertFromString(string value, Type type, out object result)
        {
            result = null;

            if (type == typeof(List<string>))
            {
                result = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                return true;
            }

            var converter = TypeDescriptor.GetConverter(type);
            if (!converter.CanConvertFrom(typeof(string)))
                return false;

            //as the host: an empty string is a value only for string properties
            if (string.IsNullOrEmpty(value) && type != typeof(string))
                return false;

            try
            {
                result = converter.ConvertFromString(null, CultureInfo.InvariantCulture, value);
                return true;
            }
            catch (Exception exc) when (exc is FormatException || exc is ArgumentException || exc is NotSupportedException)
            {
                return false;
            }
        }
    }
}
