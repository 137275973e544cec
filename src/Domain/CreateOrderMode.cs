namespace MelveVo.Plugin.Payments.PayPalStandardPro.Domain
{
    /// <summary>
    /// 表示使用贝宝创建订单的模式
    /// </summary>
    public enum CreateOrderMode
    {
        /// <summary>
        /// 表示在支付成功后创建订单
        /// </summary>
        AfterPayment = 0,

        /// <summary>
        /// 表示在支付之前创建订单
        /// </summary>
        BeforePayment = 1
    }
}
