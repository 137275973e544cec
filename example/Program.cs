// The example host: loads the plug-in as the store host does (stubs/Nop), starts the PayPal and licence stand-ins,
// seeds the store and serves the host's pages; the plug-in's own classes do the work.
using Example;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Nop.StandIn;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });

//the app's own address (--urls or ASPNETCORE_URLS), the stand-ins' addresses
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls(ExampleSetup.DefaultUrl);
var setup = new ExampleSetup
{
    StoreUrl = (builder.Configuration["urls"] ?? ExampleSetup.DefaultUrl).Split(';')[0].TrimEnd('/') + "/",
    PayPalUrl = builder.Configuration["PayPalStandIn:Url"] ?? "http://127.0.0.1:5081",
    LicenceUrl = builder.Configuration["LicenceStandIn:Url"] ?? "http://127.0.0.1:5082"
};
builder.Services.AddSingleton(setup);
builder.Services.AddHostedService<ExampleStartup>();

//the host: its services, the plug-in from Plugins/Payments.PayPalStandardPro/, views compiled at run time
var pluginDirectory = Path.Combine(AppContext.BaseDirectory, "Plugins", "Payments.PayPalStandardPro");
builder.Services.AddNopHost(builder.Configuration, pluginDirectory)
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));

var app = builder.Build();
app.UseNopHost();
app.Run();

public partial class Program { }
