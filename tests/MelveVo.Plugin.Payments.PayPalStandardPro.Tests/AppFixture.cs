// The example host in-process (Kestrel on loopback) with its PayPal and licence stand-ins, shared by all tests.
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.PayPalStandardPro;
using MelveVo.Plugin.Payments.PayPalStandardPro.Domain;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.StandIn;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Tests;

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }

public sealed class AppFixture : IAsyncLifetime
{
    //not the example's default ports, so that a running example does not clash
    public const string AppUrl = "http://127.0.0.1:5180", PayPalUrl = "http://127.0.0.1:5181", LicenceUrl = "http://127.0.0.1:5182";

    private readonly WebApplicationFactory<Program> _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
        .UseContentRoot(AppContext.BaseDirectory)
        .UseSetting("urls", AppUrl)
        .UseSetting("PayPalStandIn:Url", PayPalUrl)
        .UseSetting("LicenceStandIn:Url", LicenceUrl));

    public HttpClient Client { get; } = new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() })
    {
        BaseAddress = new Uri(AppUrl)
    };

    public IServiceProvider Services => _factory.Services;

    public NopStandInData Data => Services.GetRequiredService<NopStandInData>();

    public Task InitializeAsync()
    {
        _factory.UseKestrel(5180);
        _factory.StartServer();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await _factory.DisposeAsync();
    }

    /// <summary>Runs an action with the services of a new scope</summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public Task<PayPalStandardProPaymentSettings> SettingsAsync() =>
        InScopeAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<PayPalStandardProPaymentSettings>());

    /// <summary>Changes and saves the plug-in's settings</summary>
    public Task ConfigureAsync(Action<PayPalStandardProPaymentSettings> change) => InScopeAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
        return true;
    });

    /// <summary>The payment settings every payment test starts from</summary>
    public Task PaymentModeAsync(TransactMode mode, bool showConfirmPage) => ConfigureAsync(s =>
    {
        s.TransactMode = mode;
        s.ShowConfirmPage = showConfirmPage;
        s.AdditionalFee = 0;
        s.AdditionalFeePercentage = false;
        s.SupportMultiCurrency = false;
        s.IgnoreOrderItems = false;
    });

    private string _webhookId;

    /// <summary>
    /// The plug-in's webhook: created once through the settings page ("Create webhook"); later put back in the settings when a test
    /// lost it (PayPal refuses a second webhook for the same URL)
    /// </summary>
    public async Task<string> EnsureWebhookAsync()
    {
        if (_webhookId == null)
        {
            await PostAsync("/Admin/PayPalStandardProSettings/Configure", ("createwebhook", "createwebhook"));
            _webhookId = (await SettingsAsync()).WebhookId;
            Assert.False(string.IsNullOrEmpty(_webhookId));
        }
        await ConfigureAsync(s => s.WebhookId = _webhookId);
        return _webhookId;
    }

    public PayPalV2Client PayPalClient(PayPalStandardProPaymentSettings settings) => PaypalHelper.GetApiClient(settings);

    #region Browsing

    /// <summary>GET, following redirects by hand across the app and the PayPal stand-in</summary>
    public async Task<(Uri url, string body)> GetAsync(string url) => await FollowAsync(await Client.GetAsync(url));

    /// <summary>POST a form, following redirects by hand</summary>
    public async Task<(Uri url, string body)> PostAsync(string url, params (string name, string value)[] fields) =>
        await FollowAsync(await Client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.name, f.value)))));

    private async Task<(Uri url, string body)> FollowAsync(HttpResponseMessage response)
    {
        for (var i = 0; i < 10 && response.Headers.Location != null; i++)
        {
            var next = new Uri(response.RequestMessage.RequestUri, response.Headers.Location);
            response.Dispose();
            response = await Client.GetAsync(next);
        }

        using (response)
            return (response.RequestMessage.RequestUri, await response.Content.ReadAsStringAsync());
    }

    public void EmptyCart() => Data.Delete<ShoppingCartItem>(item => item.CustomerId == Data.CurrentCustomerId);

    /// <summary>Empties the cart, adds the products (by SKU), opens the payment-info step and asks the plug-in for the approval URL</summary>
    public async Task<JObject> StartPaymentAsync(params string[] skus)
    {
        EmptyCart();
        foreach (var sku in skus)
            await PostAsync($"/cart/add/{Data.FirstOrDefault<Nop.Core.Domain.Catalog.Product>(p => p.Sku == sku).Id}", ("quantity", "1"));
        await GetAsync("/checkout/paymentinfo");
        var (_, json) = await PostAsync("/PayPalStandardProPayment/GetApprovalUrl");
        return JObject.Parse(json);
    }

    /// <summary>On the stand-in's approval page, clicks Approve or Cancel; returns where the buyer lands back in the store</summary>
    public async Task<(Uri url, string body)> AtPayPalAsync(string approvalUrl, string action)
    {
        var (pageUrl, page) = await GetAsync(approvalUrl);
        var hidden = Regex.Match(page, "type=\"hidden\" name=\"(\\w+)\" value=\"([^\"]*)\"");
        return await PostAsync(pageUrl.ToString(), (hidden.Groups[1].Value, WebUtility.HtmlDecode(hidden.Groups[2].Value)), ("action", action));
    }

    /// <summary>Pays the products with PayPal, approved at the stand-in (settings without the confirm page); returns the placed order</summary>
    public async Task<Order> PayAsync(params string[] skus)
    {
        var approval = await StartPaymentAsync(skus);
        Assert.True((bool)approval["success"], (string)approval["message"]);
        var (url, body) = await AtPayPalAsync((string)approval["approvalurl"], "approve");
        Assert.True(url.AbsolutePath.StartsWith("/checkout/completed/"), body);
        return Data.GetById<Order>(int.Parse(url.Segments.Last()));
    }

    #endregion

    #region PayPal's side

    /// <summary>Captures an order's authorization at PayPal (as from PayPal's site), in full or the given amount</summary>
    public async Task<AuthorizationCaptureResponse> CaptureAtPayPalAsync(Order order, string amount)
    {
        var client = PayPalClient(await SettingsAsync());
        var path = $"v2/payments/authorizations/{order.AuthorizationTransactionId}/capture";
        return amount == null
            ? await client.PostEmptyAsync<AuthorizationCaptureResponse>(path)
            : await client.PostAsync<AuthorizationCaptureResponse>(path, new AuthorizationCaptureRequest { Amount = new Money { CurrencyCode = "USD", Value = amount }, IsFinalCapture = true });
    }

    /// <summary>
    /// Has the PayPal stand-in sign and send an event: PAYMENT.CAPTURE.COMPLETED for a capture, or PAYMENT.SALE.COMPLETED (the next payment)
    /// for a subscription; returns its deliveries, null when it refused
    /// </summary>
    public async Task<JArray> SendWebhookAsync(string id, string eventType = "PAYMENT.CAPTURE.COMPLETED")
    {
        var (_, json) = await PostAsync(PayPalUrl + "/standin/webhooks/send", (eventType == "PAYMENT.SALE.COMPLETED" ? "subscription_id" : "capture_id", id), ("event_type", eventType));
        return (JArray)JObject.Parse(json)["deliveries"];
    }

    #endregion

    #region The host's side

    /// <summary>An order of the current customer, as the host places it, with items of the given products</summary>
    public Order NewOrder(decimal total, params int[] productIds)
    {
        var order = Data.Insert(new Order
        {
            StoreId = Data.CurrentStoreId, CustomerId = Data.CurrentCustomerId, OrderGuid = Guid.NewGuid(), OrderTotal = total, CustomerCurrencyCode = "USD",
            CurrencyRate = 1, OrderStatus = OrderStatus.Pending, PaymentStatus = PaymentStatus.Pending, PaymentMethodSystemName = PayPalStandardProDefaults.SystemName, CreatedOnUtc = DateTime.UtcNow
        });
        order.CustomOrderNumber = order.Id.ToString();
        foreach (var productId in productIds)
            Data.Insert(new Nop.Core.Domain.Orders.OrderItem { OrderItemGuid = Guid.NewGuid(), OrderId = order.Id, ProductId = productId, Quantity = 1 });
        return order;
    }

    /// <summary>"Complete payment" on My orders: the host's post-process step; returns where the plug-in redirects the buyer</summary>
    public async Task<string> PostProcessAsync(Order order)
    {
        using var response = await Client.PostAsync("/checkout/completepayment", new FormUrlEncodedContent(new[] { KeyValuePair.Create("orderId", order.Id.ToString()) }));
        return response.Headers.Location?.OriginalString;
    }

    #endregion
}
