/*
 * Exception that carries a PayPal error name and a list of error details alongside its message.
 */
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.PayPal
{
  public class PayPalV2Exception : Exception
  {
    public string ErrorName { get; }

    public List<PayPalErrorDetail> Details { get; }

    public PayPalV2Exception(string errorName, string message, List<PayPalErrorDetail> details)
      : base(message)
    {
      this.ErrorName = errorName;
      // Null details become an empty list, so callers can read Details without a null check.
      this.Details = details ?? new List<PayPalErrorDetail>();
    }
  }
}
