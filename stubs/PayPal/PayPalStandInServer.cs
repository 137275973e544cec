// Stands in for PayPal's REST API (not PayPal's code): an in-process server on a loopback URL, written from the plug-in's calls.
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayPalStandIn;

/// <summary>
/// A small working replacement of PayPal's REST API (OAuth token, orders, payments, catalog products,
/// billing plans and subscriptions, webhooks), the buyer's approval page and a tester's webhook sender.
/// State lives in memory for the life of the server.
/// </summary>
public sealed class PayPalStandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private PayPalStandInServer(WebApplication app, string url)
    {
        _app = app;
        Url = url;
    }

    /// <summary>
    /// Base URL of the server (no trailing slash); the plug-in's PayPal API URL setting points here
    /// </summary>
    public string Url { get; }

    /// <summary>
    /// Starts the server on the given loopback URL (e.g. http://127.0.0.1:5081); the token endpoint accepts only the given credentials
    /// </summary>
    public static async Task<PayPalStandInServer> StartAsync(string url, string clientId, string clientSecret)
    {
        url = url.TrimEnd('/');
        var api = new PayPalApi(url, clientId, clientSecret);

        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().UseUrls(url);
        builder.Services.AddRoutingCore();
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            var isApi = path.StartsWith("/v1/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/v2/", StringComparison.OrdinalIgnoreCase);
            if (isApi && !path.Equals("/v1/oauth2/token", StringComparison.OrdinalIgnoreCase) && !api.IsValidBearer(context.Request.Headers.Authorization))
            {
                await WriteAsync(context, ApiError.AuthenticationFailure().ToReply());
                return;
            }

            await next(context);
        });
        app.UseRouting();

        app.MapPost("/v1/oauth2/token", async context => await WriteAsync(context, api.IssueToken(context.Request.Headers.Authorization, await ReadFormAsync(context))));

        app.MapPost("/v2/checkout/orders", Handle(api, (id, body) => api.CreateOrder(body)));
        app.MapGet("/v2/checkout/orders/{id}", Handle(api, (id, body) => api.GetOrder(id)));
        app.MapPost("/v2/checkout/orders/{id}/authorize", Handle(api, (id, body) => api.PayOrder(id, "AUTHORIZE")));
        app.MapPost("/v2/checkout/orders/{id}/capture", Handle(api, (id, body) => api.PayOrder(id, "CAPTURE")));
        app.MapPost("/v2/payments/authorizations/{id}/capture", Handle(api, (id, body) => api.CaptureAuthorization(id, body)));
        app.MapPost("/v2/payments/authorizations/{id}/void", Handle(api, (id, body) => api.VoidAuthorization(id)));
        app.MapGet("/v2/payments/captures/{id}", Handle(api, (id, body) => api.GetCapture(id)));
        app.MapPost("/v2/payments/captures/{id}/refund", Handle(api, (id, body) => api.RefundCapture(id, body)));

        app.MapPost("/v1/catalogs/products", Handle(api, (id, body) => api.CreateProduct(body)));
        app.MapPost("/v1/billing/plans", Handle(api, (id, body) => api.CreatePlan(body)));
        app.MapGet("/v1/billing/plans/{id}", Handle(api, (id, body) => api.GetPlan(id)));
        app.MapPost("/v1/billing/subscriptions", Handle(api, (id, body) => api.CreateSubscription(body)));
        app.MapGet("/v1/billing/subscriptions/{id}", Handle(api, (id, body) => api.GetSubscription(id)));
        app.MapPost("/v1/billing/subscriptions/{id}/cancel", Handle(api, (id, body) => api.CancelSubscription(id, body)));

        app.MapPost("/v1/notifications/webhooks", Handle(api, (id, body) => api.CreateWebhook(body)));
        app.MapGet("/v1/notifications/webhooks", Handle(api, (id, body) => api.ListWebhooks()));
        app.MapGet("/v1/notifications/webhooks/{id}", Handle(api, (id, body) => api.GetWebhook(id)));
        app.MapPost("/v1/notifications/verify-webhook-signature", Handle(api, (id, body) => api.VerifyWebhookSignature(body)));

        //the buyer's side: approval pages behind the "approve" links
        app.MapMethods(BuyerPages.OrderPath, new[] { "GET", "POST" }, async context => await BuyerPages.OrderPageAsync(context, api));
        app.MapMethods(BuyerPages.SubscriptionPath, new[] { "GET", "POST" }, async context => await BuyerPages.SubscriptionPageAsync(context, api));

        //the tester's side: have a signed webhook event sent to the registered webhook URLs
        app.MapPost("/standin/webhooks/send", async context => await WriteAsync(context, await api.SendWebhookEventAsync(await ReadFormAsync(context))));

        app.MapFallback(async context => await WriteAsync(context, new ApiError(404, "RESOURCE_NOT_FOUND", "The specified resource does not exist.").ToReply()));

        await app.StartAsync();

        return new PayPalStandInServer(app, url);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>
    /// Wraps an API handler: reads the JSON body, runs the handler under the state lock, writes the reply or PayPal's error
    /// </summary>
    private static RequestDelegate Handle(PayPalApi api, Func<string, JObject, Reply> handler)
    {
        return async context =>
        {
            Reply reply;
            try
            {
                var body = await ReadJsonAsync(context);
                var id = context.Request.RouteValues["id"] as string;
                lock (api.Sync)
                    reply = handler(id, body);
            }
            catch (ApiError error)
            {
                reply = error.ToReply();
            }

            await WriteAsync(context, reply);
        };
    }

    private static async Task<JObject> ReadJsonAsync(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text))
            return null;

        JToken token;
        try
        {
            token = PayPalApi.ParseJson(text);
        }
        catch (JsonException)
        {
            throw ApiError.MalformedJson();
        }

        if (token.Type == JTokenType.Null)
            return null;

        return token as JObject ?? throw ApiError.MalformedJson();
    }

    /// <summary>
    /// Form fields and query string fields together (form fields win)
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadFormAsync(HttpContext context)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in context.Request.Query)
            fields[pair.Key] = pair.Value.ToString();

        if (context.Request.HasFormContentType)
        {
            var form = await context.Request.ReadFormAsync();
            foreach (var pair in form)
                fields[pair.Key] = pair.Value.ToString();
        }

        return fields;
    }

    internal static async Task WriteAsync(HttpContext context, Reply reply)
    {
        context.Response.StatusCode = reply.Status;
        context.Response.Headers["Paypal-Debug-Id"] = reply.Body?["debug_id"]?.ToString() ?? PayPalApi.NewDebugId();
        if (reply.Body is null)
            return;

        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(reply.Body.ToString(Formatting.None));
    }
}
