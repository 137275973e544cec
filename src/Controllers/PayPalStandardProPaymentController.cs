using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers;

/// <summary>
/// Payment controller
/// </summary>
public partial class PayPalStandardProPaymentController : BasePaymentController
{
    #region Fields

    private readonly ICustomerService _customerService;
    private readonly IAddressService _addressService;
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ILocalizationService _localizationService;
    private readonly IPayPalService _paypalService;

    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ICurrencyService _currencyService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IProductService _productService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly ILogger _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;

    private readonly PayPalStandardProPaymentSettings _paypalPaymentSettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    private readonly AddressSettings _addressSettings;
    private readonly CustomerSettings _customerSettings;
    private readonly OrderSettings _orderSettings;
    private readonly CommonSettings _commonSettings;
    private readonly TestDataPlugin _testDataPlugin;

    private bool _showDebugInfo = false;
    private readonly ZENDATRALogger _fnslogger;

    #endregion

    #region Ctor

    public PayPalStandardProPaymentController(ICustomerService customerService,
        IAddressService addressService,
        IOrderService orderService,
        IOrderProcessingService orderProcessingService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ILocalizationService localizationService,
        IPayPalService paypalService,

        IGenericAttributeService genericAttributeService,
        ICurrencyService currencyService,
        IShoppingCartService shoppingCartService,
        IProductService productService,
        IPriceFormatter priceFormatter,
        IWorkContext workContext,
        IStoreContext storeContext,
        ILogger logger,
        IHttpContextAccessor httpContextAccessor,

        PayPalStandardProPaymentSettings paypalPaymentSettings,
        ShoppingCartSettings shoppingCartSettings,
        AddressSettings addressSettings,
        CustomerSettings customerSettings,
        OrderSettings orderSettings,
        CommonSettings commonSettings,
        TestDataPlugin vsn,

        ZENDATRALogger zendatraLogger)
    {
        _customerService = customerService;
        _addressService = addressService;
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _localizationService = localizationService;
        _paypalService = paypalService;

        _genericAttributeService = genericAttributeService;
        _currencyService = currencyService;
        _shoppingCartService = shoppingCartService;
        _productService = productService;
        _priceFormatter = priceFormatter;
        _workContext = workContext;
        _storeContext = storeContext;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;

        _paypalPaymentSettings = paypalPaymentSettings;
        _shoppingCartSettings = shoppingCartSettings;
        _addressSettings = addressSettings;
        _customerSettings = customerSettings;
        _orderSettings = orderSettings;
        _commonSettings = commonSettings;
        _testDataPlugin = vsn;

        _showDebugInfo = _paypalPaymentSettings.showDebugInfo;

        _fnslogger = zendatraLogger;
    }
    #endregion

    #region Methods

    #region Utilities

    private async Task ExtrLog(string message)
    {
        await _fnslogger.Info($"[{PayPalHelper.GetClassAndMethodName()}] " + message);
    }

    protected string GetViewName(string viewname)
    {
        return PayPalHelper.PaymentPluginSystemName + "/Views/" + viewname + ".cshtml";
    }

    private async Task<decimal?> GetProductAmountCalculationSummaryAsync(IList<ShoppingCartItem> shoppingCart)
    {
        decimal productAmountCalculation = 0;
        foreach (var item in shoppingCart)
        {
            var itemProduct = await _productService.GetProductByIdAsync(item.ProductId);
            decimal itemProductPrice;
            itemProductPrice = itemProduct.OldPrice > (decimal)0.00 ? itemProduct.OldPrice : itemProduct.Price;

            productAmountCalculation = productAmountCalculation + (item.Quantity * itemProductPrice);
        }

        return Math.Round(productAmountCalculation, 2);
    }

    private async Task<decimal?> GetTaxAmountCalculationAsync(IList<ShoppingCartItem> shoppingCart)
    {
        decimal productAmountCalculation = 0;
        foreach (var item in shoppingCart)
        {
            var itemProduct = await _productService.GetProductByIdAsync(item.ProductId);
            decimal itemProductPrice;
            itemProductPrice = itemProduct.OldPrice > (decimal)0.00 ? itemProduct.OldPrice : itemProduct.Price;

            if (itemProduct.IsTaxExempt)
            {
                productAmountCalculation = productAmountCalculation + (item.Quantity * itemProductPrice);
            }
        }

        return Math.Round(productAmountCalculation, 2);
    }

    /// <summary>
    /// Get address
    /// </summary>
    /// <param name="addressId1">Address identifier</param>
    /// <param name="addressId2">Address identifier</param>
    /// <returns>Address model</returns>
    private async Task<Address> GetAddressAsync(int? addressId1, int? addressId2)
    {
        Address address;

        if (addressId1.HasValue)
        {
            address = await _addressService.GetAddressByIdAsync(addressId1.Value);

            if (address != null)
                return address;
        }

        if (addressId2.HasValue)
        {
            address = await _addressService.GetAddressByIdAsync(addressId2.Value);

            if (address != null)
                return address;
        }

        return null;
    }

    private async Task<string> PreparePaymentDataToForm(IList<ShoppingCartItem> cart)
    {
        // establishing protocol, host, port, path and url address
        string UrlStr;
        if (string.IsNullOrWhiteSpace(_paypalPaymentSettings.url) || _paypalPaymentSettings.url.Equals(global::d.a("Ʌ", 61156)))
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            UrlStr = store.Url.TrimEnd('/') + Url.RouteUrl(PayPalStandardProPaymentDefaults.PaymentInfoRouteName);
        }
        else
        {
            UrlStr = _paypalPaymentSettings.url;
        }

        var post_cdue = await _genericAttributeService.GetAttributeAsync<string>(await _workContext.GetCurrentCustomerAsync(), PayPalHelper.AMOUNT_CDUE);

        #region CreatePayment

        if (post_cdue == null)
        {
            return global::d.a("ɸ", 58685);
        }

        var InvoiceNumber = Guid.NewGuid().ToString("N");

        // Verifica se todos os itens do carrinho são virtuais
        bool allItemsVirtual = !await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);

        // Busca a moeda pelo código configurado
        var currency = await _currencyService.GetCurrencyByCodeAsync(_paypalPaymentSettings.CurrencyCode);

        if (currency is null)
        {
            return "Moeda selecionada inválida";
        }

        // CreateOrder (post)
        var transactionInfo = await ProcessTransactionAsync(InvoiceNumber, allItemsVirtual == false || await _customerService.IsRegisteredAsync(await _workContext.GetCurrentCustomerAsync()));

        if (transactionInfo.error_msg.Length > 0)
        {
            return global::d.a("ι", 60309) + transactionInfo.error_msg;
        }

        var response_json_2 = transactionInfo.resp_txt;

        var responseObject_erro_api = new
        {
            status = transactionInfo.status,
            debug_id = transactionInfo.debug_id,
            details = transactionInfo.details,
            message = response_json_2,
        };

        return responseObject_erro_api.ToString()!;

        #endregion
    }

    private PayPalConfirmModel PrepareConfirmOrderModel(IList<ShoppingCartItem> cart)
    {
        var model = new PayPalConfirmModel
        {
            TermsOfServiceOnOrderConfirmPage = _orderSettings.TermsOfServiceOnOrderConfirmPage,
            TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks,
        };

        return model;
    }

    private IActionResult ErrorMessage(ErrorMessageModel model)
    {
        return View(GetViewName(global::d.a("ϴ", 60501)), model);
    }

    private async Task<IActionResult> ReportError(string errorMessage, Exception exc = null)
    {
        if (exc is not null)
            await _logger.ErrorAsync(errorMessage, exc);

        var errormodel = new ErrorMessageModel
        {
            InlineErrorMessage = errorMessage
        };

        return ErrorMessage(errormodel);
    }
    #endregion

    #region Common

    private async Task<bool> ValidateIpnHttpPostAsync(string requestBody)
    {
        return await Task.FromResult(true);
    }

    [HttpPost]
    public async Task<IActionResult> WebhookEventsHandler()
    {
        // Lê o corpo da requisição
        using var reader = new StreamReader(Request.Body);
        string requestBody = await reader.ReadToEndAsync();

        await ExtrLog(requestBody);

        var hasValidSignature = await this.ValidateIpnHttpPostAsync
            (requestBody
                    ?? throw new Exception(global::d.a("͌", 60860))
                );

        if (hasValidSignature) // requestBody Aceite E Confirmacao
        {
            var transactionInfo = await ProcessTransactionAsync(requestBody);

            if(transactionInfo.error_msg.Length > 0)
            {
                return await ReportError(global::d.a("ɥ", 61046) + transactionInfo.error_msg);
            }
        }

        // Respostas Padrão PayPal
        return Ok(
                $"{{" +
                $"\"responseObject\":\"TypeString\"," +
                $"\"responseStatus\":{true.ToString().ToLowerInvariant()}," +
                $"\"requestStatus\":0" +
                $"}}"
            );
    }

    #endregion

    #endregion
}
