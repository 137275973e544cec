/*
 * Renders the admin pages as plain HTML using the base class helpers: an order list, an order
 * detail page with payment buttons, the payment method's install state and store scope, system
 * warnings, and the log. Every payment button posts to one route, and its operation segment picks
 * an IOrderProcessingService call. The resulting error list, or a NopException message, is shown
 * above a fresh render of the detail page through OrderPage. Install state is read from and
 * changed in NopStandInData.InstalledPlugins, and the store's checkout page checks that same set.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.StandIn;
using Nop.Web.Areas.Admin.Models.Common;

namespace Example.Controllers
{
    /// <summary>The admin's pages: orders and their payment actions, payment methods, system warnings, log</summary>
    public class AdminController : ExampleController
    {
        /// <summary>
        /// Every page queries this object through Where, GetById and FirstOrDefault, and the POST
        /// actions change its InstalledPlugins and ActiveStoreScopeConfiguration.
        /// </summary>
        private readonly NopStandInData _data;

        public AdminController(NopStandInData data)
        {
            _data = data;
        }

        [HttpGet("admin/orders")]
        public IActionResult Orders()
        {
            // The predicate accepts every order. Table writes cells as given, so the link markup
            // and the status enums go in raw, while the currency code is encoded with E. The total
            // is formatted with two decimals, so 12.5 shows as 12.50.
            var rows = _data.Where<Order>(_ => true).Select(o => new object[]
                { $"<a href=\"/admin/orders/{o.Id}\">{o.Id}</a>", o.CreatedOnUtc, o.OrderStatus, o.PaymentStatus, E(o.CustomerCurrencyCode), o.OrderTotal.ToString("0.00") });
            return Page("Orders", Table(rows));
        }

        /// <summary>
        /// A plain GET shows the page with no message; OrderOperation reuses OrderPage to show its
        /// outcome.
        /// </summary>
        [HttpGet("admin/orders/{id:int}")]
        public IActionResult Order(int id) => OrderPage(id, null);

        /// <summary>
        /// The regex limits operation to five values, and any other segment does not match this
        /// route at all. That is why the switch's default arm is reached only for cancelrecurring.
        /// </summary>
        [HttpPost("admin/orders/{id:int}/{operation:regex(^(capture|refund|partialrefund|void|cancelrecurring)$)}")]
        public async Task<IActionResult> OrderOperation(int id, string operation, decimal amountToRefund, [FromServices] IOrderProcessingService orderProcessingService)
        {
            // An unknown id returns 404 before any payment service call is made.
            var order = _data.GetById<Order>(id);
            if (order == null)
                return NotFound();
            IList<string> errors;
            try
            {
                // Each arm awaits the service and gets back a list of error strings, which is
                // empty on success. amountToRefund binds from the input rendered with the partial
                // refund button; if the field is absent it stays 0, and only the partialrefund arm
                // reads it.
                errors = operation switch
                {
                    "capture" => await orderProcessingService.CaptureAsync(order),
                    "refund" => await orderProcessingService.RefundAsync(order),
                    "partialrefund" => await orderProcessingService.PartiallyRefundAsync(order, amountToRefund),
                    "void" => await orderProcessingService.VoidAsync(order),
                    _ => await orderProcessingService.CancelRecurringPaymentAsync(_data.FirstOrDefault<RecurringPayment>(r => r.InitialOrderId == id && !r.Deleted))
                };
            }
            catch (NopException exc)
            {
                // A NopException becomes a one-line error list, so the page still renders.
                // Exceptions of other types propagate.
                errors = new List<string> { exc.Message };
            }
            // Each error becomes an encoded red paragraph; with no errors a green "operation:
            // done" line is shown. OrderPage reloads the order, so the page reflects the state
            // after the call.
            return OrderPage(id, errors.Any() ? string.Concat(errors.Select(e => $"<p style=\"color:red\">{E(e)}</p>")) : $"<p style=\"color:green\">{E(operation)}: done</p>");
        }

        /// <summary>
        /// message is raw HTML placed before the details. A null message adds nothing, because
        /// string concatenation treats null as empty.
        /// </summary>
        private IActionResult OrderPage(int id, string message)
        {
            var order = _data.GetById<Order>(id);
            if (order == null)
                return NotFound();
            // This is a two-column label/value table. Text fields are encoded, while enums and
            // formatted amounts are inserted as they are.
            var details = Table(new[]
            {
                new object[] { "Order status", order.OrderStatus }, new object[] { "Payment status", order.PaymentStatus },
                new object[] { "Payment method", E(order.PaymentMethodSystemName) }, new object[] { "Currency", E($"{order.CustomerCurrencyCode} (rate {order.CurrencyRate})") },
                new object[] { "Order total", order.OrderTotal.ToString("0.00") }, new object[] { "Refunded amount", order.RefundedAmount.ToString("0.00") },
                new object[] { "Authorization transaction id", E(order.AuthorizationTransactionId) }, new object[] { "Capture transaction id", E(order.CaptureTransactionId) },
                new object[] { "Capture transaction result", E(order.CaptureTransactionResult) }, new object[] { "Subscription transaction id", E(order.SubscriptionTransactionId) }
            });
            // The product is looked up for each item. If no product is found, the name cell is
            // empty, because E turns null into "".
            var items = Table(_data.Where<OrderItem>(i => i.OrderId == id).Select(i => new object[]
                { E(_data.GetById<Nop.Core.Domain.Catalog.Product>(i.ProductId)?.Name), i.Quantity, i.PriceInclTax.ToString("0.00") }));
            // These are rows, not yet a table; Table is applied at the final concatenation. Each
            // history entry links to the order it records.
            var recurring = _data.Where<RecurringPayment>(r => r.InitialOrderId == id && !r.Deleted).Select(r => new object[]
            {
                E($"recurring payment {r.Id}: every {r.CycleLength} {r.CyclePeriod}, {r.TotalCycles} cycles"), r.IsActive ? "active" : "cancelled",
                "payments: " + string.Join(", ", _data.Where<RecurringPaymentHistory>(h => h.RecurringPaymentId == r.Id).Select(h => $"<a href=\"/admin/orders/{h.OrderId}\">order {h.OrderId}</a>"))
            });
            var notes = Table(_data.Where<OrderNote>(n => n.OrderId == id).Select(n => new object[] { n.CreatedOnUtc, E(n.Note) }));
            // The capture, refund, partial refund and void buttons are always offered, and the
            // service decides whether the order allows them. The cancel button appears only while
            // an active, non-deleted recurring payment starts from this order.
            var actions = Form($"/admin/orders/{id}/capture", "Capture") + Form($"/admin/orders/{id}/refund", "Refund")
                + Form($"/admin/orders/{id}/partialrefund", "Partial refund", "<input name=\"amountToRefund\" size=\"6\" placeholder=\"amount\">")
                + Form($"/admin/orders/{id}/void", "Void")
                + (_data.FirstOrDefault<RecurringPayment>(r => r.InitialOrderId == id && r.IsActive && !r.Deleted) != null ? Form($"/admin/orders/{id}/cancelrecurring", "Cancel recurring payment") : "");
            // The body order is message, details, items, recurring payments, actions, then notes.
            return Page($"Order {id}", message + details + "<h2>Items</h2>" + items + "<h2>Recurring payment</h2>" + Table(recurring)
                + "<h2>Actions</h2><p>" + actions + "</p><h2>Notes</h2>" + notes);
        }

        /// <summary>
        /// Shows one row for the plug-in plus a store-scope selector.
        /// </summary>
        [HttpGet("admin/payment-methods")]
        public IActionResult PaymentMethods([FromServices] IServiceProvider services)
        {
            // First throws if no registered IPaymentMethod has the expected system name.
            var method = ExampleSetup.PaymentMethod(services);
            // Installed means present in the host's set, not anything the plug-in reports.
            var installed = _data.InstalledPlugins.Contains(ExampleSetup.SystemName);
            // The Configure link appears only when the plug-in is installed, and the button
            // toggles between Install and Uninstall.
            var row = new object[]
            {
                E(method.PluginDescriptor.SystemName), installed ? "installed" : "not installed",
                installed ? $"<a href=\"{E(method.GetConfigurationPageUrl())}\">Configure</a>" : "",
                installed ? Form("/admin/payment-methods/uninstall", "Uninstall") : Form("/admin/payment-methods/install", "Install")
            };
            // Value 0 stands for all stores and is listed first. When the scope is 0, no store
            // option is marked selected, so the browser shows "All stores".
            var scopes = new[] { "<option value=\"0\">All stores</option>" }.Concat(_data.Stores.Select(store =>
                $"<option value=\"{store.Id}\"{(store.Id == _data.ActiveStoreScopeConfiguration ? " selected" : "")}>{E(store.Name)}</option>"));
            return Page("Payment methods", Table(new[] { row })
                + "<p>Store scope of the settings: " + Form("/admin/store-scope", "Change", $"<select name=\"storeId\">{string.Concat(scopes)}</select>") + "</p>");
        }

        [HttpPost("admin/store-scope")]
        public IActionResult ChangeStoreScope(int storeId)
        {
            // The posted id is kept as given; 0 selects all stores, per the option list.
            _data.ActiveStoreScopeConfiguration = storeId;
            return Redirect("/admin/payment-methods");
        }

        [HttpPost("admin/payment-methods/{operation:regex(^(install|uninstall)$)}")]
        public async Task<IActionResult> InstallPaymentMethod(string operation, [FromServices] ExampleSetup setup, [FromServices] IServiceProvider services)
        {
            // Each branch acts only when the current state differs, so repeated or reloaded posts
            // change nothing.
            var installed = _data.InstalledPlugins.Contains(ExampleSetup.SystemName);
            if (operation == "install" && !installed)
                await setup.InstallPluginAsync(services);
            if (operation == "uninstall" && installed)
                await setup.UninstallPluginAsync(services);
            return Redirect("/admin/payment-methods");
        }

        [HttpGet("admin/system-warnings")]
        public async Task<IActionResult> SystemWarnings([FromServices] IEventPublisher eventPublisher)
        {
            // Subscribers may add entries to the event's SystemWarnings list while PublishAsync
            // runs, so the list must be read only after the await.
            var systemWarnings = new SystemWarningCreatedEvent();
            await eventPublisher.PublishAsync(systemWarnings);
            // Warnings flagged DontEncode are written as raw HTML; all others are encoded.
            return Page("System warnings", Table(systemWarnings.SystemWarnings.Select(w => new object[] { w.Level, w.DontEncode ? w.Text : E(w.Text) })));
        }

        [HttpGet("admin/log")]
        public IActionResult Log()
        {
            // Sorting by Id descending puts the newest log entries first.
            var rows = _data.Where<Log>(_ => true).OrderByDescending(l => l.Id).Select(l => new object[] { l.CreatedOnUtc, l.LogLevel, E(l.ShortMessage), $"<pre>{E(l.FullMessage)}</pre>" });
            return Page("Log", Table(rows));
        }
    }
}
