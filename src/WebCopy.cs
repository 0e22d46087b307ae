/*
 * Maps short keys to fixed Chinese interface strings. Get returns the mapped text. When a key is
 * absent, Get returns the key itself, so an unknown key shows its raw name instead of throwing.
 */
namespace Brivizo;

public static class WebCopy
{
private static readonly Dictionary<string, string> values = new()
{
  ["fileupload"]="选择图片",
  ["carton"]="卡通 / 插画",
  ["photo"]="照片",
  ["default"]="默认",
  ["output_format"]="输出格式",
  ["noise"]="降噪程度",
  ["none"]="无",
  ["low"]="低",
  ["mid"]="中",
  ["high"]="高",
  ["highest"]="最高",
  ["retry"]="重试",
  ["del"]="删除",
  ["download"]="下载",
  ["num_limit"]="免费版同时只能放大两张图片",
  ["max_limit"]="只能同时放大 100 张哦",
  ["month_limit"]="您这个月放大的图片数量已达上限",
  ["reg_new"]="注册一个新用户",
  ["login_reg"]="登录 / 注册",
  ["buy_wechatalipay"]="微信支付",
  ["alipay_scan"]="支付宝扫码",
  ["buy_alipay"]="支付宝",
  ["buy_stripe"]="Stripe",
  ["more_pay"]="更多支付",
  ["not_exist"]="用户不存在",
  ["password_error"]="密码错误",
  ["upgrade_16"]="升级后可放大8倍 / 16倍",
  ["pay_wechat_mobile"]="微信扫码或截图后用微信相册识别二维码支付",
  ["type_error"]="图片格式异常",
  ["size_limit"]="图片大小/尺寸操过限制",
  ["reset"]="忘记密码？",
  ["input_username"]="输入账号",
  ["send_email"]="发送重置邮件",
  ["check_email"]="请登陆邮箱查收重置密码邮件",
  ["error"]="操作出错，请重试",
  ["batch_download"]="批量下载",
  ["price"]="价格"
};

  /// <summary>
  /// The lookup is case-sensitive, so "Retry" falls back to "Retry"; a null key throws
  /// ArgumentNullException from the dictionary.
  /// </summary>
  public static string Get(string key) => values.GetValueOrDefault(key, key);
}
