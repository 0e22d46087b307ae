/*
 * Decides which absolute URLs a payment session may open, and which count as order-entry pages or
 * as returns.
 */
namespace Brivizo;

/// <summary>界定支付会话中允许页面导航的地址。</summary>
public static class PaymentNavigation
{
    /// <summary>判断地址是否为订单入口页面。</summary>
    public static bool IsOrderEntry(Uri url) { string[] paths = ["bill", "xorpay_order", "stripe_order", "payssion_order"]; return paths.Contains(url.AbsolutePath.Trim('/')); }
    /// <summary>本站 443 端口上的 HTTPS 页面且非订单入口时视为回跳。</summary>
    public static bool IsTrustedReturn(Uri url) => CanNavigate(url) && url.Port == 443 && new[] { "brivizo.com", "brivizo.jpghd.com" }.Contains(url.Host) && !IsOrderEntry(url);
    /// <summary>
    /// Requires absolute https with empty UserInfo. Host and port checks belong to IsTrustedReturn.
    /// </summary>
    public static bool CanNavigate(Uri url) => url.IsAbsoluteUri && url.Scheme == "https" && url.UserInfo == "";
}
