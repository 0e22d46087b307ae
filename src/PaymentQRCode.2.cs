namespace Brivizo;

/// <summary>支付二维码，可为服务 URL 或内联 data: 图片；二者都只服务于付款。/> Payment QR code; either a service URL or an inline data: image, both for payment only.</summary>
public record PaymentQRCode(Uri ImageUrl, string PayUrl, DateTimeOffset Expires);
