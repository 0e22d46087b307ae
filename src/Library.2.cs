/*
 * Stores each user's tasks and preferences as one JSON file in a per-user folder named by a
 * SHA-256 hash of the username or a guest marker. Open loads the file and repairs it, moving tasks
 * that were mid-run to Interrupted or Uncertain. Merge, Hide, TransferReady and Clear each end in
 * Save, which writes a temp file and then moves it over the original. Home, History,
 * PendingAutosaves and Below are filtered views over the same Tasks list.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brivizo;

/// <summary>
/// Wraps an exception as an IOException, reusing its message and keeping it as InnerException.
/// </summary>
public sealed class MutationPreflightFailure : IOException {
    public MutationPreflightFailure(Exception inner) : base(inner.Message, inner) { }
}

public class Library {
    public int Version { get; set; } = 1;
    public List<ImageTask> Tasks { get; set; } = new();
    /// <summary>
    /// Server ids collected by Hide; only tasks that have a ServerId contribute.
    /// </summary>
    public HashSet<string> HiddenIds { get; set; } = new();
    public Preferences Preferences { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore] public IEnumerable<ImageTask> Home => Tasks.Where(t => t.InHome);
    /// <summary>
    /// Leaves out hidden and Ready tasks and lists the newest first. It ignores InHome, so tasks
    /// removed by Clear still appear here.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public IEnumerable<ImageTask> History => Tasks.Where(t => !t.Hidden && t.State != TaskState.Ready).OrderByDescending(t => t.Created);

    /// <summary>
    /// With no stored LastOutput, builds settings from the saved Format and Quality with the third
    /// flag off.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public OutputSettings DefaultOutputSettings => Preferences.LastOutput ?? new OutputSettings(Preferences.Format, Preferences.Quality, false);
    /// <summary>Task-owned settings are authoritative after a later default preference change.</summary>
    public OutputSettings OutputFor(ImageTask task) => task.Output ?? DefaultOutputSettings;

    /// <summary>
    /// Set only by Open. Save and NewResultPath combine it with file names, so on a Library not
    /// created by Open they resolve against the working directory.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string DirectoryPath { get; private set; } = "";

    public static Library Open(string root, string? username) {
        // The username is lower-cased before hashing, so names that differ only in case share a
        // folder. The "account:" prefix keeps a user named guest out of the guest folder.
        string folder = Path.Combine(root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(username is null ? "guest" : "account:" + username.ToLowerInvariant()))));
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "library.json");
        // A missing file yields a new empty library; the version check below applies to both
        // cases.
        var library = File.Exists(file) ? JsonSerializer.Deserialize<Library>(File.ReadAllText(file))! : new Library();
        if (library.Version != 1) throw new InvalidDataException("记录版本不兼容");
        library.DirectoryPath = folder;
        // Rewrites a stored "smart" mode to "online".
        if (library.Preferences.Mode == "smart") library.Preferences.Mode = "online";
        // Autosave with no output folder is switched off.
        if (library.Preferences.Autosave && string.IsNullOrWhiteSpace(library.Preferences.Output)) library.Preferences.Autosave = false;
        foreach (var task in library.Tasks) {
            // Tasks without their own output settings are fixed to the current default at load
            // time.
            task.Output ??= library.DefaultOutputSettings;
            task.Output.Validate(); task.Parameters.Validate();
            // Only in-flight tasks that never received a server id are changed, and Uncertain ones
            // are left alone. For example, Local=false in Submitting becomes Uncertain, while
            // Local=true in Uploading becomes Interrupted.
            if (task.Active && task.ServerId is null && task.State != TaskState.Uncertain) {
                if (!task.Local && task.State == TaskState.Submitting) { task.State = TaskState.Uncertain; task.Error = "任务提交未确认，请核对网页记录。不会自动重发。"; }
                else { task.State = TaskState.Interrupted; task.Error = "上次处理已中断，可用原参数重试"; }
            }
        }
        return library;
    }

    public void Save() {
        // Fills any missing output settings before writing, as Open does.
        foreach (var task in Tasks) { task.Output ??= DefaultOutputSettings; task.Output.Validate(); }
        string file = Path.Combine(DirectoryPath, "library.json");
        string temp = file + ".tmp";
        // Writing a temp file and then moving it over library.json with overwrite leaves the
        // previous file in place if the write fails partway.
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, file, true);
    }
    public void Merge(IEnumerable<ImageTask> remote) {
        foreach (var item in remote) {
            // Remote entries without a server id cannot be matched and are skipped.
            if (item.ServerId is null) continue;
            var existing = Tasks.Find(t => t.ServerId == item.ServerId);
            // New remote tasks are added outside Home with the default output settings. Known
            // tasks take the remote state, take the remote source unless the local one is a rooted
            // path, and keep their old remote result when the incoming one is null.
            if (existing is null) { item.InHome = false; item.Output ??= DefaultOutputSettings; Tasks.Add(item); }
            else { if (!Path.IsPathRooted(existing.Source)) existing.Source = item.Source; existing.State = item.State; existing.RemoteResult = item.RemoteResult ?? existing.RemoteResult; }
        }
        Save();
    }
    /// <summary>
    /// Marks the tasks hidden, records their server ids, then saves once.
    /// </summary>
    public void Hide(IEnumerable<ImageTask> tasks) { foreach (var task in tasks) { task.Hidden = true; if (task.ServerId is not null) HiddenIds.Add(task.ServerId); } Save(); }
    public void TransferReady(Library guest) {
        // Only Ready tasks still on the guest's Home are moved; tasks whose id already exists here
        // are not added again.
        var ready = guest.Home.Where(t => t.State == TaskState.Ready).ToList();
        var known = Tasks.Select(t => t.Id).ToHashSet();
        // A JSON round trip makes this library's task a separate object from the guest's.
        foreach (var task in ready.Where(t => !known.Contains(t.Id))) Tasks.Add(JsonSerializer.Deserialize<ImageTask>(JsonSerializer.Serialize(task))!);
        // This library is saved before the guest's tasks leave Home, so a failure between the two
        // saves leaves the tasks in both libraries rather than in neither.
        Save();
        foreach (var task in ready) task.InHome = false;
        guest.Save();
    }

    /// <summary>
    /// Complete tasks that are not yet saved, not explicitly ineligible, and have a rooted source
    /// path.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public IEnumerable<ImageTask> PendingAutosaves => Tasks.Where(t => t.State == TaskState.Complete && t.Saved is null && t.AutosaveEligible != false && Path.IsPathRooted(t.Source));
    /// <summary>
    /// Each call returns a new GUID-named .png path under results, creating that folder if needed;
    /// no file is written.
    /// </summary>
    public string NewResultPath(string id) {
        var folder = Path.Combine(DirectoryPath, "results"); Directory.CreateDirectory(folder); return Path.Combine(folder, Guid.NewGuid() + ".png");
    }
    /// <summary>
    /// Only removes tasks from Home; they stay in Tasks and in History.
    /// </summary>
    public void Clear() { foreach (var task in Tasks) task.InHome = false; Save(); }
    /// <summary>
    /// Returns the Ready tasks on Home from the given id onward, including that task if it is
    /// Ready. An unknown id yields nothing.
    /// </summary>
    public IEnumerable<ImageTask> Below(string id) => Home.SkipWhile(t => t.Id != id).Where(t => t.State == TaskState.Ready);
}
