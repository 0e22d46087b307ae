/*
 * Polls the server for the state of every refreshable cloud task, commits any changed fields to
 * the library in one batch, then autosaves the tasks that completed. A poll is skipped while
 * another is running, after the session was rejected, or while the session gate is expiring. Each
 * poll holds a gate operation, and the finally block ends it. If the poll throws for any reason
 * other than an expired session, each active task that is not being retried gets a waiting message
 * as its error.
 */
using System.Net.Http;
using System.Windows;

namespace Brivizo;
public partial class MainWindow : Window {
    private async Task PollCloudTasks() {
        // The pollBusy flag keeps polls from overlapping.
        if (pollBusy || cloudSessionRejected || sessionGate.Expiring) {
            return;
        }
        // Later commits and autosaves use this library captured at the start, not whatever the
        // field holds after the awaits.
        var owner = library;
        var pending = owner.Tasks.Where(CanRefresh).ToList();
        // Clears progress entries for tasks that are no longer refreshable; ToArray copies the
        // keys first so removing them does not break the enumeration.
        foreach (var id in cloudTaskProgress.Keys.Except(pending.Select(task => task.Id)).ToArray()) {
            cloudTaskProgress.Remove(id);
        }
        if (pending.Count == 0) {
            return;
        }
        var operation = sessionGate.BeginOperation();
        // Returning here, before the try, means EndOperation only runs for an operation that
        // actually began.
        if (!operation.HasValue) {
            return;
        }
        pollBusy = true;
        try {
            try {
                var states = await api.Poll(pending.Select(t => t.ServerId!).ToArray());
                // The session may have started expiring while the request was in flight.
                if (sessionGate.Expiring) {
                    return;
                }
                var changes = new Dictionary<ImageTask, Library.CloudFields>();
                var completed = new List<ImageTask>();
                foreach (var task in pending) {
                    // The state may have changed during the await, so tasks that became inactive
                    // or are being retried are skipped, as are IDs missing from the reply.
                    if (!task.Active || retrying.Contains(task.Id) || !states.TryGetValue(task.ServerId!, out var remote)) {
                        continue;
                    }
                    ObserveCloudProgress(task.Id, remote.State);
                    // A task with matching fields but a leftover error is still committed, which
                    // clears that error.
                    if (task.State == remote.State && task.RemoteResult == remote.Output
                        && task.RemoteResultBytes == remote.ResultBytes && task.Error == null) {
                        continue;
                    }
                    changes[task] = new Library.CloudFields(task) {
                        State = remote.State,
                        RemoteResult = remote.Output,
                        RemoteResultBytes = remote.ResultBytes,
                        EstimatedReadyAt = remote.State is TaskState.Waiting or TaskState.Processing
                            ? task.EstimatedReadyAt
                            : null,
                        Error = remote.State == TaskState.Failed ? "服务器处理失败，可用原参数重试" : null,
                        AutosaveEligible = remote.State == TaskState.Complete
                            ? owner.Preferences.Autosave
                            : task.AutosaveEligible,
                    };
                    if (remote.State == TaskState.Failed) {
                        BuildInfo.WriteLog("cloud-tasks.log", "fid=" + task.ServerId + " state=error");
                    }
                    if (remote.State == TaskState.Complete) {
                        completed.Add(task);
                    }
                }
                if (changes.Count > 0) {
                    owner.CommitCloudChanges(changes, null);
                    RefreshTasks();
                }
                RefreshTaskProgress();
                var changed = false;
                foreach (var task in completed) {
                    // This snapshot lets the loop refresh once, and only if an autosave or its
                    // failure changed a task.
                    var before = (task.Saved, task.Error);
                    try {
                        await Autosave(task, owner);
                    } catch (Exception ex) {
                        TaskError(task, "放大完成，保存失败：" + ex.Message, owner);
                    }
                    changed |= before.Saved != task.Saved || before.Error != task.Error;
                }
                if (changed) {
                    RefreshTasks();
                }
            } catch (Exception ex) {
                if (HandleExpiredSession(ex)) {
                    return;
                }
                var message = "等待更新任务状态：" + ex.Message;
                var failed = pending
                    .Where(task => task.Active && !retrying.Contains(task.Id) && task.Error != message)
                    .ToDictionary(task => task, task => new Library.CloudFields(task) { Error = message });
                if (failed.Count > 0) {
                    BuildInfo.WriteLog("cloud-tasks.log", message);
                    try {
                        owner.CommitCloudChanges(failed, null);
                        RefreshTasks();
                    } catch (Exception commitError) {
                        Error(commitError, "home");
                    }
                }
            }
        } finally {
            pollBusy = false;
            sessionGate.EndOperation(operation.Value);
        }
    }
}
