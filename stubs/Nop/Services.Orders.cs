// Stand-in for the store host's Nop.Services.Orders (data side): orders, items, notes, recurring payments, shopping cart and cart totals over NopStandInData.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Payments;
using Nop.Services.Tax;
using Nop.StandIn;

namespace Nop.Services.Orders
{
    public partial class AppliedGiftCard { } // only a tuple element type: the stand-in has no gift cards

    public partial class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public Order PlacedOrder { get; set; }
    }

    public partial interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);
        Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);
        Task UpdateOrderAsync(Order order);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task<IPagedList<RecurringPayment>> SearchRecurringPaymentsAsync(int storeId = 0, int customerId = 0, int initialOrderId = 0, OrderStatus? initialOrderStatus = null, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);
        Task<IList<RecurringPaymentHistory>> GetRecurringPaymentHistoryAsync(RecurringPayment recurringPayment);
        Task InsertRecurringPaymentHistoryAsync(RecurringPaymentHistory recurringPaymentHistory);
    }

    public partial class OrderService : IOrderService
    {
        private readonly NopStandInData _data;

        public OrderService(NopStandInData data)
        {
            _data = data;
        }

        public Task<Order> GetOrderByIdAsync(int orderId)
        {
            return Task.FromResult(_data.GetById<Order>(orderId));
        }

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid)
        {
            if (orderGuid == Guid.Empty)
                return Task.FromResult<Order>(null);

            return Task.FromResult(_data.FirstOrDefault<Order>(o => o.OrderGuid == orderGuid));
        }

        public Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber)
        {
            if (string.IsNullOrEmpty(customOrderNumber))
                return Task.FromResult<Order>(null);

            return Task.FromResult(_data.FirstOrDefault<Order>(o => o.CustomOrderNumber == customOrderNumber));
        }

        public Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds)
        {
            if (orderIds == null || orderIds.Length == 0)
                return Task.FromResult<IList<Order>>(new List<Order>());

            //in the order of the ids, as the host returns them
            var orders = _data.Where<Order>(o => orderIds.Contains(o.Id));

            return Task.FromResult<IList<Order>>(orderIds.Select(id => orders.FirstOrDefault(o => o.Id == id)).Where(o => o != null).ToList());
        }

        public Task UpdateOrderAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            _data.Update(order);

            return Task.CompletedTask;
        }

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0)
        {
            // Only isShipEnabled filters the items here, and isNotReturnable and vendorId are
            // ignored. nopCommerce also filters on the product's NotReturnable flag and, for a
            // positive vendorId, on the product's vendor.
            var items = _data.Where<OrderItem>(oi => oi.OrderId == orderId);

            if (isShipEnabled.HasValue)
                items = items.Where(oi => (_data.GetById<Product>(oi.ProductId)?.IsShipEnabled ?? false) == isShipEnabled.Value).ToList();

            return Task.FromResult<IList<OrderItem>>(items);
        }

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            ArgumentNullException.ThrowIfNull(orderNote);
            _data.Insert(orderNote);

            return Task.CompletedTask;
        }

        public Task<IPagedList<RecurringPayment>> SearchRecurringPaymentsAsync(int storeId = 0, int customerId = 0, int initialOrderId = 0, OrderStatus? initialOrderStatus = null, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false)
        {
            var recurringPayments = _data.Where<RecurringPayment>(rp => !rp.Deleted && (showHidden || rp.IsActive) &&
                    (initialOrderId == 0 || rp.InitialOrderId == initialOrderId))
                .Where(rp =>
                {
                    var initialOrder = _data.GetById<Order>(rp.InitialOrderId);

                    return initialOrder != null &&
                        (storeId == 0 || initialOrder.StoreId == storeId) &&
                        (customerId == 0 || initialOrder.CustomerId == customerId) &&
                        (!initialOrderStatus.HasValue || initialOrder.OrderStatus == initialOrderStatus.Value);
                })
                .OrderBy(rp => rp.StartDateUtc).ThenBy(rp => rp.Id)
                .ToList();

            return Task.FromResult<IPagedList<RecurringPayment>>(new PagedList<RecurringPayment>(recurringPayments, pageIndex, pageSize));
        }

        public Task<IList<RecurringPaymentHistory>> GetRecurringPaymentHistoryAsync(RecurringPayment recurringPayment)
        {
            ArgumentNullException.ThrowIfNull(recurringPayment);

            return Task.FromResult<IList<RecurringPaymentHistory>>(_data.Where<RecurringPaymentHistory>(h => h.RecurringPaymentId == recurringPayment.Id)
                .OrderBy(h => h.CreatedOnUtc).ThenBy(h => h.Id).ToList());
        }

        public Task InsertRecurringPaymentHistoryAsync(RecurringPaymentHistory recurringPaymentHistory)
        {
            ArgumentNullException.ThrowIfNull(recurringPaymentHistory);
            _data.Insert(recurringPaymentHistory);

            return Task.CompletedTask;
        }
    }

    public partial interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0, int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null);
        Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
        Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart);
        Task<(string error, int cycleLength, RecurringProductCyclePeriod cyclePeriod, int totalCycles)> GetRecurringCycleInfoAsync(IList<ShoppingCartItem> shoppingCart);
        Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
        Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes);
        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId, string attributesXml, decimal customerEnteredPrice,
            DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0,
            bool getStandardWarnings = true, bool getAttributesWarnings = true, bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true, bool getRentalWarnings = true);
    }

    /// <summary>Cart items per customer, type and store; the unit price is the product's price (no discounts, attributes or tier prices)</summary>
    public partial class ShoppingCartService : IShoppingCartService
    {
        private readonly NopStandInData _data;
        private readonly IProductService _productService;

        public ShoppingCartService(NopStandInData data, IProductService productService)
        {
            _data = data;
            _productService = productService;
        }

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0, int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null)
        {
            ArgumentNullException.ThrowIfNull(customer);

            var items = _data.Where<ShoppingCartItem>(sci => sci.CustomerId == customer.Id &&
                (!shoppingCartType.HasValue || sci.ShoppingCartType == shoppingCartType.Value) &&
                (storeId == 0 || sci.StoreId == storeId) &&
                (!productId.HasValue || sci.ProductId == productId.Value) &&
                (!createdFromUtc.HasValue || sci.CreatedOnUtc >= createdFromUtc.Value) &&
                (!createdToUtc.HasValue || sci.CreatedOnUtc <= createdToUtc.Value));

            return Task.FromResult<IList<ShoppingCartItem>>(items.OrderBy(sci => sci.Id).ToList());
        }

        public async Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1)
        {
            ArgumentNullException.ThrowIfNull(customer);
            ArgumentNullException.ThrowIfNull(product);

            var cart = await GetShoppingCartAsync(customer, shoppingCartType, storeId);
            var existing = cart.FirstOrDefault(sci => sci.ProductId == product.Id);
            var newQuantity = (existing?.Quantity ?? 0) + quantity;

            var warnings = await GetShoppingCartItemWarningsAsync(customer, shoppingCartType, product, storeId, string.Empty, decimal.Zero,
                quantity: newQuantity, shoppingCartItemId: existing?.Id ?? 0);
            if (warnings.Any())
                return warnings;

            if (existing != null)
            {
                existing.Quantity = newQuantity;
                existing.UpdatedOnUtc = DateTime.UtcNow;
            }
            else
            {
                var now = DateTime.UtcNow;
                _data.Insert(new ShoppingCartItem
                {
                    CustomerId = customer.Id,
                    ProductId = product.Id,
                    StoreId = storeId,
                    ShoppingCartType = shoppingCartType,
                    Quantity = quantity,
                    AttributesXml = string.Empty,
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                });
            }

            return warnings;
        }

        public async Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
        {
            foreach (var sci in shoppingCart)
                if ((await _productService.GetProductByIdAsync(sci.ProductId))?.IsShipEnabled == true)
                    return true;

            return false;
        }

        public async Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart)
        {
            foreach (var sci in shoppingCart)
                if ((await _productService.GetProductByIdAsync(sci.ProductId))?.IsRecurring == true)
                    return true;

            return false;
        }

        public async Task<(string error, int cycleLength, RecurringProductCyclePeriod cyclePeriod, int totalCycles)> GetRecurringCycleInfoAsync(IList<ShoppingCartItem> shoppingCart)
        {
            const string conflictError = "Your cart has auto-ship (recurring) items with conflicting shipment schedules. Only one auto-ship schedule is allowed per order.";

            int? cycleLength = null;
            RecurringProductCyclePeriod? cyclePeriod = null;
            int? totalCycles = null;

            foreach (var sci in shoppingCart)
            {
                var product = await _productService.GetProductByIdAsync(sci.ProductId)
                    ?? throw new NopException($"No product found with the specified ID: {sci.ProductId}");

                if (!product.IsRecurring)
                    continue;

                //all recurring products of a cart must share one cycle
                if ((cycleLength.HasValue && cycleLength.Value != product.RecurringCycleLength) ||
                    (cyclePeriod.HasValue && cyclePeriod.Value != product.RecurringCyclePeriod) ||
                    (totalCycles.HasValue && totalCycles.Value != product.RecurringTotalCycles))
                    return (conflictError, 0, default, 0);

                cycleLength = product.RecurringCycleLength;
                cyclePeriod = product.RecurringCyclePeriod;
                totalCycles = product.RecurringTotalCycles;
            }

            return cycleLength.HasValue
                ? (string.Empty, cycleLength.Value, cyclePeriod.Value, totalCycles.Value)
                : (string.Empty, 0, default, 0);
        }

        public async Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts)
        {
            ArgumentNullException.ThrowIfNull(shoppingCartItem);

            var product = await _productService.GetProductByIdAsync(shoppingCartItem.ProductId)
                ?? throw new NopException($"No product found with the specified ID: {shoppingCartItem.ProductId}");

            // includeDiscounts is ignored, and the price is always the product's stored Price.
            // nopCommerce instead computes the final price from attribute adjustments, tier prices
            // and customer-entered prices, and from discounts when includeDiscounts is true.
            return (product.Price, decimal.Zero, new List<Discount>());
        }

        public async Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes)
        {
            // checkoutAttributesXml and validateCheckoutAttributes are ignored here, whereas
            // nopCommerce validates the checkout attributes when asked. The messages are also
            // fixed English text rather than nopCommerce's localized resources.
            var warnings = new List<string>();

            if (!shoppingCart.Any())
            {
                warnings.Add("Your Shopping Cart is empty!");
                return warnings;
            }

            var hasStandardProducts = false;
            var hasRecurringProducts = false;

            foreach (var sci in shoppingCart)
            {
                var product = await _productService.GetProductByIdAsync(sci.ProductId);
                if (product == null)
                {
                    warnings.Add($"No product found with the specified ID: {sci.ProductId}");
                    return warnings;
                }

                if (product.IsRecurring)
                    hasRecurringProducts = true;
                else
                    hasStandardProducts = true;
            }

            //don't mix standard and recurring products
            if (hasStandardProducts && hasRecurringProducts)
                warnings.Add("Your cart has standard and auto-ship (recurring) items. Only auto-ship items are allowed.");

            //recurring cart validation
            if (hasRecurringProducts)
            {
                var (cyclesError, _, _, _) = await GetRecurringCycleInfoAsync(shoppingCart);
                if (!string.IsNullOrEmpty(cyclesError))
                    warnings.Add(cyclesError);
            }

            return warnings;
        }

        public Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId, string attributesXml, decimal customerEnteredPrice,
            DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0,
            bool getStandardWarnings = true, bool getAttributesWarnings = true, bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true, bool getRentalWarnings = true)
        {
            ArgumentNullException.ThrowIfNull(product);

            var warnings = new List<string>();

            //the stand-in's products have no attributes, gift cards, required products or rentals: only the standard warnings apply
            if (getStandardWarnings)
            {
                if (product.Deleted)
                {
                    warnings.Add("Product is deleted");
                    return Task.FromResult<IList<string>>(warnings);
                }

                if (!product.Published)
                    warnings.Add("Product is not published");

                if (quantity <= 0)
                    warnings.Add("Quantity should be positive");
            }

            return Task.FromResult<IList<string>>(warnings);
        }
    }

    public partial interface IOrderTotalCalculationService
    {
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
        Task<(decimal? shippingTotal, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
        Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true);
        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
        Task<(decimal discountAmountInclTax, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
    }

    /// <summary>
    /// Cart totals: subtotal = Σ unit price × quantity (tax from ITaxService), shipping = NopStandInData.ShippingRate when the cart
    /// requires shipping, tax on the subtotal, payment fee of the customer's selected payment method, total = subtotal excl. tax
    /// + shipping + tax + fee. No discounts, gift cards or reward points.
    /// </summary>
    public partial class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly NopStandInData _data;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IProductService _productService;
        private readonly ICustomerService _customerService;
        private readonly ITaxService _taxService;
        private readonly IPaymentService _paymentService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IStoreContext _storeContext;
        private readonly ShoppingCartSettings _shoppingCartSettings;

        public OrderTotalCalculationService(NopStandInData data,
            IShoppingCartService shoppingCartService,
            IProductService productService,
            ICustomerService customerService,
            ITaxService taxService,
            IPaymentService paymentService,
            IGenericAttributeService genericAttributeService,
            IStoreContext storeContext,
            ShoppingCartSettings shoppingCartSettings)
        {
            _data = data;
            _shoppingCartService = shoppingCartService;
            _productService = productService;
            _customerService = customerService;
            _taxService = taxService;
            _paymentService = paymentService;
            _genericAttributeService = genericAttributeService;
            _storeContext = storeContext;
            _shoppingCartSettings = shoppingCartSettings;
        }

        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (!usePercentage || fee <= decimal.Zero)
                return fee;

            var (_, _, subTotalWithoutDiscount, _, _) = await GetShoppingCartSubTotalAsync(cart, true);

            return Round(subTotalWithoutDiscount * fee / 100);
        }

        public async Task<(decimal? shippingTotal, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            //shipping is not taxed by the stand-in
            if (!await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
                return (decimal.Zero, decimal.Zero, new List<Discount>());

            // includingTax is ignored, and the rate is the single ShippingRate value from
            // NopStandInData with a zero tax rate. nopCommerce instead asks the active shipping
            // rate providers for the amount and can tax it.
            return (RoundIfSet(_data.ShippingRate), decimal.Zero, new List<Discount>());
        }

        public async Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true)
        {
            //only the products are taxed: shipping and payment fees are not
            var (_, _, _, _, taxRates) = await GetShoppingCartSubTotalAsync(cart, false);

            return (RoundIfSet(taxRates.Values.Sum()), taxRates);
        }

        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var (_, _, subTotalExclTax, _, _) = await GetShoppingCartSubTotalAsync(cart, false);
            var (shippingTotal, _, _) = await GetShoppingCartShippingTotalAsync(cart, false);
            var (taxTotal, _) = await GetTaxTotalAsync(cart, usePaymentMethodAdditionalFee);

            var paymentFee = decimal.Zero;
            if (usePaymentMethodAdditionalFee)
                paymentFee = await GetSelectedPaymentMethodFeeAsync(cart);

            var total = subTotalExclTax + (shippingTotal ?? decimal.Zero) + taxTotal + paymentFee;
            if (total < decimal.Zero)
                total = decimal.Zero;

            // useRewardPoints is ignored, and the total here is never null. nopCommerce returns a
            // null total when the shipping total cannot be computed.
            return (Round(total), decimal.Zero, new List<Discount>(), new List<AppliedGiftCard>(), 0, decimal.Zero);
        }

        public async Task<(decimal discountAmountInclTax, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            var taxRates = new SortedDictionary<decimal, decimal>();
            var subTotalExclTax = decimal.Zero;
            var subTotalInclTax = decimal.Zero;

            if (!cart.Any())
                return (decimal.Zero, new List<Discount>(), decimal.Zero, decimal.Zero, taxRates);

            var customer = await _customerService.GetCustomerByIdAsync(cart[0].CustomerId);

            foreach (var sci in cart)
            {
                var product = await _productService.GetProductByIdAsync(sci.ProductId);
                var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(sci, true);
                var itemSubTotal = RoundIfSet(unitPrice * sci.Quantity);

                var (itemExclTax, taxRate) = await _taxService.GetProductPriceAsync(product, itemSubTotal, false, customer);
                var (itemInclTax, _) = await _taxService.GetProductPriceAsync(product, itemSubTotal, true, customer);
                subTotalExclTax += itemExclTax;
                subTotalInclTax += itemInclTax;

                var itemTax = itemInclTax - itemExclTax;
                if (taxRate > decimal.Zero && itemTax > decimal.Zero)
                    taxRates[taxRate] = (taxRates.TryGetValue(taxRate, out var sum) ? sum : decimal.Zero) + itemTax;
            }

            var subTotal = RoundIfSet(includingTax ? subTotalInclTax : subTotalExclTax);

            return (decimal.Zero, new List<Discount>(), subTotal, subTotal, taxRates);
        }

        /// <summary>The fee of the payment method the cart's customer selected (generic attribute of the current store)</summary>
        protected async Task<decimal> GetSelectedPaymentMethodFeeAsync(IList<ShoppingCartItem> cart)
        {
            if (!cart.Any())
                return decimal.Zero;

            var customer = await _customerService.GetCustomerByIdAsync(cart[0].CustomerId);
            if (customer == null)
                return decimal.Zero;

            var store = await _storeContext.GetCurrentStoreAsync();
            var paymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(customer,
                NopCustomerDefaults.SelectedPaymentMethodAttribute, store?.Id ?? 0);

            var fee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
            var (feeExclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(fee, false, customer);

            return feeExclTax;
        }

        protected decimal RoundIfSet(decimal value)
        {
            return _shoppingCartSettings.RoundPricesDuringCalculation ? Round(value) : value;
        }

        protected static decimal Round(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
