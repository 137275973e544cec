using System;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Represents countries handled apart
    /// </summary>
    public enum LegacyCountry
    {
        Germany,
        France,
        UnitedKingdom
    }

    /// <summary>
    /// Represents extensions of <see cref="LegacyCountry"/>
    /// </summary>
    public static class LegacyCountryExtensions
    {
        /// <summary>
        /// Checks whether a two-letter ISO country code (as kept by the store) is the country
        /// </summary>
        public static bool EqualsToNopName(this LegacyCountry country, string countryCode)
        {
            var code = country switch
            {
                LegacyCountry.Germany => "DE",
                LegacyCountry.France => "FR",
                _ => "GB"
            };

            return code.Equals(countryCode, StringComparison.OrdinalIgnoreCase);
        }
    }
}
