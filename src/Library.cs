/*
 * Keeps one user's image tasks, hidden ids and preferences in a library.json file inside a folder
 * named after a hash of the account. Open loads that file, fills in defaults and marks tasks cut
 * off by the last run. Save writes a temporary file and then moves it over the real one. Merge
 * folds remote tasks into the list through CommitCloudChanges, which saves and undoes its
 * in-memory edits if saving throws. Home, History, PendingAutosaves and Below are filtered views
 * computed from Tasks each time they are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brivizo;

public class Library
{
    public int Version { get; set; } = 1;
    public List<ImageTask> Tasks { get; set; } = new();
    public HashSet<string> HiddenIds { get; set; } = new();
    public Preferences Preferences { get; set; } = new();
    /// <summary>
    /// Only Open sets this. Save and NewResultPath build paths from it, so a Library that was only
    /// deserialized has an empty path.
    /// </summary>
    [JsonIgnore] public string DirectoryPath { get; private set; } = "";

    [JsonIgnore]
    public IEnumerable<ImageTask> Home
    {
        get
        {
            var home = Tasks.Where(t => t.InHome);
            // Pixels casts to long so that 50000 × 50000 = 2,500,000,000 does not overflow int.
            // FileSize falls back to Bytes when ImportBytes is null. Any other order keeps the
            // order of Tasks.
            return Preferences.EffectiveHomeOrder switch
            {
                HomeQueueOrder.Pixels => home.OrderByDescending(t => (long)t.Width * t.Height),
                HomeQueueOrder.FileSize => home.OrderByDescending(t => t.ImportBytes ?? t.Bytes),
                _ => home
            };
        }
    }

    /// <summary>
    /// Leaves out hidden tasks and tasks still Ready, and puts the newest first.
    /// </summary>
    [JsonIgnore] public IEnumerable<ImageTask> History => Tasks.Where(t => !t.Hidden && t.State != TaskState.Ready).OrderByDescending(t => t.Created);
    [JsonIgnore] public OutputSettings DefaultOutputSettings => Preferences.LastOutput ?? new OutputSettings(Preferences.Format, Preferences.Quality, false);

    public OutputSettings OutputFor(ImageTask task) => task.Output ?? DefaultOutputSettings;

    public static Library Open(string root, string? username)
    {
        // The folder is the uppercase hex SHA-256 of "guest" or of "account:" plus the lowercased
        // name, so names that differ only in case share one library.
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(username is null ? "guest" : "account:" + username.ToLowerInvariant()));
        var directory = Path.Combine(root, Convert.ToHexString(key));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "library.json");
        // When no file exists, a fresh library with default values is used.
        var library = File.Exists(path) ? JsonSerializer.Deserialize<Library>(File.ReadAllText(path))! : new();
        if (library.Version != 1) throw new InvalidDataException("记录版本不兼容");
        library.DirectoryPath = directory;
        // The mode "smart" is rewritten to "online", and autosave is switched off when no output
        // folder is set.
        if (library.Preferences.Mode == "smart") library.Preferences.Mode = "online";
        if (library.Preferences.Autosave && string.IsNullOrWhiteSpace(library.Preferences.Output)) library.Preferences.Autosave = false;
        foreach (var task in library.Tasks)
        {
            // A missing output is filled in before Validate runs on it.
            task.Output ??= library.DefaultOutputSettings;
            task.Output.Validate();
            task.Parameters.Validate();
            // An active task with no server id was cut off by the last run. A non-local task
            // caught while submitting becomes Uncertain and is not resent. The rest become
            // Interrupted. Tasks that are already Uncertain keep their state.
            if (task.Active && task.ServerId == null && task.State != TaskState.Uncertain)
            {
                if (!task.Local && task.State == TaskState.Submitting)
                {
                    task.State = TaskState.Uncertain;
                    task.Error = "任务提交未确认，请核对网页记录。不会自动重发。";
                }
                else
                {
                    task.State = TaskState.Interrupted;
                    task.Error = "上次处理已中断，可用原参数重试";
                }
            }
        }
        return library;
    }

    public void Save()
    {
        foreach (var task in Tasks)
        {
            task.Output ??= DefaultOutputSettings;
            task.Output.Validate();
        }

        var path = Path.Combine(DirectoryPath, "library.json");
        var temporary = path + ".tmp";
        // If writing the temporary file fails, the previous library.json stays intact, because the
        // overwrite happens only in Move.
        File.WriteAllText(temporary, JsonSerializer.Serialize(this));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Snapshot of the seven fields that cloud sync may change. Value equality lets Merge tell
    /// whether anything changed.
    /// </summary>
    public readonly record struct CloudFields(string Source, TaskState State, string? RemoteResult, long? RemoteResultBytes, string? Error, DateTimeOffset? EstimatedReadyAt, bool? AutosaveEligible)
    {
        public CloudFields(ImageTask task) : this(task.Source, task.State, task.RemoteResult, task.RemoteResultBytes, task.Error, task.EstimatedReadyAt, task.AutosaveEligible) { }

        public void Apply(ImageTask task)
        {
            task.Source = Source;
            task.State = State;
            task.RemoteResult = RemoteResult;
            task.RemoteResultBytes = RemoteResultBytes;
            task.Error = Error;
            task.EstimatedReadyAt = EstimatedReadyAt;
            task.AutosaveEligible = AutosaveEligible;
        }
    }

    /// <summary>
    /// Appends the added tasks, applies the updates and saves. If any step throws, the old field
    /// values are restored and the appended tasks removed before rethrowing, so memory matches what
    /// is on disk. Empty input returns without saving.
    /// </summary>
    public void CommitCloudChanges(IReadOnlyDictionary<ImageTask, CloudFields> updates, IReadOnlyCollection<ImageTask>? added = null)
    {
        if (updates.Count == 0 && (added == null || added.Count == 0)) return;
        var old = updates.Keys.ToDictionary(task => task, task => new CloudFields(task));
        var before = Tasks.Count;
        try
        {
            if (added != null) Tasks.AddRange(added);
            foreach (var (task, fields) in updates) fields.Apply(task);
            Save();
        }
        catch
        {
            foreach (var (task, fields) in old) fields.Apply(task);
            // Works because the added tasks were appended after the first `before` entries.
            Tasks.RemoveRange(before, Tasks.Count - before);
            throw;
        }
    }

    public bool Merge(IEnumerable<ImageTask> remote)
    {
        var known = new Dictionary<string, ImageTask>();
        // When two tasks share a server id, TryAdd keeps the first.
        foreach (var task in Tasks)
            if (task.ServerId != null) known.TryAdd(task.ServerId, task);
        var updates = new Dictionary<ImageTask, CloudFields>();
        var added = new List<ImageTask>();
        foreach (var incoming in remote)
        {
            if (incoming.ServerId == null) continue;
            if (!known.TryGetValue(incoming.ServerId, out var current))
            {
                // A new remote task stays out of Home and gets the default output. Registering it
                // in known makes a later duplicate in the same batch update it instead of adding
                // it again.
                incoming.InHome = false;
                incoming.Output ??= DefaultOutputSettings;
                added.Add(incoming);
                known.Add(incoming.ServerId, incoming);
                continue;
            }
            // Starts from any pending update for this task, so repeated ids build on each other.
            var desired = updates.GetValueOrDefault(current, new CloudFields(current));
            // A rooted local source path is kept; otherwise the remote source replaces it.
            if (!Path.IsPathRooted(desired.Source)) desired = desired with { Source = incoming.Source };
            // An Uncertain remote state changes nothing. A null remote result keeps the existing
            // one.
            if (incoming.State != TaskState.Uncertain)
                desired = desired with { State = incoming.State, RemoteResult = incoming.RemoteResult ?? desired.RemoteResult, RemoteResultBytes = incoming.RemoteResultBytes ?? desired.RemoteResultBytes };
            if (desired != new CloudFields(current)) updates[current] = desired;
        }
        CommitCloudChanges(updates, added);
        return updates.Count > 0 || added.Count > 0;
    }

    public void Hide(IEnumerable<ImageTask> tasks)
    {
        foreach (var task in tasks)
        {
            task.Hidden = true;
            if (task.ServerId != null) HiddenIds.Add(task.ServerId);
        }
        Save();
    }

    /// <summary>
    /// Copies the guest's Ready Home tasks whose Id is not already here, using a JSON round trip so
    /// the copies are separate objects. This library is saved first, so if that save throws, the
    /// guest is unchanged. Afterwards every ready task, copied or not, leaves the guest's Home.
    /// </summary>
    public void TransferReady(Library guest)
    {
        var ready = guest.Tasks.Where(t => t.InHome && t.State == TaskState.Ready).ToList();
        var known = Tasks.Select(t => t.Id).ToHashSet();
        foreach (var task in ready.Where(t => !known.Contains(t.Id)))
            Tasks.Add(JsonSerializer.Deserialize<ImageTask>(JsonSerializer.Serialize(task))!);
        Save();
        foreach (var task in ready) task.InHome = false;
        guest.Save();
    }

    [JsonIgnore]
    public IEnumerable<ImageTask> PendingAutosaves => Tasks.Where(t => t.State == TaskState.Complete && t.Saved == null && t.AutosaveEligible != false && Path.IsPathRooted(t.Source));

    public string NewResultPath(string id)
    {
        // The file name is a new GUID ending in .png.
        var directory = Path.Combine(DirectoryPath, "results");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, Guid.NewGuid() + ".png");
    }

    public void Clear()
    {
        // Tasks leave Home only. They stay in Tasks and can still appear in History.
        foreach (var task in Tasks) task.InHome = false;
        Save();
    }

    /// <summary>
    /// Starts at the task with this id, including it, and keeps the Ready ones. An unknown id
    /// yields nothing.
    /// </summary>
    public IEnumerable<ImageTask> Below(string id)
        => Home.SkipWhile(t => t.Id != id).Where(t => t.State == TaskState.Ready);
}
