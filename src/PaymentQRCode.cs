
namespace Brivizo;

/// <summary>QR image, payment link and expiry of a pending payment.</summary>
public record PaymentQRCode(Uri ImageUrl, string PayUrl, DateTimeOffset Expires);
