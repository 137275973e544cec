/*
 * Serves the shop side of the host. Pages include the product list with currency buttons, the
 * cart, the payment-info step rendered by a Razor view that embeds the payment method's component,
 * a completion page, the account page and order history. The cart is read and added to through
 * IShoppingCartService for the current customer and store, while listings and deletes read
 * NopStandInData directly, keyed by its CurrentCustomerId. The payment-info step saves the chosen
 * payment method as a customer attribute before showing the plug-in's view. CompletePayment hands
 * a pending order back to the plug-in's PostProcessPaymentAsync, which may set the redirect
 * itself.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.StandIn;

namespace Example.Controllers
{
    /// <summary>The public store: catalogue, cart, payment-info step, completed page, the customer's account</summary>
    public class StoreController : ExampleController
    {
        /// <summary>
        /// Holds the records the pages list and look up by id, plus the InstalledPlugins set the
        /// checkout pages check.
        /// </summary>
        private readonly NopStandInData _data;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IShoppingCartService _shoppingCartService;

        public StoreController(NopStandInData data, IWorkContext workContext, IStoreContext storeContext, IShoppingCartService shoppingCartService)
        {
            _data = data;
            _workContext = workContext;
            _storeContext = storeContext;
            _shoppingCartService = shoppingCartService;
        }

        /// <summary>
        /// The current customer and store are resolved on every call, and only items of the
        /// ShoppingCart type for that store are returned.
        /// </summary>
        private async Task<IList<ShoppingCartItem>> GetCartAsync() =>
            await _shoppingCartService.GetShoppingCartAsync(await _workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart, (await _storeContext.GetCurrentStoreAsync()).Id);

        [HttpGet("", Name = "Homepage")]
        public IActionResult Homepage()
        {
            // Only products that are published and not deleted are listed. Each row's form posts a
            // quantity field that starts at 1.
            var rows = _data.Where<Product>(p => p.Published && !p.Deleted).Select(p => new object[]
            {
                E(p.Name), E(p.Sku), p.Price.ToString("0.00") + " USD",
                p.IsRecurring ? E($"recurring: every {p.RecurringCycleLength} {p.RecurringCyclePeriod}, {p.RecurringTotalCycles} cycles") : "",
                Form($"/cart/add/{p.Id}", "Add to cart", "<input name=\"quantity\" value=\"1\" size=\"2\">")
            });
            // One POST button is rendered per published currency, labelled with its currency code.
            var currencies = string.Concat(_data.Where<Nop.Core.Domain.Directory.Currency>(c => c.Published).Select(c => Form($"/changecurrency/{c.Id}", c.CurrencyCode)));
            // The page title is the first store's name, or "Store" when no store exists.
            return Page(_data.FirstOrDefault<Nop.Core.Domain.Stores.Store>(_ => true)?.Name ?? "Store", Table(rows) + "<p>Currency: " + currencies + "</p>");
        }

        [HttpPost("changecurrency/{currencyId:int}")]
        public async Task<IActionResult> ChangeCurrency(int currencyId, [FromServices] IGenericAttributeService genericAttributeService)
        {
            // The chosen currency id is saved as a generic attribute of the customer under the
            // currency key, scoped to the current store.
            await genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.CurrencyIdAttribute, currencyId,
                (await _storeContext.GetCurrentStoreAsync()).Id);
            return RedirectToRoute("Homepage");
        }

        [HttpPost("cart/add/{productId:int}")]
        public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
        {
            var product = _data.GetById<Product>(productId);
            if (product == null)
                return NotFound();
            // A non-empty warning list is shown as a page instead of redirecting to the cart.
            var warnings = await _shoppingCartService.AddToCartAsync(await _workContext.GetCurrentCustomerAsync(), product, ShoppingCartType.ShoppingCart,
                (await _storeContext.GetCurrentStoreAsync()).Id, quantity);
            if (warnings.Any())
                return Page("Add to cart", string.Concat(warnings.Select(w => $"<p>{E(w)}</p>")));
            return RedirectToRoute("ShoppingCart");
        }

        [HttpPost("cart/remove/{itemId:int}")]
        public IActionResult RemoveFromCart(int itemId)
        {
            // The delete also matches the current customer, so a posted id belonging to another
            // customer's item removes nothing.
            _data.Delete<ShoppingCartItem>(i => i.Id == itemId && i.CustomerId == _data.CurrentCustomerId);
            return RedirectToRoute("ShoppingCart");
        }

        [HttpGet("cart", Name = "ShoppingCart")]
        public async Task<IActionResult> ShoppingCart()
        {
            var cart = await GetCartAsync();
            if (!cart.Any())
                return Page("Shopping cart", "<p>Your shopping cart is empty.</p>");
            // Each item is paired with its product. A missing product gives a blank name and a
            // price of 0.00.
            var rows = cart.Select(i => (item: i, product: _data.GetById<Product>(i.ProductId))).Select(x => new object[]
                { E(x.product?.Name), x.item.Quantity, (x.product?.Price ?? 0).ToString("0.00"), Form($"/cart/remove/{x.item.Id}", "Remove") });
            return Page("Shopping cart", Table(rows) + "<p><a href=\"/checkout/paymentinfo\">Checkout (pay with PayPal)</a></p>");
        }

        [HttpGet("checkout/paymentinfo", Name = "CheckoutPaymentInfo")]
        public async Task<IActionResult> CheckoutPaymentInfo([FromServices] IOrderTotalCalculationService totals, [FromServices] IPaymentService paymentService,
            [FromServices] IGenericAttributeService genericAttributeService, [FromServices] IServiceProvider services)
        {
            // An empty cart goes back to the cart page, and without the plug-in installed a notice
            // replaces the payment step.
            var cart = await GetCartAsync();
            if (!cart.Any())
                return RedirectToRoute("ShoppingCart");
            if (!_data.InstalledPlugins.Contains(ExampleSetup.SystemName))
                return Page("Payment information", "<p>No payment method is installed (Admin: Payment methods).</p>");

            //the payment-method step: the host saves the customer's choice
            var customer = await _workContext.GetCurrentCustomerAsync();
            var storeId = (await _storeContext.GetCurrentStoreAsync()).Id;
            // The payment method choice is stored per customer and store, as the host's
            // payment-method step would do, before the plug-in's view is shown.
            await genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, ExampleSetup.SystemName, storeId);

            // The totals below are computed for display beside the plug-in's component.
            var paymentMethod = ExampleSetup.PaymentMethod(services);
            // The false argument excludes tax. For the same reason, the shipping total on the next
            // line also excludes tax.
            var subTotal = await totals.GetShoppingCartSubTotalAsync(cart, false);
            var shipping = await totals.GetShoppingCartShippingTotalAsync(cart, false);
            var tax = await totals.GetTaxTotalAsync(cart);
            var total = await totals.GetShoppingCartTotalAsync(cart);
            var model = new PaymentInfoPageModel
            {
                Menu = Menu,
                Description = await paymentMethod.GetPaymentMethodDescriptionAsync(),
                Component = paymentMethod.GetPublicViewComponent(),
                Totals =
                {
                    ("Sub-total", subTotal.subTotalWithDiscount),
                    ("Shipping", shipping.shippingTotal ?? 0),
                    ("Tax", tax.taxTotal),
                    ("Payment method additional fee", await paymentService.GetAdditionalHandlingFeeAsync(cart, ExampleSetup.SystemName)),
                    ("Total", total.shoppingCartTotal ?? 0)
                }
            };
            // The view renders the description, the totals and the component type held in the
            // model.
            return View("~/Views/Checkout/PaymentInfo.cshtml", model);
        }

        [HttpGet("checkout/completed/{orderId:int?}", Name = "CheckoutCompleted")]
        public IActionResult CheckoutCompleted(int? orderId)
        {
            // With no id, this takes the last of the customer's orders in the order Where returns
            // them. With an id, it takes that order only if it belongs to the current customer;
            // otherwise the homepage is shown.
            var order = _data.Where<Order>(o => o.CustomerId == _data.CurrentCustomerId && (orderId == null || o.Id == orderId)).LastOrDefault();
            if (order == null)
                return RedirectToRoute("Homepage");
            // CustomOrderNumber is shown when set, otherwise the numeric id.
            return Page("Thank you", $"<p>Your order has been successfully processed. Order number: {order.CustomOrderNumber ?? order.Id.ToString()}</p>"
                + $"<p><a href=\"/admin/orders/{order.Id}\">Order details</a></p>");
        }

        [HttpGet("customer/info", Name = "CustomerProfile")]
        public async Task<IActionResult> CustomerProfile()
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            // A null id is looked up as 0. When no address is found, an empty string is returned.
            string AddressHtml(int? id) => _data.GetById<Address>(id ?? 0) is Address a
                ? E($"{a.FirstName} {a.LastName}, {a.Address1}, {a.City} {a.ZipPostalCode}, {a.Email}, {a.PhoneNumber}") : "";
            // A recurring payment belongs to this customer when its initial order does. The last
            // cell counts the payments recorded in its history.
            var recurring = _data.Where<RecurringPayment>(r => !r.Deleted && _data.GetById<Order>(r.InitialOrderId)?.CustomerId == customer.Id)
                .Select(r => new object[] { $"<a href=\"/admin/orders/{r.InitialOrderId}\">order {r.InitialOrderId}</a>", E($"every {r.CycleLength} {r.CyclePeriod}, {r.TotalCycles} cycles"), r.IsActive ? "active" : "cancelled",
                    $"payments: {_data.Where<RecurringPaymentHistory>(h => h.RecurringPaymentId == r.Id).Count}" });
            return Page("My account", Table(new[]
            {
                new object[] { "Name", E($"{customer.FirstName} {customer.LastName}") }, new object[] { "E-mail", E(customer.Email) },
                new object[] { "Billing address", AddressHtml(customer.BillingAddressId) }, new object[] { "Shipping address", AddressHtml(customer.ShippingAddressId) }
            }) + "<h2>Recurring payments</h2>" + Table(recurring) + "<p><a href=\"/order/history\">My orders</a></p>");
        }

        [HttpGet("order/history", Name = "OrderHistory")]
        public async Task<IActionResult> OrderHistory([FromServices] IServiceProvider services)
        {
            var rows = new List<object[]>();
            // The orders are checked one at a time with await, since the re-pay check is
            // asynchronous.
            foreach (var o in _data.Where<Order>(o => o.CustomerId == _data.CurrentCustomerId))
                rows.Add(new object[] { $"<a href=\"/admin/orders/{o.Id}\">{o.Id}</a>", o.CreatedOnUtc, o.OrderStatus, o.PaymentStatus, o.OrderTotal.ToString("0.00"),
                    await CanCompletePaymentAsync(o, services) ? Form("/checkout/completepayment", "Complete payment", $"<input type=\"hidden\" name=\"orderId\" value=\"{o.Id}\">") : "" });
            return Page("My orders", Table(rows));
        }

        /// <summary>The host's re-post: a pending order of a redirection payment method that allows it</summary>
        private async Task<bool> CanCompletePaymentAsync(Order order, IServiceProvider services) =>
            order?.CustomerId == _data.CurrentCustomerId && order.PaymentStatus == PaymentStatus.Pending && order.OrderStatus != OrderStatus.Cancelled
            && order.PaymentMethodSystemName == ExampleSetup.SystemName && _data.InstalledPlugins.Contains(ExampleSetup.SystemName)
            && ExampleSetup.PaymentMethod(services) is { PaymentMethodType: PaymentMethodType.Redirection } method && await method.CanRePostProcessPaymentAsync(order);

        [HttpPost("checkout/completepayment")]
        public async Task<IActionResult> CompletePayment(int orderId, [FromServices] IServiceProvider services)
        {
            var order = _data.GetById<Order>(orderId);
            // The check reruns the ownership, status, installation and redirection-type rules. An
            // unknown id gives a null order, whose null CustomerId never equals CurrentCustomerId,
            // so the request just returns to the history page.
            if (!await CanCompletePaymentAsync(order, services))
                return RedirectToRoute("OrderHistory");

            // The plug-in may write its own redirect to Response. The Location header check below
            // tells whether it did.
            await ExampleSetup.PaymentMethod(services).PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
            //the payment method has redirected the buyer itself
            if (Response.Headers.Location.Count > 0)
                return new EmptyResult();
            // Without a redirect from the plug-in, the buyer returns to the order history.
            return RedirectToRoute("OrderHistory");
        }
    }

    /// <summary>
    /// Carries data to the payment-info Razor view. Menu is raw HTML, and Component is the view
    /// component type the view invokes.
    /// </summary>
    public class PaymentInfoPageModel
    {
        public string Menu { get; set; }
        public string Description { get; set; }
        public Type Component { get; set; }
        public List<(string Label, decimal Amount)> Totals { get; } = new();
    }
}
