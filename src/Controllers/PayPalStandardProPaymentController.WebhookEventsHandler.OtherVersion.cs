// Out of the build (Compile Remove in the .csproj): the unverified webhook handler and its helpers, moved here from PayPalStandardProPaymentController.cs; the route points at Webhook() (.9).
using MelveVo.Plugin.Payments.PayPalStandardPro.Models;
using MelveVo.Plugin.Payments.PayPalStandardPro.Services;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Controllers;

/// <summary>
/// Payment controller
/// </summary>
public partial class PayPalStandardProPaymentController : BasePaymentController
{
    #region Utilities

    /// <summary>
    /// Writes to _zendatraLogger, prefixing the message with the class and method name that
    /// PayPalHelper.GetClassAndMethodName returns.
    /// </summary>
    private async Task ExtrLog(string message)
    {
        await _zendatraLogger.Info($"[{PayPalHelper.GetClassAndMethodName()}] " + message);
    }

    /// <summary>
    /// Returns a string for the payment form. The result is either an error message, or the status,
    /// debug id, details and response text of the transaction that ProcessTransactionAsync creates.
    /// </summary>
    private async Task<string> PreparePaymentDataToForm(IList<ShoppingCartItem> cart)
    {
        // establishing protocol, host, port, path and url address
        string UrlStr;
        if (string.IsNullOrWhiteSpace(_paypalPaymentSettings.url) || _paypalPaymentSettings.url.Equals(global::d.a("Ʌ", 61156)))
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            UrlStr = store.Url.TrimEnd('/') + Url.RouteUrl(PayPalStandardProPaymentDefaults.PaymentInfoRouteName);
        }
        else
        {
            UrlStr = _paypalPaymentSettings.url;
        }

        // Reads the current customer's AMOUNT_CDUE attribute as a string. When it is null, the
        // method returns early and no transaction is created.
        var post_cdue = await _genericAttributeService.GetAttributeAsync<string>(await _workContext.GetCurrentCustomerAsync(), PayPalHelper.AMOUNT_CDUE);

        #region CreatePayment

        if (post_cdue == null)
        {
            return global::d.a("ɸ", 58685);
        }

        // A new GUID in "N" format (32 hex digits, no hyphens) is the invoice number on every
        // call, so each form build starts its own transaction.
        var InvoiceNumber = Guid.NewGuid().ToString("N");

        // Verifica se todos os itens do carrinho são virtuais
        bool allItemsVirtual = !await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);

        // Busca a moeda pelo código configurado
        var currency = await _currencyService.GetCurrencyByCodeAsync(_paypalPaymentSettings.CurrencyCode);

        // An unknown configured currency code stops the method here with a message, before any
        // transaction call.
        if (currency is null)
        {
            return "Moeda selecionada inválida";
        }

        // CreateOrder (post)
        var transactionInfo = await ProcessTransactionAsync(InvoiceNumber, allItemsVirtual == false || await _customerService.IsRegisteredAsync(await _workContext.GetCurrentCustomerAsync()));

        // A non-empty error_msg means the transaction failed, and it is returned with a prefix.
        // Because Length is read directly, error_msg has to be non-null.
        if (transactionInfo.error_msg.Length > 0)
        {
            return global::d.a("ι", 60309) + transactionInfo.error_msg;
        }

        var response_json_2 = transactionInfo.resp_txt;

        var responseObject_erro_api = new
        {
            status = transactionInfo.status,
            debug_id = transactionInfo.debug_id,
            details = transactionInfo.details,
            message = response_json_2,
        };

        return responseObject_erro_api.ToString()!;

        #endregion
    }

    /// <summary>
    /// Logs only when an exception is given. The message is shown inline on the error page in both
    /// cases.
    /// </summary>
    private async Task<IActionResult> ReportError(string errorMessage, Exception exc = null)
    {
        if (exc is not null)
            await _logger.ErrorAsync(errorMessage, exc);

        var errormodel = new ErrorMessageModel
        {
            InlineErrorMessage = errorMessage
        };

        return ErrorMessage(errormodel);
    }
    #endregion

    #region Common

    private async Task<bool> ValidateIpnHttpPostAsync(string requestBody)
    {
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Reads the raw request body, logs it in full through ExtrLog and hands it to
    /// ProcessTransactionAsync. A processing error becomes an error page; otherwise a fixed JSON
    /// text is returned with 200.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> WebhookEventsHandler()
    {
        // Lê o corpo da requisição
        using var reader = new StreamReader(Request.Body);
        string requestBody = await reader.ReadToEndAsync();

        await ExtrLog(requestBody);

        var hasValidSignature = await this.ValidateIpnHttpPostAsync
            (requestBody
                    ?? throw new Exception(global::d.a("͌", 60860))
                );

        if (hasValidSignature) // requestBody Aceite E Confirmacao
        {
            var transactionInfo = await ProcessTransactionAsync(requestBody);

            // Follows the same error_msg convention as PreparePaymentDataToForm: a non-empty
            // message becomes an error page, and an empty one falls through to the fixed reply.
            if(transactionInfo.error_msg.Length > 0)
            {
                return await ReportError(global::d.a("ɥ", 61046) + transactionInfo.error_msg);
            }
        }

        // Respostas Padrão PayPal
        return Ok(
                $"{{" +
                $"\"responseObject\":\"TypeString\"," +
                $"\"responseStatus\":{true.ToString().ToLowerInvariant()}," +
                $"\"requestStatus\":0" +
                $"}}"
            );
    }

    #endregion
}
