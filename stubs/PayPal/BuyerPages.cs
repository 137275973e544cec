// Stands in for PayPal's REST API (not PayPal's code): the buyer's approval pages behind the "approve" links of orders and subscriptions.
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Http;

namespace PayPalStandIn;

/// <summary>
/// Where the buyer goes next (RedirectUrl), or what the page says when there is nowhere to go (Message)
/// </summary>
internal sealed record BuyerResult(string RedirectUrl, string Message);

/// <summary>
/// The approval pages: GET shows the amount with Approve and Cancel buttons; POST (action=approve|cancel) sends the buyer back to the store
/// </summary>
internal static class BuyerPages
{
    public const string OrderPath = "/checkoutnow";
    public const string SubscriptionPath = "/webapps/billing/subscriptions";

    public static Task OrderPageAsync(HttpContext context, PayPalApi api) =>
        PageAsync(context, api, "token", api.DescribeOrder, api.ApproveOrder, api.CancelOrder);

    public static Task SubscriptionPageAsync(HttpContext context, PayPalApi api) =>
        PageAsync(context, api, "ba_token", api.DescribeSubscription, api.ApproveSubscription, api.CancelSubscriptionApproval);

    private static async Task PageAsync(HttpContext context, PayPalApi api, string tokenName,
        Func<string, IReadOnlyList<string>> describe, Func<string, BuyerResult> approve, Func<string, BuyerResult> cancel)
    {
        string token = context.Request.Query[tokenName];
        string action = null;
        if (HttpMethods.IsPost(context.Request.Method) && context.Request.HasFormContentType)
        {
            var form = await context.Request.ReadFormAsync();
            token = form[tokenName].ToString() is { Length: > 0 } formToken ? formToken : token;
            action = form["action"];
        }

        // Either action takes effect at once, with no buyer sign-in, unlike PayPal's approval
        // page, where the buyer logs in to a PayPal account before approving.
        if (action is "approve" or "cancel")
        {
            BuyerResult result;
            lock (api.Sync)
                result = action == "approve" ? approve(token) : cancel(token);

            if (result.RedirectUrl is not null)
            {
                context.Response.Redirect(result.RedirectUrl);
                return;
            }

            await WritePageAsync(context, 200, new[] { result.Message }, null, null);
            return;
        }

        IReadOnlyList<string> lines;
        lock (api.Sync)
            lines = describe(token);

        if (lines is null)
            await WritePageAsync(context, 404, new[] { "Unknown or missing " + tokenName + "." }, null, null);
        else
            await WritePageAsync(context, 200, lines, tokenName, token);
    }

    private static async Task WritePageAsync(HttpContext context, int status, IEnumerable<string> lines, string tokenName, string token)
    {
        var html = HtmlEncoder.Default;
        var page = new StringBuilder();
        page.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>PayPal stand-in</title></head><body>");
        page.Append("<h1>PayPal stand-in: approve payment</h1>");
        foreach (var line in lines)
            page.Append("<p>").Append(html.Encode(line)).Append("</p>");
        if (tokenName is not null)
        {
            page.Append("<form method=\"post\">");
            page.Append($"<input type=\"hidden\" name=\"{tokenName}\" value=\"{html.Encode(token)}\">");
            page.Append("<button type=\"submit\" name=\"action\" value=\"approve\">Approve</button> ");
            page.Append("<button type=\"submit\" name=\"action\" value=\"cancel\">Cancel</button>");
            page.Append("</form>");
        }
        page.Append("</body></html>");

        context.Response.StatusCode = status;
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(page.ToString());
    }

    /// <summary>
    /// Adds query parameters to a URL that may already have a query string
    /// </summary>
    public static string AppendQuery(string url, params (string name, string value)[] parameters)
    {
        var fragment = string.Empty;
        var hash = url.IndexOf('#');
        if (hash >= 0)
        {
            fragment = url[hash..];
            url = url[..hash];
        }

        var query = string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.name) + "=" + Uri.EscapeDataString(p.value)));
        return url + (url.Contains('?') ? "&" : "?") + query + fragment;
    }
}
