using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.Services
{
    /// <summary>
    /// 代表 PayPal 服务
    /// </summary>
    public interface IPayPalService
    {
        /// <summary>
        /// 获取支付状态
        /// </summary>
        /// <param name="state">状态</param>
        /// <returns>支付状态</returns>
        PaymentStatus GetPaymentStatus(string state);

        /// <summary>
        /// 创建付款异步
        /// </summary>
        /// <param name="processPaymentRequest">处理付款请求</param>
        /// <returns>贝宝付款结果</returns>
        Task<PayPalPaymentResult> CreatePaymentAsync(PayPalPaymentRequest processPaymentRequest);

        /// <summary>
        /// 执行支付请求异步
        /// </summary>
        /// <param name="processPaymentRequest">处理付款请求</param>
        /// <returns>PayPal支付结果</returns>
        Task<PayPalPaymentResult> ExecutePaymentAsync(PayPalPaymentRequest processPaymentRequest);

        /// <summary>
        /// 获得支付
        /// </summary>
        /// <param name="storeId">存储ID</param>
        /// <param name="paymentId">付款ID</param>
        /// <returns>PayPal支付结果</returns>
        Task<PayPalPaymentResult> GetPaymentAsync(int storeId, string paymentId);

        /// <summary>
        /// 退款异步
        /// </summary>
        /// <param name="refundPaymentRequest">退款付款请求</param>
        /// <returns>退款付款结果</returns>
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

        /// <summary>
        /// 收取异步付款
        /// </summary>
        /// <param name="capturePaymentRequest">取景付款请求</param>
        /// <returns>抓取付款结果</returns>
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

        /// <summary>
        /// 获得购物车货币代码
        /// </summary>
        /// <param name="storeId">存储ID</param>
        /// <returns>异步任务结果</returns>
        Task<string> GetCartCurrencyCodeAsync(int storeId);

        /// <summary>
        /// 获取订单金额异步
        /// </summary>
        /// <param name="order">订单</param>
        /// <param name="amount">金额</param>
        /// <returns>异步任务结果</returns>
        Task<(decimal total, string currencyCode)> GetOrderAmountAsync(Order order, decimal amount);

        /// <summary>
        /// 撤销支付异步
        /// </summary>
        /// <param name="storeId">存储Id</param>
        /// <param name="paymentResult">付款结果</param>
        /// <returns>如果付款被撤销为真，则为假</returns>
        Task<bool> ReversePaymentAsync(int storeId, PayPalPaymentResult paymentResult);

        /// <summary>
        /// 创建定期支付异步
        /// </summary>
        /// <param name="processPaymentRequest">处理付款请求</param>
        /// <returns>PayPal付款结果</returns>
        Task<PayPalPaymentResult> CreateRecurringPaymentAsync(PayPalPaymentRequest processPaymentRequest);

        /// <summary>
        /// 执行计费协议异步
        /// </summary>
        /// <param name="processPaymentRequest">处理付款请求</param>
        /// <returns>PayPal支付结果</returns>
        Task<PayPalPaymentResult> ExecuteBillingAgreementAsync(PayPalPaymentRequest processPaymentRequest);

        /// <summary>
        /// 取消递归支付异步
        /// </summary>
        /// <param name="cancelPaymentRequest">取消付款请求</param>
        /// <returns>取消周期支付结果</returns>
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);

        /// <summary>
        /// 按发票编号获取订单异步
        /// </summary>
        /// <param name="invoiceNumber">发票号码</param>
        /// <returns>异步任务结果</returns>
        Task<Order> GetOrderByInvoiceNumberAsync(string invoiceNumber);
    }
}
