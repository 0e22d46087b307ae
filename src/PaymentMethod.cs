/*
 * Declares five payment methods; Wechat is zero and therefore the default value.
 */
namespace Brivizo;

public enum PaymentMethod
{
  Wechat,
  Alipay,
  Stripe,
  Payssion,
  Yoomoney
}
