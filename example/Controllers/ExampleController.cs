/*
 * Gives the host's pages shared HTML helpers: E encodes text, Form builds an inline POST button,
 * Table renders rows, and Page wraps a body with the menu and title into a UTF-8 HTML response.
 * Table and Form insert cells and fields as given, so callers encode text with E and pass markup
 * through unencoded.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc;

namespace Example.Controllers
{
    /// <summary>Plain HTML pages of the example host</summary>
    public abstract class ExampleController : Controller
    {
        /// <summary>
        /// Every Page output includes these links, and the payment-info view receives them through
        /// its model.
        /// </summary>
        public const string Menu = "<p><a href=\"/\">Home</a> | <a href=\"/cart\">Cart</a> | <a href=\"/checkout/paymentinfo\">Checkout</a> | "
            + "<a href=\"/customer/info\">My account</a> | <a href=\"/order/history\">My orders</a> || Admin: <a href=\"/admin/orders\">Orders</a> | "
            + "<a href=\"/admin/payment-methods\">Payment methods</a> | <a href=\"/admin/system-warnings\">System warnings</a> | <a href=\"/admin/log\">Log</a></p>";

        /// <summary>
        /// Null becomes an empty string, so missing values render as blank cells.
        /// </summary>
        protected static string E(object value) => WebUtility.HtmlEncode(value?.ToString() ?? "");

        /// <summary>
        /// The action and button text are encoded, but fields is inserted raw so that callers can
        /// add input elements. The trailing space separates consecutive buttons.
        /// </summary>
        protected static string Form(string action, string button, string fields = "") =>
            $"<form method=\"post\" action=\"{E(action)}\" style=\"display:inline\">{fields}<button type=\"submit\">{E(button)}</button></form> ";

        /// <summary>
        /// Cells are written through their ToString without encoding. With no rows, the result is
        /// an empty table element.
        /// </summary>
        protected static string Table(IEnumerable<IEnumerable<object>> rows)
        {
            var html = new StringBuilder("<table border=\"1\" cellpadding=\"4\">");
            foreach (var row in rows)
                html.Append("<tr>").Append(string.Concat(row.Select(cell => $"<td>{cell}</td>"))).Append("</tr>");
            return html.Append("</table>").ToString();
        }

        /// <summary>
        /// The title is encoded once and used for both the head title and the h1.
        /// </summary>
        protected ContentResult Page(string title, string body) => Content(
            $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{E(title)}</title></head><body>{Menu}<h1>{E(title)}</h1>{body}</body></html>",
            "text/html; charset=utf-8");
    }
}
