/*
 * Reads back a PayPal subscription by its id and fills a result with that id, the subscriber's
 * email and the order guid recovered from CustomId. When the plan can be read, it also adds the
 * plan's setup fee as the total and its currency code. A blank token throws, and a malformed token
 * returns an error without any request. After that, a status other than ACTIVE or APPROVAL_PENDING
 * adds an error, but the plan is still read. API and other failures become errors, so the caller
 * decides by Success.
 */
using System.Text;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Logging;
using MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;
using Nop.Core.Domain.Stores;
using Nop.Core;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Services;

/// <summary>
/// PayPal service
/// </summary>
public partial class PayPalService : IPayPalService
{
    public async Task<PayPalPaymentResult> ExecuteBillingAgreementAsync(PayPalPaymentRequest processPaymentRequest)
    {
        // OrderGuid stays Guid.Empty unless the subscription's CustomId parses as a guid.
        var result = new PayPalPaymentResult();
        if (string.IsNullOrWhiteSpace(processPaymentRequest.Token))
            throw new Exception("ProcessRecurringPaymentAsync: processPaymentRequest.Token is required.");

        // IsValidId checks the token before it is put into the request path; the plan id gets the
        // same check below.
        if (!PaypalHelper.IsValidId(processPaymentRequest.Token))
        {
            result.AddError("Invalid Token");
            return result;
        }

        var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId)
            ?? throw new Exception($"ProcessRecurringPaymentAsync: Customer with id: {processPaymentRequest.CustomerId} not found.");

        var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId)
          ?? throw new Exception($"ProcessRecurringPaymentAsync: Store with id: {processPaymentRequest.StoreId} not found.");

        var settings = await _settingService.LoadSettingAsync<PayPalStandardProPaymentSettings>(processPaymentRequest.StoreId);

        try
        {
            var apiClient = PaypalHelper.GetApiClient(settings, zendatraLogger);

            var subscriptionDetail = await apiClient.GetAsync<SubscriptionDetail>($"v1/billing/subscriptions/{processPaymentRequest.Token}");
            if (showDebugInfo)
            {
                await LogDebugAsync($"Id: {subscriptionDetail?.Id}" + Environment.NewLine +
                                      $"Status: {subscriptionDetail?.Status}" + Environment.NewLine +
                                      $"CustomId: {subscriptionDetail?.CustomId}");
            }

            result.SubscriptionTransactionId = subscriptionDetail?.Id;
            // The total is zero unless the plan's setup fee can be read and parsed.
            result.OrderTotal = decimal.Zero;
            result.Email = subscriptionDetail?.Subscriber?.EmailAddress;

            // CreateRecurringPaymentAsync stores the order guid in CustomId, so this recovers the
            // order it was created for.
            if (!string.IsNullOrWhiteSpace(subscriptionDetail?.CustomId)
                && Guid.TryParse(subscriptionDetail.CustomId, out var orderGuid))
            {
                result.OrderGuid = orderGuid;
            }

            // Only ACTIVE and APPROVAL_PENDING pass. Any other status, including a null one from a
            // missing detail, adds "Subscription status :" followed by the status, and processing
            // continues.
            if (!"ACTIVE".Equals(subscriptionDetail?.Status, StringComparison.OrdinalIgnoreCase))
            {
                if (!"APPROVAL_PENDING".Equals(subscriptionDetail?.Status, StringComparison.OrdinalIgnoreCase))
                {
                    result.AddError($"Subscription status :{subscriptionDetail?.Status}");
                }
            }
            if (PaypalHelper.IsValidId(subscriptionDetail?.PlanId))
            {
                var planDetail = await apiClient.GetAsync<PlanDetail>($"v1/billing/plans/{subscriptionDetail.PlanId}");
                var setupFee = planDetail?.PaymentPreferences?.SetupFee;
                // CurrencyCode is assigned even when the setup fee is missing, in which case it
                // becomes null.
                result.CurrencyCode = setupFee?.CurrencyCode;
                if (setupFee != null)
                {
                    // The parse uses the invariant culture, so "49.99" gives 49.99; a value that
                    // fails to parse leaves the total at zero without an error.
                    if (decimal.TryParse(setupFee.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var orderTotal))
                    {
                        result.OrderTotal = orderTotal;
                    }
                }
            }
            if (showDebugInfo)
            {
                var log = new StringBuilder();
                log.AppendLine("OrderTotal");
                log.AppendLine($"SubscriptionTransactionId: {subscriptionDetail?.Id}");
                log.AppendLine($"Status: {subscriptionDetail?.Status}");
                log.AppendLine($"OrderGuid: {result.OrderGuid}");

                await LogDebugAsync(log.ToString());
            }
        }
        catch (PayPalV2Exception ppe)
        {
            if (showDebugInfo)
            {
                await LogDebugAsync($"PayPalV2Exception: {ppe.Message}");
            }
            // PayPal API errors are mapped by AddStatusMessages; other exceptions are always
            // logged and add only their message.
            AddStatusMessages(result, ppe);
        }
        catch (Exception e)
        {
            await LogDebugAsync($"Exception:{Environment.NewLine}{GetFullExceptionMessage(e)}");
            result.AddError(e.Message);
        }
        return result;
    }

}
