// One short test a job, through the example host as a browser or the admin uses it.
using System.Net;
using System.Text;
using MelveVo.Plugin.Payments.PayPalStandardPro.Domain;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Tests;

/// <summary>
/// The "app" collection puts these tests on one shared AppFixture, so they run one after another
/// against the same host and data; tests that change a setting for their own case restore it at the
/// end, often in a finally block.
/// </summary>
[Collection("app")]
public class JobTests(AppFixture app)
{
    /// <summary>
    /// Base path of the plug-in's admin settings pages; the tests append action names such as
    /// Configure, ClearLogFile, GetLogFile and ExtendTrial.
    /// </summary>
    private const string SettingsPage = "/Admin/PayPalStandardProSettings/";

    /// <summary>
    /// Runs an order-processing operation in a fresh service scope, as the admin order page would;
    /// the returned list holds error messages, so the tests assert it is empty to show the
    /// operation succeeded.
    /// </summary>
    private Task<IList<string>> AdminAsync(Func<IOrderProcessingService, Task<IList<string>>> operation) =>
        app.InScopeAsync(services => operation(services.GetRequiredService<IOrderProcessingService>()));

    /// <summary>
    /// Reads the order's notes straight from the fixture's data, which is where the tests see what
    /// the plug-in recorded about a payment.
    /// </summary>
    private List<OrderNote> Notes(Order order) => app.Data.Where<OrderNote>(n => n.OrderId == order.Id);

    [Fact]
    public async Task UninstallThenInstall()
    {
        // Reads two things in a new scope: whether the plug-in's system name is among the active
        // payment methods, and the description resource the install step is expected to provide.
        async Task<(bool active, string description)> StateAsync() => await app.InScopeAsync(async services => (
            (await services.GetRequiredService<ISettingService>().LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames.Contains(PayPalStandardProDefaults.SystemName),
            await services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.ZENDATRA.Pay.Pro.PaymentMethodDescription")));

        // Uninstalling must deactivate the method and remove the stored settings, so ClientId then
        // reads null.
        await app.PostAsync("/admin/payment-methods/uninstall");
        var uninstalled = await StateAsync();
        Assert.False(uninstalled.active);
        Assert.Null((await app.SettingsAsync()).ClientId);

        // Reinstalling brings the method back as active with its description; the test ends in the
        // installed state so the other tests can still use the plug-in.
        await app.PostAsync("/admin/payment-methods/install");
        var installed = await StateAsync();
        Assert.True(installed.active);
        Assert.StartsWith("Pay by PayPal", installed.description);
    }

    [Fact]
    public async Task ConfigureShowsTheSettingsAndTheLicenceStatusAndSaves()
    {
        // An empty serial number is what makes the licence status cell read Unregistered.
        await app.ConfigureAsync(s => s.SerialNumber = "");
        // Ensures a webhook is registered at PayPal and returns its id, which is posted back with
        // the form below.
        var webhookId = await app.EnsureWebhookAsync();
        var (_, page) = await app.GetAsync(SettingsPage + "Configure");
        Assert.Contains("value=\"example-client-id\"", page);
        Assert.Contains("<td>Unregistered</td>", page);

        // TransactModeId 2 is expected to come back as AuthorizeAndCapture, and the fee posted as
        // the text 1.5 as the decimal 1.5m.
        await app.PostAsync(SettingsPage + "Configure", ("save", "save"), ("ClientId", "example-client-id"), ("ClientSecret", "example-client-secret"),
            ("TransactModeId", "2"), ("ShowConfirmPage", "true"), ("AdditionalFee", "1.5"), ("UseSandbox", "true"), ("WebhookId", webhookId));
        // The settings are read before the fee is put back to 0, so the assertion checks the saved
        // values while later tests are not charged a fee.
        var settings = await app.SettingsAsync();
        await app.ConfigureAsync(s => s.AdditionalFee = 0);
        Assert.Equal((TransactMode.AuthorizeAndCapture, true, 1.5m), (settings.TransactMode, settings.ShowConfirmPage, settings.AdditionalFee));
    }

    [Fact]
    public async Task ConfigureInAStoreScopeOverridesOnlyTheTickedSettingsForThatStore()
    {
        var webhookId = await app.EnsureWebhookAsync();
        // The all-stores value is set to false first, so a true read for the store can only come
        // from a store override.
        await app.ConfigureAsync(s => s.ShowConfirmPage = false);
        // Switching the admin to the current store's scope makes the next save write
        // store-specific values.
        await app.PostAsync("/admin/store-scope", ("storeId", app.Data.CurrentStoreId.ToString()));
        try
        {
            // Only ShowConfirmPage carries its _OverrideForStore flag, so only that setting should
            // be stored for this store; the client id is expected to come through from the
            // all-stores settings.
            await app.PostAsync(SettingsPage + "Configure", ("save", "save"), ("ClientId", "example-client-id"), ("ClientSecret", "example-client-secret"),
                ("ShowConfirmPage", "true"), ("ShowConfirmPage_OverrideForStore", "true"), ("WebhookId", webhookId));
            var (store, all) = await app.InScopeAsync(async services => (
                await services.GetRequiredService<ISettingService>().LoadSettingAsync<PayPalStandardProPaymentSettings>(app.Data.CurrentStoreId), await app.SettingsAsync()));
            // Expected: the store reads true, all stores keep false, and the store still sees the
            // shared client id.
            Assert.Equal((true, false, "example-client-id"), (store.ShowConfirmPage, all.ShowConfirmPage, store.ClientId));
        }
        finally
        {
            //no override left for the store
            await app.PostAsync(SettingsPage + "Configure", ("save", "save"), ("WebhookId", webhookId));
            // Going back to store id 0 returns the admin to the all-stores scope, so configure
            // posts in later tests are not store-scoped.
            await app.PostAsync("/admin/store-scope", ("storeId", "0"));
        }
    }

    [Fact]
    public async Task CreateWebhookStoresTheIdOfTheWebhookRegisteredAtPayPal()
    {
        var id = await app.EnsureWebhookAsync();
        // Posting with the createwebhook button makes the page show the webhook id in its field.
        var (_, page) = await app.PostAsync(SettingsPage + "Configure", ("createwebhook", "createwebhook"), ("WebhookId", id));
        Assert.Contains($"value=\"{id}\"", page);

        // The webhook is read back from PayPal with the saved credentials, to check it points at
        // the host's webhook route.
        var webhook = await app.PayPalClient(await app.SettingsAsync()).GetAsync<JObject>("v1/notifications/webhooks/" + id);
        Assert.Equal(AppFixture.AppUrl + "/Plugins/paymentpaypalstandardpro/Webhook/", (string)webhook["url"]);
    }

    [Fact]
    public async Task DebugLogDownloadThenClear()
    {
        // Debug info must be on for the request to be logged, and the log is cleared first so its
        // contents come from this test alone.
        await app.ConfigureAsync(s => s.showDebugInfo = true);
        await app.GetAsync(SettingsPage + "ClearLogFile");
        // With an empty cart the approval request only has to reach the log; whether it succeeds
        // does not matter here.
        app.EmptyCart();
        await app.PostAsync("/PayPalStandardProPayment/GetApprovalUrl");

        using var log = await app.Client.GetAsync(SettingsPage + "GetLogFile");
        // The download must be served as text/plain and hold the logged action name.
        Assert.Equal("text/plain", log.Content.Headers.ContentType?.MediaType);
        Assert.Contains("GetApprovalUrl", await log.Content.ReadAsStringAsync());

        await app.GetAsync(SettingsPage + "ClearLogFile");
        await app.ConfigureAsync(s => s.showDebugInfo = false);
        using var cleared = await app.Client.GetAsync(SettingsPage + "GetLogFile");
        // Once the log is cleared and debug info is off, asking for the log gives a redirect
        // rather than a file.
        Assert.Equal(HttpStatusCode.Redirect, cleared.StatusCode);
    }

    [Fact]
    public async Task LicenceIsRefused()
    {
        // This serial number is refused by the licence check, which the test observes in three
        // places: the status cell, the trial extension message and the system warnings page.
        await app.ConfigureAsync(s => s.SerialNumber = "ABCD-1234");
        try
        {
            var (_, page) = await app.GetAsync(SettingsPage + "Configure");
            Assert.Contains("<td>BadSerialNumber</td>", page);

            (_, page) = await app.GetAsync(SettingsPage + "ExtendTrial");
            Assert.Contains("The trial period was not extended: No trial is granted.", page);

            (_, page) = await app.GetAsync("/admin/system-warnings");
            Assert.Contains(PayPalStandardProDefaults.SystemName + ": The plugin is not registered.", page);
        }
        finally
        {
            // Restores the empty serial number so later tests see the Unregistered state again.
            await app.ConfigureAsync(s => s.SerialNumber = "");
        }
    }

    [Fact]
    public async Task PaymentInfoViewComponentRenders()
    {
        app.EmptyCart();
        // The cart is emptied and then holds one of product 1, so the payment info page renders
        // for a known, non-empty cart.
        await app.PostAsync("/cart/add/1", ("quantity", "1"));
        var (_, page) = await app.GetAsync("/checkout/paymentinfo");
        Assert.Contains("Pay by PayPal", page);
        // The view component must render both the method description and the button element the
        // checkout script looks for.
        Assert.Contains("id=\"paypalstandardpro-button\"", page);
    }

    [Fact]
    public async Task PayInAuthorizeModeThroughTheConfirmPage()
    {
        // With the confirm page on, approving at PayPal returns the shopper to a confirm page, and
        // the order is only placed when that page is posted.
        await app.PaymentModeAsync(TransactMode.Authorize, showConfirmPage: true);
        // StartPaymentAsync adds the product to the cart and asks for an approval URL; that URL is
        // then followed at PayPal with the approve action.
        var approval = await app.StartPaymentAsync("BOOK-1");
        var (_, confirmPage) = await app.AtPayPalAsync((string)approval["approvalurl"], "approve");
        Assert.Contains("Confirm order", confirmPage);

        // Posting the confirm form redirects to an address whose last segment is the new order id.
        var (url, _) = await app.PostAsync("/PayPalStandardProPayment/ConfirmOrderPOST", ("confirm", ""));
        var order = app.Data.GetById<Order>(int.Parse(url.Segments.Last()));
        // In Authorize mode the payment is only authorized, so an authorization id is expected; 30
        // is the order total for one BOOK-1.
        Assert.Equal((PaymentStatus.Authorized, 30m), (order.PaymentStatus, order.OrderTotal));
        Assert.NotNull(order.AuthorizationTransactionId);
    }

    [Fact]
    public async Task PayInCaptureModeWithoutTheConfirmPage()
    {
        await app.PaymentModeAsync(TransactMode.AuthorizeAndCapture, showConfirmPage: false);
        // The fee is set just around PayAsync and reset straight after, so it applies to this
        // order alone.
        await app.ConfigureAsync(s => s.AdditionalFee = 1.5m);
        var order = await app.PayAsync("BOOK-1", "BOOK-1", "MUG-1");
        await app.ConfigureAsync(s => s.AdditionalFee = 0);
        // 69 is the expected total for two BOOK-1 and one MUG-1 under the fee set above;
        // AuthorizeAndCapture gives Paid with a capture id at once.
        Assert.Equal((PaymentStatus.Paid, 69m), (order.PaymentStatus, order.OrderTotal));
        Assert.NotNull(order.CaptureTransactionId);
        Assert.Contains(Notes(order), n => n.Note.StartsWith("PayPal payment executed"));

        //the US address goes with its state
        var client = app.PayPalClient(await app.SettingsAsync());
        // The capture's supplementary_data links back to the PayPal order, whose first purchase
        // unit holds the shipping address the plug-in sent.
        var capture = await client.GetAsync<JObject>("v2/payments/captures/" + order.CaptureTransactionId);
        var paypalOrder = await client.GetAsync<JObject>("v2/checkout/orders/" + capture.SelectToken("supplementary_data.related_ids.order_id"));
        // admin_area_1 carries the state code, so NY is expected for the test customer's US
        // address.
        Assert.Equal("NY", (string)paypalOrder.SelectToken("purchase_units[0].shipping.address.admin_area_1"));
    }

    [Fact]
    public async Task PayInTheShoppersCurrencyWithMultiCurrency()
    {
        await app.PaymentModeAsync(TransactMode.AuthorizeAndCapture, showConfirmPage: false);
        // With multi-currency on, the plug-in charges in the shopper's working currency instead of
        // the primary one.
        await app.ConfigureAsync(s => s.SupportMultiCurrency = true);
        // Switches the working currency through the storefront route, using the currency's id
        // looked up by code.
        Task ChangeCurrencyAsync(string code) => app.PostAsync($"/changecurrency/{app.Data.FirstOrDefault<Currency>(c => c.CurrencyCode == code).Id}");
        await ChangeCurrencyAsync("EUR");
        try
        {
            var order = await app.PayAsync("BOOK-1");
            var capture = await app.PayPalClient(await app.SettingsAsync()).GetAsync<JObject>("v2/payments/captures/" + order.CaptureTransactionId);
            // The order total stays 30 in the primary currency while PayPal captured 27.60 EUR, so
            // a note saying the amounts do not match would show a wrong comparison.
            Assert.Equal((PaymentStatus.Paid, 30m, "EUR", "27.60"), (order.PaymentStatus, order.OrderTotal, (string)capture["amount"]["currency_code"], (string)capture["amount"]["value"]));
            Assert.DoesNotContain(Notes(order), n => n.Note.Contains("does not match"));
        }
        finally
        {
            // Restores USD and turns multi-currency off even when an assertion above fails.
            await ChangeCurrencyAsync("USD");
            await app.ConfigureAsync(s => s.SupportMultiCurrency = false);
        }
    }

    [Fact]
    public async Task CancelAtPayPalPlacesNoOrder()
    {
        // The order count is taken first to show the cancel path adds no order.
        var orders = app.Data.Count<Order>();
        var approval = await app.StartPaymentAsync("MUG-1");
        var (url, _) = await app.AtPayPalAsync((string)approval["approvalurl"], "cancel");
        // Cancelling at PayPal sends the shopper back to the payment info page.
        Assert.Equal("/checkout/paymentinfo", url.AbsolutePath);
        Assert.Equal(orders, app.Data.Count<Order>());
    }

    [Fact]
    public async Task SubscribeThenCancelTheSubscription()
    {
        await app.PaymentModeAsync(TransactMode.Authorize, showConfirmPage: false);
        await app.EnsureWebhookAsync();
        // MAG-12 is recurring, so paying for it creates a recurring payment and a PayPal
        // subscription whose id is kept on the order.
        var order = await app.PayAsync("MAG-12");
        var recurring = app.Data.FirstOrDefault<RecurringPayment>(r => r.InitialOrderId == order.Id);
        Assert.True(recurring.IsActive);
        Assert.NotNull(order.SubscriptionTransactionId);

        //PayPal reports the payment taken at approval, then the next cycle's
        const string sale = "PAYMENT.SALE.COMPLETED";
        // The first sale event is the payment taken at approval and only marks the initial order
        // paid; the second counts as the next cycle and creates a new order.
        await app.SendWebhookAsync(order.SubscriptionTransactionId, sale);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        await app.SendWebhookAsync(order.SubscriptionTransactionId, sale);
        var history = app.Data.Where<RecurringPaymentHistory>(h => h.RecurringPaymentId == recurring.Id);
        var next = app.Data.GetById<Order>(history.Last().OrderId);
        // Two history entries are expected, one for each event; the newest points at the order for
        // the second cycle, which copies the customer and total but has its own capture id.
        Assert.Equal((2, PaymentStatus.Paid, order.CustomerId, order.OrderTotal), (history.Count, next.PaymentStatus, next.CustomerId, next.OrderTotal));
        Assert.NotEqual(order.CaptureTransactionId, next.CaptureTransactionId);

        // Cancelling must deactivate the recurring payment in the store and cancel the
        // subscription at PayPal.
        Assert.Empty(await AdminAsync(ops => ops.CancelRecurringPaymentAsync(recurring)));
        Assert.False(app.Data.GetById<RecurringPayment>(recurring.Id).IsActive);
        var subscription = await app.PayPalClient(await app.SettingsAsync()).GetAsync<SubscriptionDetail>("v1/billing/subscriptions/" + order.SubscriptionTransactionId);
        Assert.Equal("CANCELLED", subscription.Status);
        // After cancellation a sale event yields no deliveries and adds no history entry, so the
        // count stays at two.
        Assert.Null(await app.SendWebhookAsync(order.SubscriptionTransactionId, sale));
        Assert.Equal(2, app.Data.Where<RecurringPaymentHistory>(h => h.RecurringPaymentId == recurring.Id).Count);
    }

    [Fact]
    public async Task CaptureThenRefund()
    {
        await app.PaymentModeAsync(TransactMode.Authorize, showConfirmPage: false);
        var order = await app.PayAsync("BOOK-1");

        // Capturing an authorized order turns it Paid and stores a capture id, which the refund
        // then uses.
        Assert.Empty(await AdminAsync(ops => ops.CaptureAsync(order)));
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.NotNull(order.CaptureTransactionId);

        Assert.Empty(await AdminAsync(ops => ops.RefundAsync(order)));
        Assert.Equal(PaymentStatus.Refunded, order.PaymentStatus);
    }

    [Fact]
    public async Task PartialRefund()
    {
        await app.PaymentModeAsync(TransactMode.AuthorizeAndCapture, showConfirmPage: false);
        var order = await app.PayAsync("BOOK-1");
        // Refunding 5 of the total leaves the order PartiallyRefunded with 5 recorded as refunded.
        Assert.Empty(await AdminAsync(ops => ops.PartiallyRefundAsync(order, 5m)));
        Assert.Equal((PaymentStatus.PartiallyRefunded, 5m), (order.PaymentStatus, order.RefundedAmount));
    }

    [Fact]
    public async Task Void()
    {
        await app.PaymentModeAsync(TransactMode.Authorize, showConfirmPage: false);
        var order = await app.PayAsync("MUG-1");
        Assert.Empty(await AdminAsync(ops => ops.VoidAsync(order)));
        // Voiding an authorization with nothing captured sets the order to Voided.
        Assert.Equal(PaymentStatus.Voided, order.PaymentStatus);
    }

    [Fact]
    public async Task WebhookSignedByPayPalMarksTheOrderPaidAndABadSignatureGets400()
    {
        await app.PaymentModeAsync(TransactMode.Authorize, showConfirmPage: false);
        await app.EnsureWebhookAsync();
        var order = await app.PayAsync("EBOOK-1");
        // The capture is made directly at PayPal with no amount given, so only the webhook can
        // tell the store about it.
        var capture = await app.CaptureAtPayPalAsync(order, null);

        var deliveries = await app.SendWebhookAsync(capture.Id);
        // A delivery with status 200 shows the signed event was accepted; the order then carries
        // that capture id and is Paid.
        Assert.Contains(deliveries, d => (int)d["status_code"] == 200);
        Assert.Equal((PaymentStatus.Paid, capture.Id), (order.PaymentStatus, order.CaptureTransactionId));

        // Hand-built webhook request with a valid-looking capture body and all transmission
        // headers, but a signature PayPal did not produce.
        using var forged = new HttpRequestMessage(HttpMethod.Post, "/Plugins/paymentpaypalstandardpro/Webhook/")
        {
            Content = new StringContent($"{{\"id\":\"WH-1\",\"resource_type\":\"capture\",\"resource\":{{\"id\":\"{capture.Id}\",\"status\":\"COMPLETED\"}}}}", Encoding.UTF8, "application/json")
        };
        foreach (var (name, value) in new[] { ("PAYPAL-TRANSMISSION-ID", Guid.NewGuid().ToString()), ("PAYPAL-TRANSMISSION-TIME", "2025-01-01T00:00:00Z"),
            ("PAYPAL-TRANSMISSION-SIG", "forged"), ("PAYPAL-CERT-URL", AppFixture.PayPalUrl + "/v1/notifications/certs/CERT-STANDIN"), ("PAYPAL-AUTH-ALGO", "SHA256withRSA") })
            forged.Headers.Add(name, value);
        using var response = await app.Client.SendAsync(forged);
        // A 400 shows the signature check rejects the request before the capture is acted on.
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task PostProcessRedirectsToPayPal()
    {
        await app.PaymentModeAsync(TransactMode.Authorize, showConfirmPage: false);
        app.EmptyCart();
        // NewOrder creates a 12.5 order directly, and the history page must offer it with an
        // orderId field.
        var order = app.NewOrder(12.5m);
        Assert.Contains($"name=\"orderId\" value=\"{order.Id}\"", (await app.GetAsync("/order/history")).body);
        // PostProcessAsync returns the redirect location, a PayPal checkout address with a token,
        // whose page shows the amount as 12.50 USD.
        var location = await app.PostProcessAsync(order);
        Assert.StartsWith(AppFixture.PayPalUrl + "/checkoutnow?token=", location);
        Assert.Contains("12.50 USD", (await app.GetAsync(location)).body);

        await app.ConfigureAsync(s => s.CreateOrderMode = CreateOrderMode.BeforePayment);
        var (_, history) = await app.GetAsync("/order/history");
        // The mode is switched back before asserting, so a failure cannot leave BeforePayment set
        // for other tests.
        await app.ConfigureAsync(s => s.CreateOrderMode = CreateOrderMode.AfterPayment);
        Assert.DoesNotContain("Complete payment", history);
    }
}
