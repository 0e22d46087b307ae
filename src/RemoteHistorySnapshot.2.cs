using System.Collections.Generic;
using System.Linq;

namespace Brivizo;

/// <summary>本次解析内可重复合并的服务历史。/> Remote records renderable with — and mergeable into — one parser snapshot.</summary>
public sealed class RemoteHistorySnapshot {
    readonly HashSet<string> ids = [];

    /// <summary>
    /// Replace drops the ids from earlier reads, while Add keeps them.
    /// </summary>
    public void Replace(IEnumerable<string> values) { ids.Clear(); ids.UnionWith(values); }
    public void Add(IEnumerable<string> values) => ids.UnionWith(values);
    /// <summary>同一 server_id 只能属于一次远程读取。/> Removes a reconciled id from this parser's scope.</summary>
    public void Remove(IEnumerable<string> values) => ids.ExceptWith(values);

    /// <summary>
    /// Local tasks and tasks without a server id never appear, and records are listed newest first.
    /// </summary>
    public IEnumerable<ImageTask> Records(Library library) => library.Tasks.Where(t => !t.Local && t.ServerId is { } id && ids.Contains(id)).OrderByDescending(t => t.Created);
}
