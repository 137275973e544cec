// Stand-in for the store host's Nop.Services.Localization (resources in NopStandInData.LocaleResources) and Nop.Services.Extensions (enum select lists).
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.StandIn;

namespace Nop.Services.Localization
{
    public partial interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    /// <summary>
    /// Resources by name (case-insensitive) for the working language. The stand-in has one language, Id 1
    /// (NopStandInData keeps no languages), so a null languageId means language 1 when adding and every language when deleting.
    /// </summary>
    public partial class LocalizationService : ILocalizationService
    {
        public const int WorkingLanguageId = 1;

        private readonly NopStandInData _data;

        public LocalizationService(NopStandInData data)
        {
            _data = data;
        }

        public Task<string> GetResourceAsync(string resourceKey)
        {
            //as the host: the key is trimmed and lower-cased, and a missing resource gives the key back
            resourceKey = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();

            var resource = FindResource(resourceKey, WorkingLanguageId);

            // A missing resource is not logged here. The host writes a warning through its logger
            // before giving the key back.
            return Task.FromResult(string.IsNullOrEmpty(resource?.ResourceValue) ? resourceKey : resource.ResourceValue);
        }

        public Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("An Enumeration type is required.", nameof(enumValue));

            //resource "Enums.{full type name}.{value}", else the value's name split into words
            var resourceName = $"Enums.{typeof(TEnum)}.{enumValue}";
            var resource = FindResource(resourceName, languageId ?? WorkingLanguageId);

            return Task.FromResult(string.IsNullOrEmpty(resource?.ResourceValue)
                ? CommonHelper.ConvertEnum(enumValue.ToString())
                : resource.ResourceValue);
        }

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var targetLanguageId = languageId ?? WorkingLanguageId;

            foreach (var (name, value) in resources)
            {
                var resource = FindResource(name, targetLanguageId);

                if (resource != null)
                    resource.ResourceValue = value;
                else
                    _data.Insert(new LocaleStringResource { LanguageId = targetLanguageId, ResourceName = name, ResourceValue = value });
            }

            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            _data.Delete<LocaleStringResource>(r => (!languageId.HasValue || r.LanguageId == languageId.Value) &&
                r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.InvariantCultureIgnoreCase));

            return Task.CompletedTask;
        }

        protected LocaleStringResource FindResource(string resourceName, int languageId)
        {
            return _data.FirstOrDefault<LocaleStringResource>(r => r.LanguageId == languageId &&
                string.Equals(r.ResourceName, resourceName, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Nop.Services
{
    public static partial class Extensions
    {
        /// <summary>The enum's values as a select list (value = the number, text = the localized name), with the current value selected</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true, int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("An Enumeration type is required.", nameof(enumObj));

            var localizationService = EngineContext.Current?.Resolve<ILocalizationService>();

            var values = new List<SelectListItem>();
            foreach (TEnum enumValue in Enum.GetValues(typeof(TEnum)))
            {
                var id = Convert.ToInt32(enumValue);
                if (valuesToExclude?.Contains(id) == true)
                    continue;

                var name = useLocalization && localizationService != null
                    ? await localizationService.GetLocalizedEnumAsync(enumValue)
                    : CommonHelper.ConvertEnum(enumValue.ToString());

                values.Add(new SelectListItem { Value = id.ToString(), Text = name });
            }

            object selectedValue = markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null;

            return new SelectList(values, nameof(SelectListItem.Value), nameof(SelectListItem.Text), selectedValue);
        }
    }
}
