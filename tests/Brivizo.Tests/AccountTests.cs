/*
 * Checks Account.Offline and CanUseOnlineHighScale on accounts built by Make, each with one plan
 * whose two times are a day before and ten minutes after the verification time.
 */
namespace Brivizo.Tests;

public class AccountTests
{
    static readonly DateTimeOffset Verified = new(2026, 5, 1, 10, 0, 0, TimeSpan.Zero);

    static Account Make(DateTimeOffset verified, int quota, string username = "u", bool? active = null) =>
        new(username, 10, 5, [new Plan("p", "basic", quota, quota, verified.AddDays(-1), verified.AddMinutes(10), null)], verified, [], active);

    /// <summary>
    /// Offline holds four minutes before verification but not six, and nine minutes after but not
    /// at ten, where the plan's later time falls. A zero quota or an empty username refuses it even
    /// at the verification time.
    /// </summary>
    [Theory]
    [InlineData(-4, 5, "u", true)]
    [InlineData(-6, 5, "u", false)]
    [InlineData(9, 5, "u", true)]
    [InlineData(10, 5, "u", false)]
    [InlineData(0, 0, "u", false)]
    [InlineData(0, 5, "", false)]
    public void OfflineNeedsAVerifiedAccountWithAQuotaPlanInItsTerm(int minutes, int quota, string username, bool expected) =>
        Assert.Equal(expected, Make(Verified, quota, username).Offline(Verified.AddMinutes(minutes)));

    /// <summary>
    /// A non-null active flag decides alone, even against a zero quota, and null falls back to
    /// whether the plan has quota.
    /// </summary>
    [Theory]
    [InlineData(true, 0, true)]
    [InlineData(false, 5, false)]
    [InlineData(null, 5, true)]
    [InlineData(null, 0, false)]
    public void HighScaleOnlineFollowsTheServerElseTheCurrentPlan(bool? active, int quota, bool expected) =>
        Assert.Equal(expected, Make(DateTimeOffset.Now, quota, active: active).CanUseOnlineHighScale);
}
