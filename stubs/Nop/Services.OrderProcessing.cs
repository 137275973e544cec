// Stand-in for the store host's Nop.Services.Orders order processing: placing orders through the payment method, paid/capture/refund/void, recurring payments.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Services.Tax;
using Nop.StandIn;

namespace Nop.Services.Orders
{
    public partial interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        Task<IEnumerable<string>> ProcessNextRecurringPaymentAsync(RecurringPayment recurringPayment, ProcessPaymentResult paymentResult = null);
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<IList<string>> CaptureAsync(Order order);
        Task<IList<string>> RefundAsync(Order order);
        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
        Task<IList<string>> VoidAsync(Order order);
        Task<IList<string>> CancelRecurringPaymentAsync(RecurringPayment recurringPayment);
    }

    /// <summary>
    /// Order processing as the host does it, over NopStandInData: the order is built from the customer's cart and paid through
    /// the payment method named in the request; admin operations (capture, refund, void, cancel recurring) call the order's
    /// payment method and store what it returns. Capture/refund/void throw NopException when the order does not allow them (as the host).
    /// </summary>
    public partial class OrderProcessingService : IOrderProcessingService
    {
        private readonly NopStandInData _data;
        private readonly IOrderService _orderService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ICustomerService _customerService;
        private readonly ICurrencyService _currencyService;
        private readonly ITaxService _taxService;
        private readonly IWorkContext _workContext;
        private readonly PaymentService _paymentService;
        private readonly ILogger _logger;
        private readonly OrderSettings _orderSettings;
        private readonly Nop.Core.Domain.Directory.CurrencySettings _currencySettings;

        public OrderProcessingService(NopStandInData data,
            IOrderService orderService,
            IShoppingCartService shoppingCartService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ICustomerService customerService,
            ICurrencyService currencyService,
            ITaxService taxService,
            IWorkContext workContext,
            PaymentService paymentService,
            ILogger logger,
            OrderSettings orderSettings,
            Nop.Core.Domain.Directory.CurrencySettings currencySettings)
        {
            _data = data;
            _orderService = orderService;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _customerService = customerService;
            _currencyService = currencyService;
            _taxService = taxService;
            _workContext = workContext;
            _paymentService = paymentService;
            _logger = logger;
            _orderSettings = orderSettings;
            _currencySettings = currencySettings;
        }

        #region Placing orders

        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            ArgumentNullException.ThrowIfNull(processPaymentRequest);

            var result = new PlaceOrderResult();
            try
            {
                if (processPaymentRequest.OrderGuid == Guid.Empty)
                    throw new NopException("Order GUID is not generated");

                var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId)
                    ?? throw new NopException("Customer is not set");

                if (await _customerService.IsGuestAsync(customer) && !_orderSettings.AnonymousCheckoutAllowed)
                    throw new NopException("Anonymous checkout is not allowed");

                //the cart and its warnings
                var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
                if (!cart.Any())
                    throw new NopException("Cart is empty");

                var warnings = await _shoppingCartService.GetShoppingCartWarningsAsync(cart, string.Empty, false);
                if (warnings.Any())
                    throw new NopException(string.Join(", ", warnings));

                foreach (var sci in cart)
                {
                    var product = _data.GetById<Nop.Core.Domain.Catalog.Product>(sci.ProductId);
                    var itemWarnings = await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer, sci.ShoppingCartType, product, processPaymentRequest.StoreId,
                        sci.AttributesXml, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc, sci.Quantity, false, sci.Id);
                    if (itemWarnings.Any())
                        throw new NopException(string.Join(", ", itemWarnings));
                }

                //minimum amounts
                if (!await ValidateMinOrderSubtotalAmountAsync(cart))
                    throw new NopException($"Minimum order sub-total amount is {_orderSettings.MinOrderSubtotalAmount:0.00}");

                if (!await ValidateMinOrderTotalAmountAsync(cart))
                    throw new NopException($"Minimum order total amount is {_orderSettings.MinOrderTotalAmount:0.00}");

                //addresses
                var billingAddress = _data.GetById<Address>(customer.BillingAddressId ?? 0)
                    ?? throw new NopException("Billing address is not provided");

                var requiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);
                Address shippingAddress = null;
                if (requiresShipping)
                    shippingAddress = _data.GetById<Address>(customer.ShippingAddressId ?? 0)
                        ?? throw new NopException("Shipping address is not provided");

                //totals
                var (_, _, subTotalInclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, true);
                var (_, _, subTotalExclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, false);
                var (shippingTotal, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, false);
                var (taxTotal, _) = await _orderTotalCalculationService.GetTaxTotalAsync(cart);
                var paymentFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, processPaymentRequest.PaymentMethodSystemName);
                // The total here is the tax-exclusive subtotal plus shipping, tax and the payment
                // fee, rounded to two places. Order-total discounts, gift cards and reward points
                // never enter it in this stub, unlike nopCommerce, which takes the order total
                // from its order total calculation.
                var orderTotal = Math.Round(subTotalExclTax + (shippingTotal ?? decimal.Zero) + taxTotal + paymentFee, 2, MidpointRounding.AwayFromZero);
                processPaymentRequest.OrderTotal = orderTotal;

                //recurring cart
                var isRecurringCart = await _shoppingCartService.ShoppingCartIsRecurringAsync(cart);
                if (isRecurringCart)
                {
                    var (cyclesError, cycleLength, cyclePeriod, totalCycles) = await _shoppingCartService.GetRecurringCycleInfoAsync(cart);
                    if (!string.IsNullOrEmpty(cyclesError))
                        throw new NopException(cyclesError);

                    processPaymentRequest.RecurringCycleLength = cycleLength;
                    processPaymentRequest.RecurringCyclePeriod = cyclePeriod;
                    processPaymentRequest.RecurringTotalCycles = totalCycles;
                }

                //payment
                ProcessPaymentResult processPaymentResult;
                var recurringPaymentType = RecurringPaymentType.NotSupported;
                if (orderTotal == decimal.Zero)
                    processPaymentResult = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid };
                else
                {
                    var paymentMethod = _paymentService.LoadPaymentMethodBySystemName(processPaymentRequest.PaymentMethodSystemName)
                        ?? throw new NopException("Payment method couldn't be loaded");

                    if (!_paymentService.IsPaymentMethodActive(paymentMethod))
                        throw new NopException("Payment method is not active");

                    if (isRecurringCart)
                    {
                        recurringPaymentType = paymentMethod.RecurringPaymentType;
                        if (recurringPaymentType == RecurringPaymentType.NotSupported)
                            throw new NopException("Recurring payments are not supported by selected payment method");

                        processPaymentResult = await paymentMethod.ProcessRecurringPaymentAsync(processPaymentRequest);
                    }
                    else
                        processPaymentResult = await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
                }

                if (processPaymentResult == null)
                    throw new NopException("processPaymentResult is not available");

                if (!processPaymentResult.Success)
                {
                    foreach (var paymentError in processPaymentResult.Errors)
                        result.AddError($"Payment error: {paymentError}");

                    return result;
                }

                //the order
                var currency = await _workContext.GetWorkingCurrencyAsync();
                var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

                // The shipping and payment fee amounts are stored with the same value in their
                // incl-tax and excl-tax fields, and shipping is the excl-tax figure. nopCommerce
                // prices each of these separately with and without tax.
                var order = new Order
                {
                    StoreId = processPaymentRequest.StoreId,
                    OrderGuid = processPaymentRequest.OrderGuid,
                    CustomerId = customer.Id,
                    BillingAddressId = _data.Insert(CopyAddress(billingAddress)).Id,
                    ShippingAddressId = shippingAddress == null ? null : _data.Insert(CopyAddress(shippingAddress)).Id,
                    OrderStatus = OrderStatus.Pending,
                    ShippingStatus = requiresShipping ? ShippingStatus.NotYetShipped : ShippingStatus.ShippingNotRequired,
                    PaymentStatus = processPaymentResult.NewPaymentStatus,
                    PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                    CustomerCurrencyCode = currency?.CurrencyCode ?? primaryCurrency?.CurrencyCode,
                    CurrencyRate = currency != null && primaryCurrency != null && primaryCurrency.Rate != decimal.Zero ? currency.Rate / primaryCurrency.Rate : 1,
                    OrderSubtotalInclTax = subTotalInclTax,
                    OrderSubtotalExclTax = subTotalExclTax,
                    OrderShippingInclTax = shippingTotal ?? decimal.Zero,
                    OrderShippingExclTax = shippingTotal ?? decimal.Zero,
                    PaymentMethodAdditionalFeeInclTax = paymentFee,
                    PaymentMethodAdditionalFeeExclTax = paymentFee,
                    OrderTax = taxTotal,
                    OrderTotal = orderTotal,
                    RefundedAmount = decimal.Zero,
                    AuthorizationTransactionId = processPaymentResult.AuthorizationTransactionId,
                    AuthorizationTransactionCode = processPaymentResult.AuthorizationTransactionCode,
                    AuthorizationTransactionResult = processPaymentResult.AuthorizationTransactionResult,
                    CaptureTransactionId = processPaymentResult.CaptureTransactionId,
                    CaptureTransactionResult = processPaymentResult.CaptureTransactionResult,
                    SubscriptionTransactionId = processPaymentResult.SubscriptionTransactionId,
                    CreatedOnUtc = DateTime.UtcNow
                };
                _data.Insert(order);
                // The custom order number is just the order id in this stub, whereas nopCommerce
                // builds it from OrderSettings.CustomOrderNumberMask.
                order.CustomOrderNumber = order.Id.ToString();

                foreach (var sci in cart)
                {
                    var product = _data.GetById<Nop.Core.Domain.Catalog.Product>(sci.ProductId);
                    var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(sci, true);
                    var (unitPriceInclTax, _) = await _taxService.GetProductPriceAsync(product, unitPrice, true, customer);

                    // Order items here carry only product, quantity, prices and attributes XML.
                    // The cart item's rental dates, the discount amount and the attribute
                    // description that nopCommerce records on an order item are not stored.
                    _data.Insert(new OrderItem
                    {
                        OrderItemGuid = Guid.NewGuid(),
                        OrderId = order.Id,
                        ProductId = sci.ProductId,
                        Quantity = sci.Quantity,
                        UnitPriceExclTax = unitPrice,
                        UnitPriceInclTax = unitPriceInclTax,
                        PriceExclTax = unitPrice * sci.Quantity,
                        PriceInclTax = unitPriceInclTax * sci.Quantity,
                        AttributesXml = sci.AttributesXml
                    });
                }

                //recurring payment of a recurring cart
                if (isRecurringCart)
                {
                    var recurringPayment = _data.Insert(new RecurringPayment
                    {
                        CycleLength = processPaymentRequest.RecurringCycleLength,
                        CyclePeriod = processPaymentRequest.RecurringCyclePeriod,
                        TotalCycles = processPaymentRequest.RecurringTotalCycles,
                        StartDateUtc = DateTime.UtcNow,
                        IsActive = true,
                        CreatedOnUtc = DateTime.UtcNow,
                        InitialOrderId = order.Id
                    });

                    //manual recurring payments are recorded now; automatic ones when the payment method reports them
                    if (recurringPaymentType == RecurringPaymentType.Manual)
                        _data.Insert(new RecurringPaymentHistory { RecurringPaymentId = recurringPayment.Id, OrderId = order.Id, CreatedOnUtc = DateTime.UtcNow });
                }

                //clear the cart
                var cartItemIds = cart.Select(sci => sci.Id).ToHashSet();
                _data.Delete<ShoppingCartItem>(sci => cartItemIds.Contains(sci.Id));

                // Placing an order in this stub only adds a note and updates the status. Unlike
                // nopCommerce, it sends no notifications, publishes no order-placed event and
                // leaves stock quantities unchanged.
                await AddOrderNoteAsync(order, "Order placed");
                await CheckOrderStatusAsync(order);

                result.PlacedOrder = order;
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync(exc.Message, exc);
                result.AddError(exc.Message);
            }

            if (result.Success)
                return result;

            //log errors
            var logError = "Error while placing order. " + string.Join(" ", result.Errors.Select((error, index) => $"Error {index + 1}: {error}"));
            var errorCustomer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            await _logger.ErrorAsync(logError, customer: errorCustomer);

            return result;
        }

        public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            ArgumentNullException.ThrowIfNull(cart);

            if (!cart.Any())
                return false;

            var (_, _, subTotalWithoutDiscount, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, false);

            return subTotalWithoutDiscount >= _orderSettings.MinOrderSubtotalAmount;
        }

        public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            ArgumentNullException.ThrowIfNull(cart);

            if (!cart.Any())
                return false;

            if (_orderSettings.MinOrderTotalAmount <= decimal.Zero)
                return true;

            var (shoppingCartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);

            return !shoppingCartTotal.HasValue || shoppingCartTotal.Value >= _orderSettings.MinOrderTotalAmount;
        }

        #endregion

        #region Paid

        public bool CanMarkOrderAsPaid(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            if (order.OrderStatus == OrderStatus.Cancelled)
                return false;

            return order.PaymentStatus != PaymentStatus.Paid &&
                order.PaymentStatus != PaymentStatus.Refunded &&
                order.PaymentStatus != PaymentStatus.Voided;
        }

        public async Task MarkOrderAsPaidAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            if (!CanMarkOrderAsPaid(order))
                throw new NopException("You can't mark this order as paid");

            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await _orderService.UpdateOrderAsync(order);

            await AddOrderNoteAsync(order, "Order has been marked as paid");
            // Only the note and the status check follow marking as paid here. nopCommerce also
            // publishes an order-paid event and sends order-paid notifications.
            await CheckOrderStatusAsync(order);
        }

        #endregion

        #region Admin operations through the payment method

        public async Task<IList<string>> CaptureAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            if (!CanCapture(order))
                throw new NopException("Cannot do capture for order.");

            CapturePaymentResult result = null;
            try
            {
                result = await _paymentService.GetOrderPaymentMethod(order).CaptureAsync(new CapturePaymentRequest { Order = order });

                if (result.Success)
                {
                    if (result.NewPaymentStatus == PaymentStatus.Paid)
                        order.PaidDateUtc = DateTime.UtcNow;

                    order.CaptureTransactionId = result.CaptureTransactionId;
                    order.CaptureTransactionResult = result.CaptureTransactionResult;
                    order.PaymentStatus = result.NewPaymentStatus;
                    await _orderService.UpdateOrderAsync(order);

                    await AddOrderNoteAsync(order, "Order has been captured");
                    await CheckOrderStatusAsync(order);
                }
            }
            catch (Exception exc)
            {
                result ??= new CapturePaymentResult();
                result.AddError($"Error: {exc.Message}. Full exception: {exc}");
            }

            await LogErrorsAsync(order, result.Errors, "Unable to capture order.");

            return result.Errors;
        }

        public Task<IList<string>> RefundAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            if (!CanRefund(order))
                throw new NopException("Cannot do refund for order.");

            return DoRefundAsync(order, order.OrderTotal, false);
        }

        public Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
        {
            ArgumentNullException.ThrowIfNull(order);

            if (!CanPartiallyRefund(order, amountToRefund))
                throw new NopException("Cannot do partial refund for order.");

            return DoRefundAsync(order, amountToRefund, true);
        }

        public async Task<IList<string>> VoidAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            if (!CanVoid(order))
                throw new NopException("Cannot do void for order.");

            VoidPaymentResult result = null;
            try
            {
                result = await _paymentService.GetOrderPaymentMethod(order).VoidAsync(new VoidPaymentRequest { Order = order });

                if (result.Success)
                {
                    order.PaymentStatus = result.NewPaymentStatus;
                    await _orderService.UpdateOrderAsync(order);

                    await AddOrderNoteAsync(order, "Order has been voided");
                    await CheckOrderStatusAsync(order);
                }
            }
            catch (Exception exc)
            {
                result ??= new VoidPaymentResult();
                result.AddError($"Error: {exc.Message}. Full exception: {exc}");
            }

            await LogErrorsAsync(order, result.Errors, "Unable to void payment.");

            return result.Errors;
        }

        public async Task<IList<string>> CancelRecurringPaymentAsync(RecurringPayment recurringPayment)
        {
            ArgumentNullException.ThrowIfNull(recurringPayment);

            var initialOrder = await _orderService.GetOrderByIdAsync(recurringPayment.InitialOrderId);
            if (initialOrder == null)
                return new List<string> { "Initial order could not be loaded" };

            CancelRecurringPaymentResult result = null;
            try
            {
                var request = new CancelRecurringPaymentRequest { Order = initialOrder };
                result = initialOrder.OrderTotal == decimal.Zero
                    ? new CancelRecurringPaymentResult()
                    : await _paymentService.GetOrderPaymentMethod(initialOrder).CancelRecurringPaymentAsync(request);

                if (result.Success)
                {
                    recurringPayment.IsActive = false;
                    _data.Update(recurringPayment);

                    await AddOrderNoteAsync(initialOrder, "Recurring payment has been cancelled");
                }
            }
            catch (Exception exc)
            {
                result ??= new CancelRecurringPaymentResult();
                result.AddError($"Error: {exc.Message}. Full exception: {exc}");
            }

            await LogErrorsAsync(initialOrder, result.Errors, "Unable to cancel recurring payment.");

            return result.Errors;
        }

        protected async Task<IList<string>> DoRefundAsync(Order order, decimal amountToRefund, bool isPartialRefund)
        {
            RefundPaymentResult result = null;
            try
            {
                result = await _paymentService.GetOrderPaymentMethod(order).RefundAsync(new RefundPaymentRequest
                {
                    Order = order,
                    AmountToRefund = amountToRefund,
                    IsPartialRefund = isPartialRefund
                });

                if (result.Success)
                {
                    order.RefundedAmount += amountToRefund;
                    order.PaymentStatus = result.NewPaymentStatus;
                    await _orderService.UpdateOrderAsync(order);

                    await AddOrderNoteAsync(order, isPartialRefund
                        ? $"Order has been partially refunded. Amount = {amountToRefund:0.00}"
                        : $"Order has been refunded. Amount = {amountToRefund:0.00}");
                    await CheckOrderStatusAsync(order);
                }
            }
            catch (Exception exc)
            {
                result ??= new RefundPaymentResult();
                result.AddError($"Error: {exc.Message}. Full exception: {exc}");
            }

            await LogErrorsAsync(order, result.Errors, isPartialRefund ? "Unable to partially refund order." : "Unable to refund order.");

            return result.Errors;
        }

        protected bool CanCapture(Order order)
        {
            if (order.OrderStatus == OrderStatus.Cancelled || order.OrderStatus == OrderStatus.Pending)
                return false;

            return order.PaymentStatus == PaymentStatus.Authorized &&
                _paymentService.LoadPaymentMethodBySystemName(order.PaymentMethodSystemName)?.SupportCapture == true;
        }

        protected bool CanRefund(Order order)
        {
            if (order.OrderTotal == decimal.Zero || order.RefundedAmount > decimal.Zero)
                return false;

            return order.PaymentStatus == PaymentStatus.Paid &&
                _paymentService.LoadPaymentMethodBySystemName(order.PaymentMethodSystemName)?.SupportRefund == true;
        }

        protected bool CanPartiallyRefund(Order order, decimal amountToRefund)
        {
            if (order.OrderTotal == decimal.Zero || amountToRefund <= decimal.Zero)
                return false;

            var canBeRefunded = order.OrderTotal - order.RefundedAmount;
            if (canBeRefunded <= decimal.Zero || amountToRefund > canBeRefunded)
                return false;

            return (order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.PartiallyRefunded) &&
                _paymentService.LoadPaymentMethodBySystemName(order.PaymentMethodSystemName)?.SupportPartiallyRefund == true;
        }

        protected bool CanVoid(Order order)
        {
            if (order.OrderTotal == decimal.Zero)
                return false;

            return order.PaymentStatus == PaymentStatus.Authorized &&
                _paymentService.LoadPaymentMethodBySystemName(order.PaymentMethodSystemName)?.SupportVoid == true;
        }

        #endregion

        #region Recurring payments

        public async Task<IEnumerable<string>> ProcessNextRecurringPaymentAsync(RecurringPayment recurringPayment, ProcessPaymentResult paymentResult = null)
        {
            ArgumentNullException.ThrowIfNull(recurringPayment);

            try
            {
                if (!recurringPayment.IsActive)
                    throw new NopException("Recurring payment is not active");

                var initialOrder = await _orderService.GetOrderByIdAsync(recurringPayment.InitialOrderId)
                    ?? throw new NopException("Initial order could not be loaded");

                var customer = await _customerService.GetCustomerByIdAsync(initialOrder.CustomerId)
                    ?? throw new NopException("Customer could not be loaded");

                //cycles left
                var history = await _orderService.GetRecurringPaymentHistoryAsync(recurringPayment);
                if (recurringPayment.TotalCycles > 0 && history.Count >= recurringPayment.TotalCycles)
                    throw new NopException("Next payment date could not be calculated");

                var processPaymentRequest = new ProcessPaymentRequest
                {
                    StoreId = initialOrder.StoreId,
                    CustomerId = customer.Id,
                    OrderGuid = Guid.NewGuid(),
                    InitialOrder = initialOrder,
                    IsRecurringPayment = true,
                    RecurringCycleLength = recurringPayment.CycleLength,
                    RecurringCyclePeriod = recurringPayment.CyclePeriod,
                    RecurringTotalCycles = recurringPayment.TotalCycles,
                    PaymentMethodSystemName = initialOrder.PaymentMethodSystemName,
                    OrderTotal = initialOrder.OrderTotal
                };

                //the payment: the result the payment method reported, else ask it
                ProcessPaymentResult processPaymentResult;
                if (initialOrder.OrderTotal == decimal.Zero)
                    processPaymentResult = paymentResult ?? new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid };
                else
                {
                    var paymentMethod = _paymentService.GetOrderPaymentMethod(initialOrder);
                    processPaymentResult = paymentResult ?? await paymentMethod.ProcessRecurringPaymentAsync(processPaymentRequest);
                }

                if (processPaymentResult == null)
                    throw new NopException("processPaymentResult is not available");

                if (processPaymentResult.RecurringPaymentFailed || !processPaymentResult.Success)
                {
                    recurringPayment.LastPaymentFailed = true;
                    _data.Update(recurringPayment);

                    var errors = processPaymentResult.Errors.Select(error => $"Payment error: {error}").ToList();
                    if (!errors.Any())
                        errors.Add("Payment error: the recurring payment failed");

                    await _logger.ErrorAsync($"Error while processing recurring order. {string.Join(" ", errors)}", customer: customer);

                    return errors;
                }

                //the next order: a copy of the initial order with the new payment
                var order = _data.Insert(new Order
                {
                    StoreId = initialOrder.StoreId,
                    OrderGuid = processPaymentRequest.OrderGuid,
                    CustomerId = initialOrder.CustomerId,
                    BillingAddressId = initialOrder.BillingAddressId,
                    ShippingAddressId = initialOrder.ShippingAddressId,
                    OrderStatus = OrderStatus.Pending,
                    ShippingStatus = initialOrder.ShippingStatus == ShippingStatus.ShippingNotRequired ? ShippingStatus.ShippingNotRequired : ShippingStatus.NotYetShipped,
                    PaymentStatus = processPaymentResult.NewPaymentStatus,
                    PaymentMethodSystemName = initialOrder.PaymentMethodSystemName,
                    CustomerCurrencyCode = initialOrder.CustomerCurrencyCode,
                    CurrencyRate = initialOrder.CurrencyRate,
                    OrderSubtotalInclTax = initialOrder.OrderSubtotalInclTax,
                    OrderSubtotalExclTax = initialOrder.OrderSubtotalExclTax,
                    OrderShippingInclTax = initialOrder.OrderShippingInclTax,
                    OrderShippingExclTax = initialOrder.OrderShippingExclTax,
                    PaymentMethodAdditionalFeeInclTax = initialOrder.PaymentMethodAdditionalFeeInclTax,
                    PaymentMethodAdditionalFeeExclTax = initialOrder.PaymentMethodAdditionalFeeExclTax,
                    OrderTax = initialOrder.OrderTax,
                    OrderTotal = initialOrder.OrderTotal,
                    AuthorizationTransactionId = processPaymentResult.AuthorizationTransactionId,
                    AuthorizationTransactionCode = processPaymentResult.AuthorizationTransactionCode,
                    AuthorizationTransactionResult = processPaymentResult.AuthorizationTransactionResult,
                    CaptureTransactionId = processPaymentResult.CaptureTransactionId,
                    CaptureTransactionResult = processPaymentResult.CaptureTransactionResult,
                    SubscriptionTransactionId = processPaymentResult.SubscriptionTransactionId ?? initialOrder.SubscriptionTransactionId,
                    CreatedOnUtc = DateTime.UtcNow
                });
                order.CustomOrderNumber = order.Id.ToString();

                foreach (var item in await _orderService.GetOrderItemsAsync(initialOrder.Id))
                {
                    _data.Insert(new OrderItem
                    {
                        OrderItemGuid = Guid.NewGuid(),
                        OrderId = order.Id,
                        ProductId = item.ProductId,
                        Quantity = item.Quantity,
                        UnitPriceInclTax = item.UnitPriceInclTax,
                        UnitPriceExclTax = item.UnitPriceExclTax,
                        PriceInclTax = item.PriceInclTax,
                        PriceExclTax = item.PriceExclTax,
                        AttributesXml = item.AttributesXml
                    });
                }

                await _orderService.InsertRecurringPaymentHistoryAsync(new RecurringPaymentHistory
                {
                    RecurringPaymentId = recurringPayment.Id,
                    OrderId = order.Id,
                    CreatedOnUtc = DateTime.UtcNow
                });

                if (recurringPayment.LastPaymentFailed)
                {
                    recurringPayment.LastPaymentFailed = false;
                    _data.Update(recurringPayment);
                }

                await AddOrderNoteAsync(order, "Order placed");
                await CheckOrderStatusAsync(order);

                return new List<string>();
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync("Error while processing recurring order", exc);
                throw;
            }
        }

        #endregion

        #region Utilities

        /// <summary>Moves the order on as the host does: paid date when paid; pending → processing once authorized or paid; complete when paid and nothing is to ship</summary>
        protected async Task CheckOrderStatusAsync(Order order)
        {
            if (order.PaymentStatus == PaymentStatus.Paid && !order.PaidDateUtc.HasValue)
                order.PaidDateUtc = DateTime.UtcNow;

            // A pending order moves to processing here only once it is authorized or paid.
            // nopCommerce also moves it when the shipping status is partially shipped, shipped or
            // delivered.
            if (order.OrderStatus == OrderStatus.Pending &&
                (order.PaymentStatus == PaymentStatus.Authorized || order.PaymentStatus == PaymentStatus.Paid))
                await SetOrderStatusAsync(order, OrderStatus.Processing);

            // Completion here needs shipping to be not required or delivered. nopCommerce can also
            // complete a shipped order when its CompleteOrderWhenDelivered setting is off.
            if (order.OrderStatus != OrderStatus.Cancelled && order.OrderStatus != OrderStatus.Complete &&
                order.PaymentStatus == PaymentStatus.Paid &&
                (order.ShippingStatus == ShippingStatus.ShippingNotRequired || order.ShippingStatus == ShippingStatus.Delivered))
                await SetOrderStatusAsync(order, OrderStatus.Complete);

            await _orderService.UpdateOrderAsync(order);
        }

        protected async Task SetOrderStatusAsync(Order order, OrderStatus status)
        {
            if (order.OrderStatus == status)
                return;

            var previous = order.OrderStatus;
            order.OrderStatus = status;
            // A status change here only writes a note. In nopCommerce, a change to complete or
            // cancelled can also send customer notifications and adjust reward points.
            await AddOrderNoteAsync(order, $"Order status has been changed from {previous} to {status}");
        }

        protected Task AddOrderNoteAsync(Order order, string note)
        {
            return _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        protected async Task LogErrorsAsync(Order order, IList<string> errors, string prefix)
        {
            if (!errors.Any())
                return;

            var error = string.Join(". ", errors);
            await AddOrderNoteAsync(order, $"{prefix} {error}");
            await _logger.ErrorAsync($"{prefix} Order #{order.Id}. {error}");
        }

        protected static Address CopyAddress(Address address)
        {
            // Custom address attributes are not copied, unlike nopCommerce's address cloning,
            // which carries them over.
            return new Address
            {
                FirstName = address.FirstName,
                LastName = address.LastName,
                Email = address.Email,
                Company = address.Company,
                CountryId = address.CountryId,
                StateProvinceId = address.StateProvinceId,
                County = address.County,
                City = address.City,
                Address1 = address.Address1,
                Address2 = address.Address2,
                ZipPostalCode = address.ZipPostalCode,
                PhoneNumber = address.PhoneNumber,
                FaxNumber = address.FaxNumber,
                CreatedOnUtc = DateTime.UtcNow
            };
        }

        #endregion
    }
}
