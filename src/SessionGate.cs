/*
 * Coordinates account operations with session changes. BeginOperation hands out tokens, but
 * refuses while a change or expiry is in progress. BeginChange succeeds only when no tokens are
 * outstanding, nothing is active and the expired flag matches Expiring. EndChange clears Expiring
 * on an expiry change and increments Generation.
 */
namespace Brivizo;

public sealed class SessionGate {
	readonly HashSet<Guid> operations = [];
	public bool Changing { get; private set; }
	public bool Expiring { get; private set; }
	public int Generation { get; private set; }

	public Guid? BeginOperation() {
		if (Changing || Expiring) return null;
		var token = Guid.NewGuid();
		operations.Add(token);
		return token;
	}

	public void EndOperation(Guid token) => operations.Remove(token);

	public bool BeginChange(bool active, bool expired = false) {
		if (Changing || Expiring != expired || operations.Count > 0 || active) return false;
		Changing = true;
		return true;
	}

	public void EndChange(bool expired = false) {
		if (expired) Expiring = false;
		Generation++;
		Changing = false;
	}

	public void MarkExpired() => Expiring = true;

	/// <summary>Clear account-owned states after remote logout succeeds or fails.</summary>
	public static async Task SignOut(Func<Task> remote, Action clear) {
		// Any remote failure is swallowed, and clear runs in every case.
		try { await remote(); } catch { }
		finally { clear(); }
	}
}
