/*
 * Records for a signed-in account with its quota plans and purchases, plus an Offline check
 * computed from that data at a given time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Brivizo;

public record Plan(string Id, string Name, int Quota, int Remaining, DateTimeOffset Start, DateTimeOffset End, DateTimeOffset? NextReset);
public record Purchase(string Id, string Name, string Paid, string Receipt);

public record Account(string Username, int Total, int Remain, List<Plan> Plans, DateTimeOffset VerifiedAt, List<Purchase> Purchases) {
    /// <summary>
    /// Offline is true only when the check time is no earlier than five minutes before VerifiedAt,
    /// the username is non-empty, and some plan with positive quota covers that time, with End
    /// exclusive.
    /// </summary>
    public bool Offline(DateTimeOffset? time = null) { var now = time ?? DateTimeOffset.Now; return now >= VerifiedAt.AddMinutes(-5) && !string.IsNullOrEmpty(Username) && Plans.Any(p => p.Quota > 0 && p.Start <= now && now < p.End); }
}
