/*
 * Schedules, runs, retries and exports image enlargement tasks for the main window. Enqueue and
 * Retry move tasks to Waiting, persist the library, push their ids onto the shared queue and start
 * Drain. Drain takes ids in order, runs local tasks in parallel up to a preference limit, and
 * awaits online tasks one at a time through sign, upload and submit. Finished local runs call
 * Autosave, and the manual SaveOne and SaveMany paths also go through Save, which stages and
 * commits the output file. Most entry points bracket their work between BeginOperation and
 * EndOperation on the session gate, and the last methods wire keyboard, drag, overlay focus and
 * sidebar chrome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Brivizo;

public partial class MainWindow
{
    /// <summary>
    /// Runs one task on the local engine with a token linked to shutdown, so app shutdown or a
    /// per-task cancel stops it. Result and Complete are set only after the engine returns
    /// uncancelled. Any failure deletes a partial output and rethrows, so ProcessQueuedTask decides
    /// the final state.
    /// </summary>
    async Task RunLocal(ImageTask task, Library owner)
    {
        using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
        // Registers the run by task id with its cancel source and start tick; the finally block
        // always removes it, even on failure.
        localRuns.Add(task.Id, (cancel, Environment.TickCount64));
        // The progress clock runs while at least one local run is registered and stops in the
        // finally block once the last one leaves.
        taskProgressClock.Start();
        string output = null;
        try
        {
            // output stays null if this throws, and File.Exists(null) returns false, so the catch
            // block then deletes nothing.
            output = owner.NewResultPath(task.Id);
            task.State = TaskState.Processing;
            owner.Save();
            RefreshTasks();
            await engine.Enlarge(task, output, cancel.Token);
            // The engine may return normally after cancellation was requested; without this check
            // a cancelled run could still be marked Complete.
            cancel.Token.ThrowIfCancellationRequested();
            task.Result = output;
            task.State = TaskState.Complete;
            // Records whether autosave was on at completion; Autosave skips tasks whose flag is
            // false even if the preference is turned on later.
            task.AutosaveEligible = owner.Preferences.Autosave;
            owner.Save();
            RefreshTasks();
            try
            {
                // Failed export must never erase a successful inference.
                await Autosave(task, owner);
            }
            catch (Exception exc)
            {
                // Reported instead of rethrown, so the outer catch never deletes an output that
                // already belongs to a Complete task.
                TaskError(task, "放大完成，保存失败：" + exc.Message, owner);
            }
        }
        catch (Exception ex)
        {
            // Cooperative cancellation is normal and must not become a support incident.
            if (ex is not OperationCanceledException)
                BuildInfo.WriteLog("engine-runtime.log",
                    $"task={task.Id} style={task.Parameters.Style} scale={task.Parameters.Scale}\n{ex}");
            // Only an output from a run that never reached Complete is removed; if the second
            // owner.Save() throws after Complete, the finished file is kept.
            if (task.State != TaskState.Complete && File.Exists(output)) File.Delete(output);
            throw;
        }
        finally
        {
            // Unregistering in finally lets a later retry of the same id register again.
            localRuns.Remove(task.Id);
            if (localRuns.Count == 0)
                taskProgressClock.Stop();
        }
    }

    // Opens one lifecycle gate; never wait here, because the UI thread must explain inactivity.
    Guid? Operation()
    {
        // Null means the gate refused a new operation; the message depends on whether the session
        // is expiring or an account switch is under way.
        Guid? token = sessionGate.BeginOperation();
        if (token == null)
            Error(new Exception(sessionGate.Expiring ? SessionExpiredMessage : "正在切换账户，请稍后再试"));
        // A non-null token must be handed back to EndOperation once, which every caller does in a
        // finally block.
        return token;
    }


    /// <summary>
    /// async void because it is started from UI actions; exceptions inside the try become error
    /// notices rather than escaping.
    /// </summary>
    async void Enqueue(List<ImageTask> tasks, Parameters parameters, OutputSettings output = null)
    {
        // Requests during an account change or expiry are dropped silently, before any notice is
        // shown or gate is opened.
        if (sessionGate.Changing || sessionGate.Expiring)
            return;
        // Only Ready tasks are taken, and duplicate ids collapse to one, so passing the same task
        // twice queues it once.
        List<ImageTask> accepted = tasks.Where(task => task.State == TaskState.Ready)
            .DistinctBy(task => task.Id).ToList();
        if (accepted.Count == 0)
            return;
        // Mode is read once so every check and the tasks' Local flag agree, even if the user
        // toggles mode during an await.
        bool local = Local;
        if (!CanChooseScale(parameters.Scale, local))
        {
            ShowNotice(ScaleBlocked(local), NoticeKind.Error);
            return;
        }
        // Autosave needs a target folder; without one nothing is queued.
        if (library.Preferences.Autosave && library.Preferences.Output == null)
        {
            ShowNotice("请先选择自动保存目录", NoticeKind.Error);
            return;
        }

        Guid? token = Operation();
        if (token == null)
            return;
        try
        {
            if (local && !CheckOfflineReady("home"))
                return;
            parameters.Validate();
            // A null output argument falls back to the configured default output settings.
            OutputSettings chosen = output ?? ConfigurationDefaults().Output;
            chosen.Validate();
            if (local)
            {
                // In local mode a single oversized task rejects the whole batch, before any task
                // state has changed.
                foreach (ImageTask candidate in accepted)
                    if (OutputLimits.ExceedsWebP(candidate.Width, candidate.Height, parameters.Scale, chosen))
                    {
                        ShowNotice(OutputLimits.WebPMessage(), NoticeKind.Error);
                        return;
                    }
            }
            if (local && !engine.Available)
            {
                // EnsureEngine awaits the runtime; a failed install, shutdown or a switch to
                // online mode during that wait abandons the batch.
                if (!await EnsureEngine(true, "home") || shutdown.IsCancellationRequested || !Local)
                    return;
                if (!CheckOfflineReady("home"))
                    return;
                // Filtered again because tasks may have been hidden or moved out of Ready while
                // the engine was being prepared.
                accepted = accepted.Where(task => !task.Hidden && task.State == TaskState.Ready).ToList();
                if (accepted.Count == 0)
                    return;
            }
            // Snapshot of every field the loop below overwrites, used to restore each task if
            // saving the library fails.
            List<(ImageTask Task, Parameters Parameters, OutputSettings Output, bool Local, TaskState State, DateTimeOffset Created, string Error)> previous
                = accepted.Select(t => (t, t.Parameters, t.Output, t.Local, t.State, t.Created, t.Error)).ToList();
            Parameters stored = library.Preferences.Last;
            OutputSettings storedOutput = library.Preferences.LastOutput;
            // Tasks with no Output of their own are pinned to the current default before the
            // preferences change; rollback sets them back to null.
            List<ImageTask> inherited = library.Tasks.Where(t => t.Output == null).ToList();
            OutputSettings previousDefault = library.DefaultOutputSettings;
            foreach (ImageTask old in inherited)
                old.Output = previousDefault;
            foreach (ImageTask task in accepted)
            {
                task.Parameters = parameters;
                task.Output = chosen;
                task.Local = local;
                // Drain only runs tasks found in Waiting, so this state is what makes them
                // eligible.
                task.State = TaskState.Waiting;
                task.Created = DateTimeOffset.Now;
                task.Error = null;
            }
            library.Preferences.Last = parameters;
            library.Preferences.LastOutput = chosen;
            try
            {
                // The save is the commit point: if it throws, every in-memory change above is
                // reverted and the exception reaches the outer catch as a notice.
                library.Save();
            }
            catch
            {
                foreach (var old in previous)
                {
                    old.Task.Parameters = old.Parameters;
                    old.Task.Output = old.Output;
                    old.Task.Local = old.Local;
                    old.Task.State = old.State;
                    old.Task.Created = old.Created;
                    old.Task.Error = old.Error;
                }
                foreach (ImageTask old in inherited)
                    old.Output = null;
                library.Preferences.Last = stored;
                library.Preferences.LastOutput = storedOutput;
                throw;
            }
            // Ids are queued only after the save succeeded, so in this path the queue holds no
            // task whose Waiting state failed to persist.
            foreach (ImageTask task in accepted)
                queue.Enqueue(task.Id);
            try
            {
                // Failing to remember the settings does not undo the queued work; the message is
                // attached to each accepted task.
                new TaskSettings(parameters, chosen).Save(root);
            }
            catch (Exception exc)
            {
                foreach (ImageTask task in accepted)
                    TaskError(task, "无法记住本次设置：" + exc.Message, library);
            }
            Render();
            // Not awaited; if a Drain loop is already running this call returns at once and that
            // loop picks up the new ids on its next pass.
            _ = Drain();
        }
        catch (Exception exc)
        {
            ShowNotice(exc.Message, NoticeKind.Error);
        }
        finally
        {
            // token is non-null here because the method returned earlier when Operation gave null.
            sessionGate.EndOperation(token.Value);
        }
    }

    async Task Drain()
    {
        // Reentrancy guard: one scheduler loop at a time, and nothing to do on an empty queue.
        if (running || queue.Count == 0)
            return;
        Guid? token = sessionGate.BeginOperation();
        if (token == null)
            return;
        // Library and parallelism are captured once, so the loop keeps working on the same library
        // and limit even if those values change meanwhile.
        Library owner = library;
        int limit = owner.Preferences.OfflineParallelismValue;
        List<Task> active = new();
        running = true;
        try
        {
            // Runs while ids are queued or local jobs remain; an expiring session stops new
            // dispatch, while the finally block still awaits jobs already started.
            while (!sessionGate.Expiring && (queue.Count > 0 || active.Count > 0))
            {
                // An empty queue with active local jobs waits for one to finish instead of
                // spinning.
                if (!queue.TryPeek(out string id))
                {
                    await WaitForSchedulerChange(active);
                    continue;
                }
                // A task removed, or moved out of Waiting, after it was queued no longer matches,
                // and its stale id is dropped.
                ImageTask task = owner.Tasks.Find(item => item.Id == id && item.State == TaskState.Waiting);
                if (task == null)
                {
                    queue.Dequeue(); // task removed while waiting
                    continue;
                }
                // With a limit of 2 and two local jobs active, a local task at the head waits;
                // online tasks queued behind it wait too, because only the head is examined.
                if (task.Local && active.Count >= limit)
                {
                    await WaitForSchedulerChange(active);
                    continue;
                }
                // Dequeued only once the task is certain to be dispatched.
                queue.Dequeue();
                // Local tasks run concurrently, while online tasks are awaited inline, so each
                // upload and submit finishes before the next id is looked at.
                if (task.Local)
                    active.Add(ProcessQueuedTask(task, owner));
                else
                    await ProcessQueuedTask(task, owner);
            }
        }
        finally
        {
            try
            {
                // All remaining local jobs are awaited, even after an exception, before running is
                // cleared, so a new loop cannot overlap leftover jobs.
                await Task.WhenAll(active);
            }
            finally
            {
                running = false;
                sessionGate.EndOperation(token.Value);
                RefreshFooter();
            }
        }
    }

    /// <summary>
    /// Waits until a running local job ends, then drops the finished ones so their slots free.
    /// </summary>
    static async Task WaitForSchedulerChange(List<Task> active)
    {
        // Returns as soon as any active job finishes.
        await Task.WhenAny(active);
        // Removes every completed job, not just the first, since several may have finished
        // together.
        active.RemoveAll(t => t.IsCompleted);
    }

    /// <summary>
    /// Runs one dequeued task to its next state and never rethrows: failures become Failed,
    /// Cancelled or Uncertain on the task, with the message passed to TaskError.
    /// </summary>
    async Task ProcessQueuedTask(ImageTask task, Library owner)
    {
        try
        {
            // Zero or negative dimensions mean the source was never converted, so the task fails
            // before any engine or network work.
            if (task.Width <= 0 || task.Height <= 0) throw new("文件尚未成功转换，请修复原文件后重新添加");
            // Scale entitlement is checked again at run time because it can change between
            // queueing and dispatch.
            if (!CanChooseScale(task.Parameters.Scale)) throw new(WebCopy.Get("upgrade_16"));
            if (task.Local)
            {
                var error = OfflineBlockReason; if (error is not null) throw new(error);
                if (OutputLimits.ExceedsWebP(task.Width, task.Height, task.Parameters.Scale, owner.OutputFor(task))) throw new(OutputLimits.WebPMessage());
                // The local path ends here; exceptions from RunLocal fall through to the catch
                // blocks below.
                await RunLocal(task, owner); RefreshTasks(); return;
            }
            // Online path: each stage is saved and shown before its network call.
            task.State = TaskState.Uploading; owner.Save(); RefreshTasks();
            var signature = await api.Sign(task);
            // A failed upload is signed again for the other storage, r2 switching to oss_acc and
            // anything else to r2, then retried once; a second failure propagates.
            try { await api.Upload(task.Source, signature); }
            catch
            {
                signature = await api.Sign(task, signature.Storage == "r2" ? "oss_acc" : "r2");
                await api.Upload(task.Source, signature);
            }
            // Entitlement is checked once more after the upload, just before submission.
            if (!CanChooseScale(task.Parameters.Scale)) throw new(WebCopy.Get("upgrade_16"));
            task.State = TaskState.Submitting; owner.Save(); RefreshTasks();
            // Success stores the server id and estimated ready time and marks Waiting. Preflight
            // failures and API rejections mark Failed; any other error, such as a lost connection,
            // marks Uncertain because the server may have accepted the job.
            try { (task.ServerId, task.EstimatedReadyAt) = await api.Submit(task, signature, account?.Username, account?.CanUseOnlineHighScale == true); task.State = TaskState.Waiting; owner.Save(); }
            catch (MutationPreflightFailure ex) { task.State = TaskState.Failed; task.Error = ex.Message; owner.Save(); throw; }
            catch (APIRejection e) { task.State = TaskState.Failed; task.Error = e.Message; owner.Save(); throw; }
            catch { task.State = TaskState.Uncertain; task.Error = "任务提交未确认，请核对网页记录，不会自动重发。"; owner.Save(); throw; }
        }
        catch (OperationCanceledException) when (task.Local) { task.State = TaskState.Cancelled; task.Error = null; owner.Save(); }
        catch (Exception e)
        {
            // A local task already marked Cancelled keeps that state, whatever exception arrived.
            if (task.Local && task.State == TaskState.Cancelled) return;
            // Uncertain and Complete are kept so their state is not overwritten; any other state
            // becomes Failed with the message.
            if (task.State is not TaskState.Uncertain and not TaskState.Complete) { task.State = TaskState.Failed; task.Error = e.Message; }
            TaskError(task, e.Message, owner);
        }
        RefreshTasks();
    }

    /// <summary>
    /// Redraws only the visible page: history rebuilds its list, home renders now or defers while
    /// the overlay is open, and other pages are left alone.
    /// </summary>
    void RefreshTasks()
    {
        if (page == "history")
            FillHistory();
        else if (page == "home")
        {
            // homeRowsPending records that the home list must be redrawn once the overlay closes.
            if (Overlay.Visibility == Visibility.Visible)
                homeRowsPending = true;
            else
                Render();
        }
    }

    /// <summary>
    /// Requeues Failed, Interrupted or Cancelled tasks: server-side tasks through api.Retry, others
    /// through the local queue, then awaits Drain.
    /// </summary>
    async Task Retry(List<ImageTask> tasks)
    {
        Guid? token = Operation();
        if (token == null)
            return;
        Library owner = library;
        try
        {
            // The page at the start is captured so notices go to the page the retry came from.
            string scope = page;
            // The support check has finished and found the machine unsupported, so the offline
            // reason is shown and nothing is retried.
            if (Local && !engine.SupportChecking && !engine.Supported)
            {
                CheckOfflineReady(scope);
                return;
            }
            // ToList snapshots the matching tasks so state changes below do not affect the
            // iteration.
            foreach (ImageTask task in tasks.Where(t => t.State is TaskState.Failed or TaskState.Interrupted or TaskState.Cancelled).ToList())
            {
                if (sessionGate.Expiring)
                    break;
                bool local = Local;
                // A task with a server id was submitted online and can only be retried through the
                // server.
                if (task.ServerId != null && local)
                {
                    ShowNotice("请切换到在线模式后重试", NoticeKind.Error, scope);
                    continue;
                }
                // If readiness fails while still local, this task is skipped; if the mode changed,
                // the rest of the batch stops.
                if (task.ServerId == null && local && !CheckOfflineReady(scope))
                {
                    if (Local)
                        continue;
                    break;
                }
                if (task.ServerId == null && (task.Width <= 0 || task.Height <= 0))
                {
                    TaskError(task, "文件尚未成功转换，请修复原文件后重新添加", owner);
                    continue;
                }
                if (!CanChooseScale(task.Parameters.Scale, local))
                {
                    TaskError(task, ScaleBlocked(local), owner);
                    continue;
                }
                if (task.ServerId == null && local && OutputLimits.ExceedsWebP(
                        task.Width, task.Height, task.Parameters.Scale, owner.OutputFor(task)))
                {
                    TaskError(task, OutputLimits.WebPMessage(), owner);
                    continue;
                }
                // A false Add means another Retry is already handling this id, so it is skipped;
                // the finally block releases the id.
                if (!retrying.Add(task.Id))
                    continue;
                try
                {
                    if (task.ServerId != null)
                    {
                        cloudTaskProgress.Remove(task.Id);
                        (string Result, string RemoteResult, string Saved, long? Bytes) old =
                            (task.Result, task.RemoteResult, task.Saved, task.RemoteResultBytes);
                        // Marked Uncertain with results cleared and saved before the request, so a
                        // timeout does not leave stale results on a task the server may be
                        // redoing.
                        task.State = TaskState.Uncertain;
                        task.Result = task.RemoteResult = task.Saved = null;
                        task.RemoteResultBytes = null;
                        task.EstimatedReadyAt = null;
                        owner.Save();
                        try
                        {
                            await api.Retry(new[] { task.ServerId }, account?.Username);
                            task.State = TaskState.Waiting;
                            task.Error = null;
                            owner.Save();
                        }
                        catch (Exception exc)
                        {
                            // Known rejections restore Failed and the old results; any other error
                            // leaves the task Uncertain with the message.
                            if (exc is MutationPreflightFailure or APIRejection)
                            {
                                task.State = TaskState.Failed;
                                (task.Result, task.RemoteResult, task.Saved, task.RemoteResultBytes) = old;
                            }
                            task.Error = exc.Message;
                            owner.Save();
                            // Rethrown to the catch below, which checks for session expiry and
                            // reports the error.
                            throw;
                        }
                        // continue inside the try still runs the finally block, releasing the id
                        // from retrying.
                        continue;
                    }
                    if (!File.Exists(task.Source))
                        throw new FileNotFoundException("原图已移动或不存在，请重新选择图片");
                    if (local)
                    {
                        if (!engine.Available)
                        {
                            // Home membership is captured before the engine wait so a task removed
                            // from home during that wait can be detected.
                            bool wasInHome = task.InHome;
                            if (!await EnsureEngine(true, scope))
                                continue;
                            // For example, a task deleted, hidden or already retried elsewhere
                            // while the runtime was installing is skipped.
                            if (!owner.Tasks.Contains(task) || task.Hidden || wasInHome && !task.InHome
                                || task.State is not (TaskState.Failed or TaskState.Interrupted or TaskState.Cancelled))
                                continue; // removed or decided while waiting for runtime installation
                        }
                        // Returning still runs the outer finally, which ends the gate without
                        // refreshing or draining.
                        if (shutdown.IsCancellationRequested)
                            return;
                        if (!Local)
                            break;
                        if (!CheckOfflineReady(scope))
                        {
                            if (!Local)
                                break;
                            continue;
                        }
                    }
                    // Local follows the current mode, so a task that failed online without a
                    // server id can be retried locally.
                    task.Local = local;
                    task.State = TaskState.Waiting;
                    task.Error = null;
                    task.Result = task.RemoteResult = task.Saved = null;
                    task.RemoteResultBytes = null;
                    task.EstimatedReadyAt = null;
                    owner.Save();
                    // Queued only after the reset state has been saved.
                    queue.Enqueue(task.Id);
                }
                catch (Exception exc)
                {
                    HandleExpiredSession(exc);
                    TaskError(task, exc.Message, owner);
                }
                finally
                {
                    retrying.Remove(task.Id);
                }
            }

            RefreshTasks();
            // Awaited here, unlike in Enqueue, so the gate stays held until the run finishes or
            // until Drain returns at once because a loop is already running.
            await Drain();
        }
        finally
        {
            sessionGate.EndOperation(token.Value);
        }
    }

    /// <summary>
    /// Exports one Complete task: stages work in a uniquely named folder beside the target,
    /// downloads the remote result when no local file exists, converts it on an STA thread, then
    /// commits under the collision policy.
    /// </summary>
    async Task Save(ImageTask task, string proposed, Library owner, bool userInitiated = false, bool fromSaveDialog = false)
    {
        if (task.State != TaskState.Complete)
            throw new IOException("图片尚未完成");
        OutputSettings output = owner.OutputFor(task);
        FileCollisionPolicy collision = owner.Preferences.CollisionPolicy;
        string directory = Path.GetDirectoryName(proposed);
        // A fresh Guid name keeps concurrent saves into the same directory from sharing a staging
        // folder.
        string work = Path.Combine(directory, ".brivizo-save-" + Guid.NewGuid().ToString("N"));
        string target = proposed;
        try
        {
            Directory.CreateDirectory(work);
            string input = task.Result;
            // The remote result is used when there is no local result path or that file is gone.
            bool downloaded = input == null || !File.Exists(input);
            if (downloaded)
            {
                if (task.RemoteResult == null)
                    throw new FileNotFoundException("结果地址缺失或已到期");
                input = Path.Combine(work, "result.download");
                await api.Download(task.RemoteResult, input);
            }
            string staged = await LocalEngine.STA(() => ImageFiles.PrepareResult(
                input, Path.Combine(work, Path.GetFileName(proposed)), output.ForExport(task), downloaded));
            // When the staged extension differs from the proposed one, target is a different name
            // than proposed.
            target = ImageFiles.ResultDestination(proposed, Path.GetExtension(staged));
            // Overwrite is applied silently only when the name is unchanged; a changed name asks
            // first when it came from the save dialog, and otherwise falls back to KeepBoth so an
            // unrelated file is not replaced.
            if (collision == FileCollisionPolicy.Overwrite && target != proposed)
            {
                if (fromSaveDialog && File.Exists(target))
                {
                    MessageBoxResult replace = MessageBox.Show(this,
                        L.T("实际保存文件名为 {0}。是否覆盖该文件？", Path.GetFileName(target)), L.T("覆盖"),
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                    // Declining returns early; the finally block still removes the staging folder.
                    if (replace != MessageBoxResult.OK)
                        return;
                }
                else
                    collision = FileCollisionPolicy.KeepBoth;
            }
            // CommitResult gets the proposed path and the effective policy, and its returned final
            // path is recorded as Saved.
            task.Saved = ImageFiles.CommitResult(staged, proposed, collision);
            task.Error = null;
            owner.Save();
            RefreshFooter();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // IO and access failures are recorded with the task, policy, target and HResult, then
            // rethrown to the caller.
            SupportReport.Record("save", $"task={task.Id} manual={userInitiated} collision={collision} target={target} HRESULT=0x{exc.HResult:X8} {exc.Message}");
            throw;
        }
        finally
        {
            if (Directory.Exists(work))
            {
                // Cleanup failures are only recorded, so they never hide the outcome of the save.
                try { Directory.Delete(work, true); }
                catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
                { SupportReport.Record("save", "export cleanup target=" + work + ": " + exc.Message); }
            }
        }
    }

    static string ProposedOutputName(ImageTask task, Library owner)
    {
        // Example: cat.png at scale 4 gives cat_4x.png, or cat.png when the original filename is
        // preserved.
        string suffix = owner.Preferences.PreserveOriginalFilename ? "" : $"_{task.Parameters.Scale}x";
        return Path.GetFileNameWithoutExtension(task.Name) + suffix + Path.GetExtension(task.Name);
    }

    string OutputName(ImageTask task, Library owner)
    {
        string format = owner.OutputFor(task).ForExport(task).Format;
        if (format == "original")
        {
            // An original format is read from the local result if present, else from the remote
            // URL's path extension, else png.
            format = task.Result != null && File.Exists(task.Result)
                ? ImageFiles.ResultFormat(task.Result)
                : (Uri.TryCreate(task.RemoteResult, UriKind.Absolute, out Uri uri) ? Path.GetExtension(uri.AbsolutePath).TrimStart('.').ToLowerInvariant() : "png");
            if (RasterConversion.IsJpegExtension(format))
                format = "jpg";
            // Anything outside the three export formats, such as a URL with no extension, becomes
            // png.
            if (format is not ("png" or "jpg" or "webp"))
                format = "png";
        }
        return ImageFiles.ResultDestination(ProposedOutputName(task, owner), format);
    }


    async Task Autosave(ImageTask task, Library owner)
    {
        // Skipped when autosave is off, no folder is set, the task is already saved or flagged
        // ineligible, or another autosave holds this id.
        if (!owner.Preferences.Autosave || owner.Preferences.Output == null || task.Saved != null
            || task.AutosaveEligible == false || !autosaving.Add(task.Id))
            return;
        try
        {
            await Save(task, Path.Combine(owner.Preferences.Output, ProposedOutputName(task, owner)), owner, false);
        }
        finally
        {
            // Releasing the id in finally lets a later reconcile retry a failed autosave.
            autosaving.Remove(task.Id);
        }
    }


    /// <summary>
    /// Retries autosave for the library's pending tasks one after another; each failure is attached
    /// to its task without stopping the rest.
    /// </summary>
    async Task ReconcileAutosaves()
    {
        Library owner = library;
        if (!owner.Preferences.Autosave)
            return;
        List<ImageTask> pending = owner.PendingAutosaves.ToList();
        if (pending.Count == 0)
            return;
        Guid? token = sessionGate.BeginOperation();
        if (token == null)
            return;
        try
        {
            foreach (ImageTask task in pending)
            {
                try { await Autosave(task, owner); }
                catch (Exception exc) { TaskError(task, "自动保存未完成：" + exc.Message, owner); }
            }
        }
        finally
        {
            sessionGate.EndOperation(token.Value);
            RefreshTasks();
        }
    }


    async void SaveOne(ImageTask task)
    {
        if (sessionGate.Changing)
            return;
        Library owner = library;
        Guid? token = Operation();
        if (token == null)
            return;
        try
        {
            // The name is resolved off the UI thread via Task.Run because it may read the result
            // file.
            string proposed = await Task.Run(() => OutputName(task, owner));
            // The dialog's overwrite prompt is off because Save applies the collision policy and
            // asks itself when the final name differs.
            SaveFileDialog dialog = new()
            {
                FileName = proposed,
                DefaultExt = Path.GetExtension(proposed),
                OverwritePrompt = false
            };
            if (dialog.ShowDialog(this) != true)
                return;
            await Save(task, dialog.FileName, owner, true, true);
            RefreshTasks();
        }
        catch (Exception exc)
        {
            TaskError(task, "保存失败：" + exc.Message, owner);
            RefreshTasks();
        }
        finally
        {
            sessionGate.EndOperation(token.Value);
        }
    }

    async void SaveMany(List<ImageTask> tasks, string scope = "home")
    {
        // A non-null batchDownload means a batch export is already running, so a second request is
        // ignored.
        if (batchDownload != null)
            return;
        List<ImageTask> completed = tasks.Where(task => task.State == TaskState.Complete)
            .DistinctBy(task => task.Id).ToList();
        if (completed.Count == 0)
            return;
        Guid? token = Operation();
        if (token == null)
            return;
        Library owner = library;
        BatchDownloadProgress progress = new(scope, completed.Count);
        batchDownload = progress;
        UpdateBatchDownloadButtons();
        try
        {
            OpenFolderDialog dialog = new() { Title = L.T("选择保存目录") };
            // Cancelling the folder dialog returns; the finally block still clears the progress
            // and ends the gate.
            if (dialog.ShowDialog(this) != true)
                return;
            foreach (ImageTask task in completed)
            {
                try
                {
                    // Tasks are saved one at a time; a failure is attached to that task and the
                    // loop continues.
                    await Save(task, Path.Combine(dialog.FolderName, ProposedOutputName(task, owner)), owner, true);
                }
                catch (Exception exc)
                {
                    TaskError(task, "保存失败：" + exc.Message, owner);
                }
                finally
                {
                    // Counted in finally so progress advances for failed saves too.
                    progress.Processed++;
                    UpdateBatchDownloadButtons();
                }
            }
            RefreshTasks();
        }
        catch (Exception exc)
        {
            Error(exc, scope);
        }
        finally
        {
            FinishBatchDownload(progress);
            sessionGate.EndOperation(token.Value);
        }
    }

    void InitializeShell()
    {
        VectorIcon historyIcon = new("history", 44)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 24)
        };
        historyIcon.SetResourceReference(VectorIcon.ForegroundProperty, "MutedText");
        HistoryLoginPrompt.Children.Insert(0, historyIcon);
        HistoryLoginText.FontSize = 14;
        toastTimer.Tick += (_, _) =>
        {
            toastTimer.Stop();
            ToastHost.Visibility = Visibility.Collapsed;
        };
        Overlay.IsVisibleChanged += OverlayVisibilityChanged;
        PreviewKeyDown += (_, args) =>
        {
            // Escape closes the overlay unless an open combo box drop-down, or an item inside one,
            // should receive it first.
            if (args.Key == Key.Escape && Overlay.Visibility == Visibility.Visible)
            {
                if (args.Source is ComboBox { IsDropDownOpen: true })
                    return;
                if (args.Source is ComboBoxItem item
                    && ItemsControl.ItemsControlFromItemContainer(item) is ComboBox { IsDropDownOpen: true })
                    return;
                CloseOverlay();
                args.Handled = true;
            }

            // Ctrl+O opens the file chooser from anywhere in the window.
            if (args.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Choose();
                args.Handled = true;
            }
        };
        PreviewDragOver += (_, args) =>
        {
            // Drop feedback and the copy effect are offered only on the home page, with the
            // overlay closed and files being dragged.
            bool active = page == "home"
                && Overlay.Visibility != Visibility.Visible
                && args.Data.GetDataPresent(DataFormats.FileDrop);
            DropFeedback.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            args.Effects = active ? DragDropEffects.Copy : DragDropEffects.None;
            args.Handled = true;
        };
        DragLeave += (_, args) =>
        {
            // DragLeave also fires when the pointer moves between child elements, so the feedback
            // hides only once it leaves the window bounds.
            if (!new Rect(RenderSize).Contains(args.GetPosition(this)))
                DropFeedback.Visibility = Visibility.Collapsed;
        };
    }

    void OverlayVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is bool visible && visible)
        {
            DismissToast();
            // Focus is remembered when the overlay opens so it can be restored when it closes.
            focusBeforeOverlay = Keyboard.FocusedElement as UIElement;
            ModalScroll.ScrollToTop();
            // Deferred to Input priority so the overlay's content is shown first; ModalScroll
            // takes focus only if nothing inside the overlay already has it.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (Overlay.IsVisible && !Overlay.IsKeyboardFocusWithin)
                    ModalScroll.Focus();
            });
        }
        else
        {
            UIElement focus = focusBeforeOverlay;
            focusBeforeOverlay = null;
            // The remembered element gets focus back only if it is still visible and enabled.
            if (focus != null && focus.IsVisible && focus.IsEnabled)
                focus.Focus();
        }
    }

    void ToggleSidebar(object sender, RoutedEventArgs args)
    {
        sidebarCollapsed = !sidebarCollapsed;
        // Collapsed width is 82 and expanded width 184, both in device-independent pixels.
        SidebarColumn.Width = new GridLength(sidebarCollapsed ? 82 : 184);
        Render();
    }

    void LocalizeChrome()
    {
        ApplyTextLanguage();
        BrandTitle.Visibility = sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
        BrandPanel.Margin = sidebarCollapsed ? new Thickness(14, 8, 0, 24) : new Thickness(10, 8, 0, 24);
        foreach ((Button button, string tab, string label, string icon) in new[]
        {
            (HomeNav, "home", "图片放大", "home"),
            (HistoryNav, "history", "放大记录", "history"),
            (PriceNav, "price", "套餐购买", "card"),
            (AccountNav, "account", "账户信息", "person"),
            (SettingsNav, "settings", "设置", "gear")
        })
        {
            SetButtonContent(button, label, icon, sidebarCollapsed);
            button.HorizontalContentAlignment = sidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            // The current tab uses the selection background and semibold text; the others use the
            // sidebar background.
            button.SetResourceReference(Control.BackgroundProperty,
                page == tab ? "SelectionBackground" : "SidebarBackground");
            button.FontWeight = page == tab ? FontWeights.SemiBold : FontWeights.Normal;
            // Automation ids follow the tab key, for example navigation.history.
            AutomationProperties.SetAutomationId(button, "navigation." + tab);
        }
        string toggleLabel = sidebarCollapsed ? "展开侧边栏" : "收起侧边栏";
        SetButtonContent(SidebarToggle, toggleLabel, "sidebar", true);
        AutomationProperties.SetAutomationId(SidebarToggle, "navigation.sidebar");
        HistoryLoginText.Text = L.T("登录后查看放大记录");
        SetButtonContent(HistoryLoginButton, "登录", "person", false);
        Title = "Brivizo";
    }
}
