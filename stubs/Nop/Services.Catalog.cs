// Stand-in for the store host's Nop.Services.Catalog, Nop.Services.Attributes and Nop.Services.Tax: products, price rounding and formatting, attribute parsing, tax.
using System.Globalization;
using System.Xml;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.StandIn;

namespace Nop.Services.Catalog
{
    public partial interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }

    public partial class ProductService : IProductService
    {
        private readonly NopStandInData _data;

        public ProductService(NopStandInData data)
        {
            _data = data;
        }

        public Task<Product> GetProductByIdAsync(int productId)
        {
            return Task.FromResult(_data.GetById<Product>(productId));
        }
    }

    public partial interface IProductAttributeParser
    {
        Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml, bool ignoreNonCombinableAttributes = true);
    }

    /// <summary>The stand-in keeps no product attributes, so no attribute combination is ever found (the product's own SKU applies)</summary>
    public partial class ProductAttributeParser : IProductAttributeParser
    {
        public Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml, bool ignoreNonCombinableAttributes = true)
        {
            ArgumentNullException.ThrowIfNull(product);

            return Task.FromResult<ProductAttributeCombination>(null);
        }
    }

    public partial interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    public partial class PriceCalculationService : IPriceCalculationService
    {
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null)
        {
            // Ignores the currency argument and always rounds to two places, midpoints away from
            // zero (2.345 gives 2.35). The host rounds by the currency's rounding type.
            return Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
        }
    }

    public partial interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
    }

    /// <summary>Formats an amount (already in the working currency) with that currency's format, locale or code</summary>
    public partial class PriceFormatter : IPriceFormatter
    {
        private readonly IWorkContext _workContext;
        private readonly TaxSettings _taxSettings;

        public PriceFormatter(IWorkContext workContext, TaxSettings taxSettings)
        {
            _workContext = workContext;
            _taxSettings = taxSettings;
        }

        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
        {
            var currency = await _workContext.GetWorkingCurrencyAsync();
            price = Math.Round(price, 2, MidpointRounding.AwayFromZero);

            string result;
            if (!showCurrency || currency == null)
                result = price.ToString("N", CultureInfo.InvariantCulture);
            else if (!string.IsNullOrEmpty(currency.CustomFormatting))
                result = price.ToString(currency.CustomFormatting, CultureInfo.InvariantCulture);
            else if (!string.IsNullOrEmpty(currency.DisplayLocale))
                result = price.ToString("C", new CultureInfo(currency.DisplayLocale));
            else
                result = $"{price.ToString("N", CultureInfo.InvariantCulture)} ({currency.CurrencyCode})";

            //prices are entered excluding tax
            if (showTax && _taxSettings.DisplayTaxSuffix)
                result = $"{result} excl tax";

            return result;
        }
    }
}

namespace Nop.Services.Attributes
{
    public partial interface IAttributeParser<TAttribute, TAttributeValue>
    {
        IAsyncEnumerable<(TAttribute attribute, IAsyncEnumerable<TAttributeValue> values)> ParseAttributeValues(string attributesXml, int attributeId = 0);
    }

    /// <summary>
    /// Reads the host's checkout-attribute XML (&lt;Attributes&gt;&lt;CheckoutAttribute ID=".."&gt;&lt;CheckoutAttributeValue&gt;&lt;Value&gt;..).
    /// The stand-in keeps no checkout attributes, so every id it finds is unknown and the sequence is empty.
    /// </summary>
    public partial class CheckoutAttributeParser : IAttributeParser<CheckoutAttribute, CheckoutAttributeValue>
    {
        public async IAsyncEnumerable<(CheckoutAttribute attribute, IAsyncEnumerable<CheckoutAttributeValue> values)> ParseAttributeValues(string attributesXml, int attributeId = 0)
        {
            if (string.IsNullOrEmpty(attributesXml))
                yield break;

            var xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(attributesXml);
            }
            catch (XmlException)
            {
                yield break;
            }

            foreach (XmlElement node in xmlDoc.SelectNodes("//Attributes/CheckoutAttribute")!)
            {
                if (!int.TryParse(node.GetAttribute("ID"), out var id) || (attributeId > 0 && id != attributeId))
                    continue;

                var attribute = await FindAttributeAsync(id);
                if (attribute == null)
                    continue;

                yield return (attribute, AsyncEnumerable.Empty<CheckoutAttributeValue>());
            }
        }

        protected virtual Task<CheckoutAttribute> FindAttributeAsync(int id)
        {
            //no checkout attributes in the stand-in's data
            return Task.FromResult<CheckoutAttribute>(null);
        }
    }
}

namespace Nop.Services.Tax
{
    public partial interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetCheckoutAttributePriceAsync(CheckoutAttribute ca, CheckoutAttributeValue cav, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
    }

    /// <summary>One tax rate, NopStandInData.TaxRatePercent, on products and checkout attributes; prices are entered excluding tax; payment fees are not taxable</summary>
    public partial class TaxService : ITaxService
    {
        private readonly NopStandInData _data;

        public TaxService(NopStandInData data)
        {
            _data = data;
        }

        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
        {
            // The customer argument is ignored. The host also gives a zero rate to a tax-exempt
            // customer and gets the rate from the active tax provider rather than from one fixed
            // percentage.
            var taxRate = product?.IsTaxExempt == true ? decimal.Zero : _data.TaxRatePercent;

            return Task.FromResult((includingTax ? AddTax(price, taxRate) : price, taxRate));
        }

        public Task<(decimal price, decimal taxRate)> GetCheckoutAttributePriceAsync(CheckoutAttribute ca, CheckoutAttributeValue cav, bool includingTax, Customer customer)
        {
            ArgumentNullException.ThrowIfNull(cav);

            var price = cav.PriceAdjustment;
            var taxRate = ca?.IsTaxExempt == true ? decimal.Zero : _data.TaxRatePercent;

            return Task.FromResult((includingTax ? AddTax(price, taxRate) : price, taxRate));
        }

        public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer)
        {
            return Task.FromResult((price, decimal.Zero));
        }

        protected static decimal AddTax(decimal price, decimal taxRate)
        {
            return price + price * taxRate / 100;
        }
    }
}
