/*
 * Checks SessionGate's rules: running operations and a busy caller block a change, a change blocks
 * operations and other changes, and ending a change raises Generation. After MarkExpired, only the
 * expiry path may change, and only once operations end.
 */
namespace Brivizo.Tests;

public class SessionGateTests
{
    [Fact]
    public void AnOperationBlocksAChangeAndAChangeBlocksOperations()
    {
        var gate = new SessionGate();
        var first = gate.BeginOperation()!.Value;
        var second = gate.BeginOperation()!.Value;
        Assert.False(gate.BeginChange(false));
        gate.EndOperation(first);
        Assert.False(gate.BeginChange(false));
        gate.EndOperation(second);
        // A caller that is still busy may not change either.
        Assert.False(gate.BeginChange(true));
        Assert.True(gate.BeginChange(false));
        Assert.Null(gate.BeginOperation());
        Assert.False(gate.BeginChange(false));
        gate.EndChange();
        Assert.Equal(1, gate.Generation);
        Assert.NotNull(gate.BeginOperation());
    }

    [Fact]
    public void AnExpiredSessionChangesOnlyThroughTheExpiryPath()
    {
        var gate = new SessionGate();
        // The expiry path is refused until the session has been marked expired.
        Assert.False(gate.BeginChange(false, expired: true));
        var running = gate.BeginOperation()!.Value;
        gate.MarkExpired();
        // MarkExpired stops new operations at once, but the expiry change still waits for the
        // running one to end.
        Assert.Null(gate.BeginOperation());
        Assert.False(gate.BeginChange(false));
        Assert.False(gate.BeginChange(false, expired: true));
        gate.EndOperation(running);
        Assert.False(gate.BeginChange(false));
        Assert.True(gate.BeginChange(false, expired: true));
        gate.EndChange(expired: true);
        Assert.False(gate.Expiring);
        Assert.Equal(1, gate.Generation);
        Assert.NotNull(gate.BeginOperation());
    }

    [Fact]
    public async Task SignOutClearsLocalStateWhenTheRemoteLogoutFails()
    {
        var cleared = false;
        // The local clearing still runs, and SignOut completes without rethrowing, when the remote
        // call throws.
        await SessionGate.SignOut(() => throw new HttpRequestException(), () => cleared = true);
        Assert.True(cleared);
    }
}
