/*
 * Holds a set of server ids and, in Records, picks the library's non-local tasks whose ServerId is
 * in the set, newest first.
 */
namespace Brivizo;

public sealed class RemoteHistorySnapshot {
	readonly HashSet<string> ids = [];

	/// <summary>
	/// Returns false and leaves the set unchanged when the new ids match it, duplicates ignored.
	/// </summary>
	public bool Replace(IEnumerable<string> values) {
		var next = values.ToHashSet();
		if (ids.SetEquals(next)) return false;
		ids.Clear();
		ids.UnionWith(next);
		return true;
	}

	public bool Add(IEnumerable<string> values) {
		int before = ids.Count;
		ids.UnionWith(values);
		return ids.Count != before;
	}

	public void Remove(IEnumerable<string> values) => ids.ExceptWith(values);

	public IEnumerable<ImageTask> Records(Library library) => library.Tasks
		.Where(t => !t.Local && t.ServerId is not null && ids.Contains(t.ServerId))
		.OrderByDescending(t => t.Created);
}
