/*
 * Payment controller that keeps its injected services and settings and offers private helpers for
 * checkout. Two helpers walk the cart and fetch each product by id to total quantity times base
 * price: one over every item, one over tax-exempt items only. Other helpers pick an address from
 * two optional ids, build the confirm-page model from order and common settings, check a posted
 * order GUID against one stored per customer and store, and send the shopper back to the payment
 * info step.
 */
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

    /// <summary>
    /// Settings objects are injected as whole instances, so any change made to them elsewhere shows
    /// up when fields are read, except the debug flag, which is copied once.
    /// </summary>
    private readonly PayPalStandardProPaymentSettings _paypalPaymentSettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    private readonly AddressSettings _addressSettings;
    private readonly CustomerSettings _customerSettings;
    private readonly OrderSettings _orderSettings;
    private readonly CommonSettings _commonSettings;
    private readonly TestDataPlugin _testDataPlugin;

    /// <summary>
    /// Not readonly, but the constructor is the only place that assigns it.
    /// </summary>
    private bool _showDebugInfo = false;
    private readonly ZENDATRALogger _zendatraLogger;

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

        // The flag is copied at construction, so a settings change made later is not seen by this
        // controller instance.
        _showDebugInfo = _paypalPaymentSettings.showDebugInfo;

        _zendatraLogger = zendatraLogger;
    }
    #endregion

    #region Methods

    #region Utilities

    /// <summary>
    /// Uses the catalog price of each product, not the cart item's own price, so discounts,
    /// attribute adjustments and tier prices are not part of this sum.
    /// </summary>
    private async Task<decimal?> GetProductAmountCalculationSummaryAsync(IList<ShoppingCartItem> shoppingCart)
    {
        decimal productAmountCalculation = 0;
        // An empty cart skips the loop and returns 0.
        foreach (var item in shoppingCart)
        {
            var itemProduct = await _productService.GetProductByIdAsync(item.ProductId);
            var itemProductPrice = itemProduct.Price;

            // Example: one line of quantity 3 at 4.50 and one of quantity 1 at 2.00 gives 13.50 +
            // 2.00 = 15.50.
            productAmountCalculation = productAmountCalculation + (item.Quantity * itemProductPrice);
        }

        // Math.Round on a decimal rounds half to even by default, so 10.005 becomes 10.00 while
        // 10.015 becomes 10.02.
        return Math.Round(productAmountCalculation, 2);
    }

    /// <summary>
    /// Same walk as the product summary, but only products flagged tax-exempt add to the total.
    /// </summary>
    private async Task<decimal?> GetTaxAmountCalculationAsync(IList<ShoppingCartItem> shoppingCart)
    {
        decimal productAmountCalculation = 0;
        foreach (var item in shoppingCart)
        {
            var itemProduct = await _productService.GetProductByIdAsync(item.ProductId);
            var itemProductPrice = itemProduct.Price;

            // Items that are not tax-exempt add nothing, so a cart with no exempt products returns
            // 0.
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

        // The first id wins when it resolves to an address.
        if (addressId1.HasValue)
        {
            address = await _addressService.GetAddressByIdAsync(addressId1.Value);

            if (address != null)
                return address;
        }

        // Reached when the first id is null or finds no address, for example (null, 7) returns
        // address 7.
        if (addressId2.HasValue)
        {
            address = await _addressService.GetAddressByIdAsync(addressId2.Value);

            if (address != null)
                return address;
        }

        // Null when both ids are missing or neither resolves, so callers must handle a null
        // address.
        return null;
    }

    /// <summary>
    /// The model carries only the two terms-of-service display flags and takes nothing from the
    /// cart passed in.
    /// </summary>
    private PayPalConfirmModel PrepareConfirmOrderModel(IList<ShoppingCartItem> cart)
    {
        var model = new PayPalConfirmModel
        {
            TermsOfServiceOnOrderConfirmPage = _orderSettings.TermsOfServiceOnOrderConfirmPage,
            TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks,
        };

        return model;
    }

    private async Task<bool> IsOrderGuidValidAsync(Customer customer, int storeId, Guid orderGuid)
    {
        // The GUID is kept as a string generic attribute keyed by customer and store, so a value
        // saved under one store does not validate in another.
        var savedOrderGuid = await _genericAttributeService.GetAttributeAsync<string>(customer, PaypalHelper.OrderGuidAttribute, storeId);
        // False when no value is stored or it does not parse as a GUID, so a missing or damaged
        // attribute fails the check.
        return Guid.TryParse(savedOrderGuid, out var guid) && guid == orderGuid;
    }

    /// <summary>
    /// Wrapped in a completed task so the redirect can be returned where an async action result is
    /// expected.
    /// </summary>
    private Task<IActionResult> ConfirmOrderRedirectToPaymentInfoPage()
    {
        return Task.FromResult<IActionResult>(RedirectToRoute("CheckoutPaymentInfo"));
    }
    #endregion

    #endregion
}
