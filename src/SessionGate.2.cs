using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brivizo;

/// <summary>允许并发远程交互，但切换会话时独占串行执行。/> Permits cancellable GETs while serializing/fencing session mutation.</summary>
public sealed class SessionGate {
    private readonly HashSet<Guid> operations = [];
    public bool Changing { get; private set; }
    public int Generation { get; private set; }
    /// <summary>返回不透明的操作令牌；返回 null 表示被会话切换独占。/>
    /// Returns an opaque operation token; null means a session change owns the gate.
    /// </summary>
    public Guid? BeginOperation() {
        // No operation may start while a session change holds the gate.
        if (Changing) return null;
        var token = Guid.NewGuid();
        operations.Add(token);
        return token;
    }
    public void EndOperation(Guid token) => operations.Remove(token);

    public bool BeginChange(bool active) {
        // A change begins only when no operation token is outstanding and the caller reports
        // nothing active; otherwise it returns false and leaves the state untouched.
        if (Changing || operations.Count > 0 || active) return false;
        Changing = true;
        return true;
    }
    /// <summary>
    /// Incrementing Generation lets holders of an older value detect that the session changed.
    /// </summary>
    public void EndChange() { Generation++; Changing = false; }

    /// <summary>远程注销尽力发送，但本地凭据与界面必定清除。/> Best-effort remote sign-out always reaches local cleanup.</summary>
    public static async Task SignOut(Func<Task> remote, Action clear) {
        // Remote failures are swallowed, and clear runs whether or not remote throws.
        try { await remote(); } catch { } finally { clear(); }
    }
}
