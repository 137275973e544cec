// The rules and error paths the jobs rest on: the plug-in's classes called directly, or the error answers of its pages.
using System.Reflection;
using MelveVo.Plugin.Payments.PayPalStandardPro.Domain;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using PayPalStandIn;
using OrderItem = MelveVo.Plugin.Payments.PayPalStandardPro.PayPal.OrderItem;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Tests;

/// <summary>
/// Shares the "app" collection with the job tests, so all of them run in sequence on one host and
/// one data set.
/// </summary>
[Collection("app")]
public class RuleTests(AppFixture app)
{
    [Fact]
    public async Task GetPaymentStatusMapsPayPalStates()
    {
        var service = await app.InScopeAsync(services => Task.FromResult(services.GetRequiredService<IPayPalService>()));
        // The map includes a lowercase approved state, gives Voided for both VOIDED and DENIED,
        // and lets any state it does not list, FAILED included, fall back to Pending.
        var expected = new Dictionary<string, PaymentStatus>
        {
            ["COMPLETED"] = PaymentStatus.Paid, ["approved"] = PaymentStatus.Authorized, ["VOIDED"] = PaymentStatus.Voided, ["DENIED"] = PaymentStatus.Voided,
            ["REFUNDED"] = PaymentStatus.Refunded, ["PARTIALLYREFUNDED"] = PaymentStatus.PartiallyRefunded, ["FAILED"] = PaymentStatus.Pending, ["NEW_STATE"] = PaymentStatus.Pending
        };
        Assert.Equal(expected, expected.Keys.ToDictionary(state => state, service.GetPaymentStatus));
        // A null state also gives Pending.
        Assert.Equal(PaymentStatus.Pending, service.GetPaymentStatus(null));
    }

    [Fact]
    public void PaypalHelperRoundsZeroDecimalCurrenciesAndValidatesIds()
    {
        // JPY and KRW have no minor unit, so 1234.56 becomes 1235; USD keeps two decimals, so
        // 12.3456 becomes 12.35; the currency codes are given in lowercase too.
        Assert.Equal(("1235", "12.35", 1235m), (1234.56m.FormatAmount("JPY"), 12.3456m.FormatAmount("usd"), PaypalHelper.RoundAmount(1234.56m, "krw")));
        Assert.True(PaypalHelper.IsValidId("5O190127TN364715T"));
        // Ids are refused when null, empty, containing slashes or dots as in a path, or 26 letters
        // long, even though that last one is only letters.
        Assert.All(new[] { null, "", "../v1/notifications", "ABCDEFGHIJKLMNOPQRSTUVWXYZ" }, id => Assert.False(PaypalHelper.IsValidId(id)));
    }

    [Fact]
    public async Task AmountBreakdownFixesTheDiscountWhenItemsAndTotalDiffer()
    {
        async Task<(AmountBreakdown breakdown, List<OrderItem> items)> BreakdownAsync(decimal orderTotal) => await app.InScopeAsync(async services =>
        {
            var items = new List<OrderItem> { new() { Name = "Paper book", UnitAmount = new Money { CurrencyCode = "USD", Value = "10.00" }, Quantity = "2" } };
            // The private GetAmountDetailsAsync is called by reflection, so its argument order
            // below must match its parameters or the call fails at run time.
            var method = typeof(PayPalService).GetMethod("GetAmountDetailsAsync", BindingFlags.Instance | BindingFlags.NonPublic);
            // One item line of two at 10.00, an empty cart and USD are passed; only the order
            // total varies between the two calls.
            var task = (Task<AmountBreakdown>)method.Invoke(services.GetRequiredService<IPayPalService>(), new object[]
            {
                app.Data.GetById<Customer>(app.Data.CurrentCustomerId), new PayPalPaymentRequest { OrderTotal = orderTotal }, new List<ShoppingCartItem>(), items,
                app.Data.FirstOrDefault<Currency>(c => c.CurrencyCode == "USD"), false
            });
            // The item list is returned as well, because the method may append to it.
            return (await task, items);
        });

        //items above the total: the difference is a discount
        var (breakdown, items) = await BreakdownAsync(15m);
        // A total of 15 under items of 20.00 becomes a 5.00 discount, and the item list stays at
        // one line.
        Assert.Equal(("20.00", "5.00", 1), (breakdown.ItemTotal.Value, breakdown.Discount?.Value, items.Count));

        //total above the items: no negative discount, an item makes up the difference
        (breakdown, items) = await BreakdownAsync(25m);
        Assert.Equal(("25.00", null), (breakdown.ItemTotal.Value, breakdown.Discount));
        // A total of 25 over items of 20.00 is made up by appending a 5.00 item named
        // paypalhelper-discount-fix, bringing the item total to 25.00 with no discount.
        Assert.Equal(("paypalhelper-discount-fix", "5.00"), (items.Last().Name, items.Last().UnitAmount.Value));
    }

    [Fact]
    public void PaymentDetailsHelperFormatsAvsCvv2CardAndPayer()
    {
        var payment = new PayPalPaymentResult();
        // The AVS code is trimmed of spaces, and the card brand and type are shown as Visa and
        // Credit; the note joins its lines with the platform newline.
        PaymentDetailsHelper.ApplyPaymentDetails(payment, new ProcessorResponse { AvsCode = " Y ", CvvCode = "M" },
            new PaymentSourceResponse { Card = new CardResponse { Brand = "VISA", LastDigits = "1234", Type = "CREDIT" } });
        Assert.Equal(string.Join(Environment.NewLine, "PayPal payment details", "AVS result: Y - Address and 5 digit code match", "CVV2 result: M - Match",
            "Paid with: Card - Visa ending 1234 (Credit)"), PaymentDetailsHelper.FormatOrderNote(payment));

        // The same code Y reads differently for MASTERCARD, so the card brand picks the AVS
        // wording.
        Assert.Equal("Y - Address match", PaymentDetailsHelper.FormatAvs("Y", "MASTERCARD"));
        // For a PayPal wallet the payer line starts with the email followed by the account id.
        var payer = PaymentDetailsHelper.FormatPayerAccount(new PaymentSourceResponse { PayPal = new PayPalWalletResponse { EmailAddress = "buyer@example.com", AccountId = "QYR5Z8XDVJNXQ" } });
        Assert.StartsWith("buyer@example.com - PayPal account QYR5Z8XDVJNXQ", payer);
    }

    [Fact]
    public async Task PayPalV2ClientParsesPayPalErrors()
    {
        var client = app.PayPalClient(await app.SettingsAsync());
        // PayPal's error body for an unknown order is turned into a PayPalV2Exception carrying the
        // error name and exactly one detail issue.
        var error = await Assert.ThrowsAsync<PayPalV2Exception>(() => client.GetAsync<GetOrderResponse>("v2/checkout/orders/NOSUCHORDER1"));
        Assert.Equal(("RESOURCE_NOT_FOUND", "INVALID_RESOURCE_ID"), (error.ErrorName, error.Details.Single().Issue));
    }

    [Fact]
    public async Task PayPalV2ClientRefreshesTheTokenOn401()
    {
        const string url = "http://127.0.0.1:5183";
        var client = new PayPalV2Client("refresh-client", "refresh-secret", true, null, url);
        // The first server instance issues a token that the client keeps for its next request.
        await using (await PayPalStandInServer.StartAsync(url, "refresh-client", "refresh-secret"))
            await client.GetAsync<JObject>("v1/notifications/webhooks");

        //a new PayPal (stand-in) does not know the cached token: 401, then a new token and the request again
        await using (await PayPalStandInServer.StartAsync(url, "refresh-client", "refresh-secret"))
            Assert.NotNull((await client.GetAsync<JObject>("v1/notifications/webhooks"))["webhooks"]);
    }

    /// <summary>
    /// A subscription has one billing cycle, so an order mixing a weekly and a monthly recurring
    /// product must be refused.
    /// </summary>
    [Fact]
    public async Task RecurringProductsWithDifferingCyclesAreRefused()
    {
        await app.PaymentModeAsync(TransactMode.Authorize, showConfirmPage: false);
        // NEWS-W is inserted only when missing, since the shared data may already hold it from an
        // earlier run.
        var weekly = app.Data.FirstOrDefault<Product>(p => p.Sku == "NEWS-W") ?? app.Data.Insert(new Product
        {
            Name = "Weekly newsletter", Sku = "NEWS-W", Price = 1m, IsRecurring = true, RecurringCycleLength = 1,
            RecurringCyclePeriod = RecurringProductCyclePeriod.Weeks, RecurringTotalCycles = 12
        });
        var monthly = app.Data.FirstOrDefault<Product>(p => p.Sku == "MAG-12");
        var order = app.NewOrder(5.99m, monthly.Id, weekly.Id);

        // The refusal sends the shopper back to paymentinfo with errors, and no redirect note is
        // written, so no PayPal order was started.
        Assert.StartsWith("paymentinfo?Errors=", await app.PostProcessAsync(order));
        Assert.DoesNotContain(app.Data.Where<OrderNote>(n => n.OrderId == order.Id), n => n.Note.StartsWith("PayPal redirect url"));
    }

    [Fact]
    public async Task GetApprovalUrlRefusesAnEmptyCartAndABillingAddressWithoutEmail()
    {
        app.EmptyCart();
        var (_, json) = await app.PostAsync("/PayPalStandardProPayment/GetApprovalUrl");
        Assert.Equal((false, "Your cart is empty"), ((bool)JObject.Parse(json)["success"], (string)JObject.Parse(json)["message"]));

        // The billing address is changed in place in the shared data; the finally block puts the
        // email back so later tests still have one.
        var address = app.Data.GetById<Address>(app.Data.GetById<Customer>(app.Data.CurrentCustomerId).BillingAddressId ?? 0);
        var email = address.Email;
        address.Email = "";
        try
        {
            var answer = await app.StartPaymentAsync("EBOOK-1");
            Assert.False((bool)answer["success"]);
            Assert.StartsWith("No address in customer portfolio", (string)answer["message"]);
        }
        finally
        {
            address.Email = email;
        }
    }

    [Fact]
    public async Task ReturnWithAnotherTotalOrCurrencyPlacesNoOrder()
    {
        await app.PaymentModeAsync(TransactMode.Authorize, showConfirmPage: false);
        var orders = app.Data.Count<Order>();

        //the cart changed after the approval at PayPal
        var approval = await app.StartPaymentAsync("EBOOK-1");
        // Adding product 3 after approval raises the cart from 9.99 to 27.49, so the return at
        // PayPal must be refused with both totals shown.
        await app.PostAsync("/cart/add/3", ("quantity", "1"));
        var (_, page) = await app.AtPayPalAsync((string)approval["approvalurl"], "approve");
        Assert.Contains("The PayPal order total (9.99) does not match the cart total (27.49).", page);

        //the store's currency changed after the approval
        approval = await app.StartPaymentAsync("EBOOK-1");
        // The primary currency is changed after approval, and the return sends the shopper back to
        // payment info.
        await SetPrimaryCurrencyAsync("EUR");
        try
        {
            var (url, _) = await app.AtPayPalAsync((string)approval["approvalurl"], "approve");
            Assert.Equal("/checkout/paymentinfo", url.AbsolutePath);
        }
        finally
        {
            await SetPrimaryCurrencyAsync("USD");
        }
        // Neither return may have placed an order.
        Assert.Equal(orders, app.Data.Count<Order>());
    }

    /// <summary>
    /// Sets the primary store currency by code in a new scope; the true result only gives
    /// InScopeAsync a value to return.
    /// </summary>
    private Task SetPrimaryCurrencyAsync(string code) => app.InScopeAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        var currencySettings = await settingService.LoadSettingAsync<CurrencySettings>();
        currencySettings.PrimaryStoreCurrencyId = app.Data.FirstOrDefault<Currency>(c => c.CurrencyCode == code).Id;
        await settingService.SaveSettingAsync(currencySettings);
        return true;
    });

    [Fact]
    public async Task WebhookWithAnotherAmountLeavesTheOrderUnpaidWithANote()
    {
        await app.PaymentModeAsync(TransactMode.Authorize, showConfirmPage: false);
        await app.EnsureWebhookAsync();
        var order = await app.PayAsync("BOOK-1");
        // The capture at PayPal is made for 5.00, less than the order total, so the webhook's
        // amount will not match.
        var capture = await app.CaptureAtPayPalAsync(order, "5.00");

        await app.SendWebhookAsync(capture.Id);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        // The order stays Authorized, and a note records the alert with the amount PayPal
        // reported.
        Assert.Contains(app.Data.Where<OrderNote>(n => n.OrderId == order.Id), n => n.Note.StartsWith("WEBHOOK ALERT ORDER AMOUNT DOES NOT MATCH. PAYPAL=5.00 USD"));
    }
}
