namespace MelveVo.Plugin.Payments.PayPalStandardPro.Domain
{
    /// <summary>
    /// 表示处理者模式。
    /// 更多信息请见 <see href="https://developer.paypal.com/api/orders/#definition-processing_instruction">PayPal 文档</see>
    /// </summary>
    public enum TransactMode
    {
        /// <summary>
        /// 表示在购买时进行授权操作。
        /// 这是默认值。
        /// </summary>
        Authorize = 0,

        /// <summary>
        /// 表示在购买时调用授权和捕获操作
        /// </summary>
        AuthorizeAndCapture = 2
    }
}
