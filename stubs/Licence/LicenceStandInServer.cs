// Stands in for the licence server: always refuses (HTTP 403), never issues or accepts any key.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LicenceStandIn;

/// <summary>
/// An in-process server on a loopback URL answering POST /api/licence/verify and POST /api/licence/trial
/// (JSON body {"serialNumber", "storeUrl", "systemName"}) with HTTP 403 and {"valid": false, "message": "..."}
/// </summary>
public sealed class LicenceStandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private LicenceStandInServer(WebApplication app, string url)
    {
        _app = app;
        Url = url;
    }

    /// <summary>
    /// Base URL of the server (no trailing slash); the plug-in's licence server URL setting points here
    /// </summary>
    public string Url { get; }

    /// <summary>
    /// Starts the server on the given loopback URL (e.g. http://127.0.0.1:5082)
    /// </summary>
    public static async Task<LicenceStandInServer> StartAsync(string url)
    {
        url = url.TrimEnd('/');

        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().UseUrls(url);
        builder.Services.AddRoutingCore();
        var app = builder.Build();
        app.UseRouting();

        app.MapPost("/api/licence/verify", context => RefuseAsync(context, "The serial number is not recognised."));
        app.MapPost("/api/licence/trial", context => RefuseAsync(context, "No trial is granted."));

        await app.StartAsync();

        return new LicenceStandInServer(app, url);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>
    /// Refuses: the message says the serial number is missing when it is empty, else the given reason
    /// </summary>
    private static async Task RefuseAsync(HttpContext context, string reason)
    {
        string serialNumber = null;
        try
        {
            using var reader = new StreamReader(context.Request.Body);
            serialNumber = (JToken.Parse(await reader.ReadToEndAsync()) as JObject)?["serialNumber"]?.ToString();
        }
        catch (JsonException)
        {
            //no readable body: same as no serial number
        }

        var message = string.IsNullOrWhiteSpace(serialNumber) ? "The serial number is missing." : reason;

        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(new JObject { ["valid"] = false, ["message"] = message }.ToString(Formatting.None));
    }
}
