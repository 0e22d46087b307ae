/*
 * Records hold a verified account snapshot of plans and purchases. Account decides whether
 * high-scale online upscaling is allowed: it uses the server's OnlinePlanActive flag when present,
 * and otherwise checks locally for a named user with a positive-quota plan valid at the given
 * time.
 */
using System.Text.Json.Serialization;

namespace Brivizo;

/// <summary>账户中的一个额度套餐。</summary>
public record Plan(string Id, string Name, int Quota, int Remaining, DateTimeOffset Start, DateTimeOffset End, DateTimeOffset? NextReset);

/// <summary>账户的一条购买记录。</summary>
public record Purchase(string Id, string Name, string Paid, string Receipt);

/// <summary>已核对的账户信息：额度、套餐与购买记录。</summary>
public record Account(string Username, int Total, int Remain, List<Plan> Plans, DateTimeOffset VerifiedAt, List<Purchase> Purchases, bool? OnlinePlanActive = null)
{
    public const string OnlinePlanRequiredMessage = "在线放大 8× 或 16× 需要有效套餐。若已购买，请刷新账户。";

    /// <summary>服务端未明确告知时，按当前有效套餐判断能否使用高倍在线放大。</summary>
    [JsonIgnore] public bool CanUseOnlineHighScale => OnlinePlanActive ?? Offline();

    /// <summary>在给定时间（默认现在）是否存在有额度且处于有效期内的套餐。</summary>
    public bool Offline(DateTimeOffset? time = null)
    {
        // A null argument falls back to the local clock at the moment of the call.
        var now = time ?? DateTimeOffset.Now;
        // Rejects times more than five minutes before VerifiedAt, so with VerifiedAt 12:00, 11:56
        // passes and 11:54 fails. Start is inclusive and End exclusive, and Remaining is not
        // consulted.
        return now >= VerifiedAt.AddMinutes(-5)
            && !string.IsNullOrEmpty(Username)
            && Plans.Any(p => p.Quota > 0 && p.Start <= now && now < p.End);
    }
}
