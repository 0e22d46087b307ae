/*
 * Runs the home queue of image-enlargement tasks: enqueuing ready tasks, draining them into local
 * engine runs or remote upload-and-create calls, polling remote progress, retrying, and saving
 * results to disk. The methods share a queue of task ids, the localRuns cancellation sources, the
 * running and pollBusy flags, and the retrying and autosaving id sets. Most entry points bracket
 * their work with sessionGate.BeginOperation/EndOperation and give up when no token is issued.
 * State changes are persisted with library.Save, and several paths snapshot fields first so that a
 * failed save can roll them back.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Brivizo;

public partial class MainWindow
{
    void RemoveHomeTasks(List<string> ids)
    {
        // Only tasks currently in Home are touched; ids not found there are ignored. Each touched
        // task's InHome, State and Error are snapshotted so a failed save can restore them
        // exactly.
        var selected = ids.ToHashSet();
        var originals = library.Home.Where(t => selected.Contains(t.Id)).Select(t => (t, t.InHome, t.State, t.Error)).ToList();
        var cancelled = new HashSet<string>();
        foreach (var item in originals)
        {
            var task = item.t;
            task.InHome = false;
            // Only local tasks that are waiting or processing are cancelled; remote tasks just
            // leave Home and keep their server-side state.
            if (task.Local && task.State is TaskState.Waiting or TaskState.Processing)
            {
                task.State = TaskState.Cancelled;
                task.Error = null;
                cancelled.Add(task.Id);
            }
        }
        try { library.Save(); }
        catch (Exception e)
        {
            // Rollback leaves the queue and running engines untouched, because nothing past the
            // save has happened yet.
            foreach (var item in originals) (item.t.InHome, item.t.State, item.t.Error) = (item.InHome, item.State, item.Error);
            Error(e);
            return;
        }
        // The queue is rebuilt without the cancelled ids, keeping the order of the rest, so Drain
        // never picks up a cancelled task.
        var kept = queue.Where(id => !cancelled.Contains(id)).ToList();
        queue.Clear();
        foreach (var id in kept) queue.Enqueue(id);
        // The running run is signalled only after the save succeeds; RunLocal then sees its token
        // and ProcessQueuedTask records the cancellation.
        foreach (var id in cancelled) if (localRuns.TryGetValue(id, out var cancel)) cancel.Cancel();
        RefreshTasks();
    }

    async Task RunLocal(ImageTask task, Library owner)
    {
        // Linking to shutdown means either closing the app or RemoveHomeTasks cancelling this id
        // stops the engine run.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
        localRuns.Add(task.Id, cancel);
        string output = null;
        try
        {
            output = owner.NewResultPath(task.Id);
            task.State = TaskState.Processing;
            owner.Save();
            RefreshTasks();
            await engine.Enlarge(task, output, cancel.Token);
            // If cancellation arrives just as the engine returns, this throws so the task is never
            // marked Complete with its output kept.
            cancel.Token.ThrowIfCancellationRequested();
            task.Result = output;
            task.State = TaskState.Complete;
            task.AutosaveEligible = owner.Preferences.Autosave;
            owner.Save();
            // An autosave failure is reported but does not fail the task, since the enlarged file
            // already exists.
            try { await Autosave(task, owner); }
            catch (Exception e) { TaskError(task, "放大完成，保存失败：" + e.Message, owner); }
        }
        catch (Exception e)
        {
            if (e is not OperationCanceledException) BuildInfo.WriteLog("engine-runtime.log", $"task={task.Id} style={task.Parameters.Style} scale={task.Parameters.Scale}\n{e}");
            // Partial output is removed only if the task did not reach Complete; for example, if
            // the save at Complete throws, the file is kept. File.Exists returns false for a null
            // path, so nothing is deleted if NewResultPath threw.
            if (task.State != TaskState.Complete && File.Exists(output)) File.Delete(output);
            // Rethrown so ProcessQueuedTask can map cancellation to Cancelled and other errors to
            // Failed.
            throw;
        }
        finally { localRuns.Remove(task.Id); }
    }

    /// <summary>
    /// Returns null and shows a message while the session gate refuses new work; a non-null token
    /// must later be passed to EndOperation.
    /// </summary>
    Guid? Operation()
    {
        var token = sessionGate.BeginOperation();
        if (token is null) Error(new("正在切换账户，请稍后再试"));
        return token;
    }

    async void Enqueue(List<ImageTask> tasks, Parameters parameters, OutputSettings output = null)
    {
        if (sessionGate.Changing) return;
        // Only Ready tasks are accepted, each id once, so double selections or tasks already
        // queued are skipped.
        var accepted = tasks.Where(t => t.State == TaskState.Ready).DistinctBy(t => t.Id).ToList();
        if (accepted.Count == 0) return;
        // The mode is captured once. After awaiting the engine install it is re-read, so a switch
        // to online mode during the install abandons the enqueue.
        var local = Local;
        if (!CanChooseScale(parameters.Scale)) {
            ShowError("升级后可放大8倍 / 16倍");
            return;
        }
        if (library.Preferences.Autosave && library.Preferences.Output is null) { ShowError("请先选择自动保存目录"); return; }
        var token = Operation();
        if (token is null) return;
        try
        {
            if (local && !CheckOfflineReady()) return;
            parameters.Validate(); var chosen = output ?? ConfigurationDefaults().Output; chosen.Validate();
            if (local) foreach (var task in accepted) if (OutputLimits.ExceedsWebP(task.Width, task.Height, parameters.Scale, chosen)) { ShowError(OutputLimits.WebPMessage()); return; }
            if (local && !engine.Available)
            {
                // While EnsureEngine was awaited, tasks may have been removed or changed state, so
                // readiness is rechecked and the accepted list is filtered again.
                if (!await EnsureEngine(true) || shutdown.IsCancellationRequested || !Local) return;
                if (!CheckOfflineReady()) return;
                accepted = accepted.Where(t => library.Tasks.Contains(t) && t.State == TaskState.Ready).ToList();
                if (accepted.Count == 0) return;
            }
            // Snapshot of every field overwritten below, used to undo the change if the library
            // cannot be saved.
            var originals = accepted.Select(t => (t, t.Parameters, t.Output, t.Local, t.State, t.Created, t.Error)).ToList();
            var priorLast = library.Preferences.Last; var priorOutput = library.Preferences.LastOutput;
            // Tasks with no output settings get the defaults read here, before Preferences.Last
            // and LastOutput are overwritten. They are reset to null if the save fails.
            var oldDefaults = library.Tasks.Where(t => t.Output is null).ToList();
            var newDefaults = library.DefaultOutputSettings;
            foreach (var task in oldDefaults) task.Output = newDefaults;
            foreach (var task in accepted) { task.Parameters = parameters; task.Output = chosen; task.Local = local; task.State = TaskState.Waiting; task.Created = DateTimeOffset.Now; task.Error = null; }
            library.Preferences.Last = parameters; library.Preferences.LastOutput = chosen;
            try { library.Save(); }
            catch {
                foreach (var item in originals) (item.t.Parameters, item.t.Output, item.t.Local, item.t.State, item.t.Created, item.t.Error) = (item.Parameters, item.Output, item.Local, item.State, item.Created, item.Error);
                foreach (var task in oldDefaults) task.Output = null;
                library.Preferences.Last = priorLast; library.Preferences.LastOutput = priorOutput;
                // Rethrowing lands in the outer catch, which shows the message; the finally still
                // releases the session token.
                throw;
            }
            // Ids are queued only after the Waiting state is persisted, so the queue never holds a
            // task the library does not record as waiting.
            foreach (var task in accepted) queue.Enqueue(task.Id);
            try { new TaskSettings(parameters, chosen).Save(root); }
            catch (Exception e) { foreach (var task in accepted) TaskError(task, "无法记住本次设置：" + e.Message, library); }
            // Drain runs unawaited; if a drain is already looping, it returns at once and the
            // running loop picks up the new ids.
            Render(); _ = Drain();
        }
        catch (Exception e) { ShowError(e.Message); }
        finally { sessionGate.EndOperation(token.Value); }
    }

    async Task Drain()
    {
        // The running flag allows only one drain loop; it holds its own session token for its
        // whole lifetime.
        if (running || queue.Count == 0) return;
        var token = sessionGate.BeginOperation(); if (token is null) return;
        // The library and the parallelism limit are captured once, so queued tasks finish against
        // the library that was active when draining began.
        var owner = library;
        int limit = owner.Preferences.OfflineParallelismValue;
        var active = new List<Task>();
        async Task WaitForSlot()
        {
            await Task.WhenAny(active);
            active.RemoveAll(t => t.IsCompleted);
        }
        running = true;
        try
        {
            while (queue.Count > 0 || active.Count > 0)
            {
                // An empty queue with runs still active means waiting for one to finish, so the
                // loop does not exit early and the finally awaits nothing new.
                if (!queue.TryPeek(out var id)) { await WaitForSlot(); continue; }
                var task = owner.Tasks.Find(t => t.Id == id && t.State == TaskState.Waiting);
                // Stale ids are dropped, such as tasks that were removed, cancelled or already
                // handled.
                if (task is null) { queue.Dequeue(); continue; }
                // The head is peeked, not dequeued, so a local task waits for a free slot while
                // keeping its place. With a limit of 2 and a queue of L1, L2, L3, R1, L1 and L2
                // start, L3 waits for one to finish, and R1 is then processed inline.
                if (task.Local && active.Count >= limit) { await WaitForSlot(); continue; }
                queue.Dequeue();
                // Local runs proceed concurrently up to the limit; remote tasks are awaited one at
                // a time and block the loop while they upload.
                if (task.Local) active.Add(ProcessQueuedTask(task, owner));
                else await ProcessQueuedTask(task, owner);
            }
        }
        finally { try { await Task.WhenAll(active); } finally { running = false; sessionGate.EndOperation(token.Value); RefreshFooter(); } }
    }

    /// <summary>
    /// Checks are repeated here because plan, mode or output settings may have changed while the
    /// task sat in the queue.
    /// </summary>
    async Task ProcessQueuedTask(ImageTask task, Library owner)
    {
        try
        {
            if (task.Width <= 0 || task.Height <= 0) throw new("文件尚未成功转换，请修复原文件后重新添加");
            if (!CanChooseScale(task.Parameters.Scale)) throw new(WebCopy.Get("upgrade_16"));
            if (task.Local)
            {
                var error = OfflineBlockReason; if (error is not null) throw new(error);
                if (OutputLimits.ExceedsWebP(task.Width, task.Height, task.Parameters.Scale, owner.OutputFor(task))) throw new(OutputLimits.WebPMessage());
                await RunLocal(task, owner); RefreshTasks(); return;
            }
            // Remote path: the task moves through Uploading and Submitting to Waiting with a
            // ServerId, after which Poll tracks it.
            task.State = TaskState.Uploading; owner.Save(); RefreshTasks();
            var signature = await api.Sign(task);
            try { await api.Upload(task.Source, signature); }
            catch
            {
                // One fallback attempt: the upload is re-signed for the other storage than the
                // first signature used and retried once; a second failure propagates.
                signature = await api.Sign(task, signature.Storage == "r2" ? "oss_acc" : "r2");
                await api.Upload(task.Source, signature);
            }
            // The scale is checked again because the plan may have changed during the upload.
            if (!CanChooseScale(task.Parameters.Scale)) throw new(WebCopy.Get("upgrade_16"));
            task.State = TaskState.Submitting; owner.Save(); RefreshTasks();
            try { task.ServerId = await api.Create(task, signature); task.State = TaskState.Waiting; owner.Save(); }
            catch (MutationPreflightFailure ex) { task.State = TaskState.Failed; task.Error = ex.Message; owner.Save(); throw; }
            catch (APIRejection e) { task.State = TaskState.Failed; task.Error = e.Message; owner.Save(); throw; }
            catch { task.State = TaskState.Uncertain; task.Error = "任务提交未确认，请核对网页记录，不会自动重发。"; owner.Save(); throw; }
        }
        catch (OperationCanceledException) when (task.Local) { task.State = TaskState.Cancelled; task.Error = null; owner.Save(); }
        catch (Exception e)
        {
            // A local task already marked Cancelled, for example by RemoveHomeTasks, keeps that
            // state instead of being turned into a failure.
            if (task.Local && task.State == TaskState.Cancelled) return;
            // Uncertain and Complete states are kept, so a late error, such as a failed save after
            // completion, does not overwrite them.
            if (task.State is not TaskState.Uncertain and not TaskState.Complete) { task.State = TaskState.Failed; task.Error = e.Message; }
            TaskError(task, e.Message, owner);
        }
        RefreshTasks();
    }

    void RefreshTasks()
    {
        // Only the visible page is redrawn; the home list is not re-rendered while the overlay is
        // shown.
        if (page == "history") FillHistory();
        else if (page == "home" && Overlay.Visibility != Visibility.Visible) Render();
    }

    async Task Poll()
    {
        // pollBusy stops overlapping polls. Tasks being retried are excluded so Poll cannot
        // overwrite the state Retry is setting.
        if (pollBusy) return;
        var owner = library; var active = owner.Tasks.Where(t => !t.Local && t.Active && t.ServerId is not null && !retrying.Contains(t.Id)).ToList();
        if (active.Count == 0) return;
        var token = sessionGate.BeginOperation(); if (token is null) return;
        pollBusy = true;
        try
        {
            var states = await api.Poll(active.Select(t => t.ServerId).ToArray());
            // Active is checked again after the await, and ids the server did not return are
            // skipped.
            foreach (var task in active) if (task.Active && states.TryGetValue(task.ServerId, out var remote))
            {
                task.State = remote.State; task.RemoteResult = remote.Output;
                task.Error = task.State == TaskState.Failed ? "服务器处理失败，可用原参数重试" : null;
                if (task.State == TaskState.Complete) task.AutosaveEligible = owner.Preferences.Autosave;
                owner.Save();
                // Each completed task is saved before its autosave runs, so a failed autosave
                // still leaves the Complete state persisted.
                if (task.State == TaskState.Complete) try { await Autosave(task, owner); }
                catch (Exception e) { TaskError(task, "放大完成，保存失败：" + e.Message, owner); }
            }
            RefreshTasks();
        }
        catch (Exception e) { foreach (var task in active) TaskError(task, "等待更新任务状态：" + e.Message, owner); RefreshTasks(); }
        finally { pollBusy = false; sessionGate.EndOperation(token.Value); }
    }

    async Task Retry(List<ImageTask> tasks)
    {
        var token = Operation(); if (token is null) return;
        var owner = library;
        try
        {
            // When engine support has been determined as unsupported in local mode,
            // CheckOfflineReady is called only for its message and nothing is retried.
            if (Local && !engine.SupportChecking && !engine.Supported) { CheckOfflineReady(); return; }
            foreach (var task in tasks.Where(t => t.State is TaskState.Failed or TaskState.Uncertain or TaskState.Cancelled).ToList())
            {
                // The mode is re-read for each task because an awaited engine install earlier in
                // the loop may have switched it.
                var retryLocal = Local;
                // Tasks that already exist on the server can only be retried online. When local
                // readiness fails, the loop moves to the next task if still in local mode and
                // stops if the mode has changed.
                if (task.ServerId is not null && retryLocal) ShowNotice("请切换到在线模式后重试", NoticeKind.Error);
                else if (task.ServerId is null && retryLocal && !CheckOfflineReady())
                { if (Local) continue; break; }
                else if (task.ServerId is null && (task.Width <= 0 || task.Height <= 0)) TaskError(task, "文件尚未成功转换，请修复原文件后重新添加", owner);
                else if (!CanChooseScale(task.Parameters.Scale)) TaskError(task, WebCopy.Get("upgrade_16"), owner);
                else if (task.ServerId is null && retryLocal && OutputLimits.ExceedsWebP(task.Width, task.Height, task.Parameters.Scale, owner.OutputFor(task)))
                    TaskError(task, OutputLimits.WebPMessage(), owner);
                else if (retrying.Add(task.Id))
                    try {
                        // Adding to retrying skips duplicates already being retried and hides the
                        // task from Poll. The finally removes it on every path, including continue
                        // and return.
                        if (task.ServerId is not null)
                        {
                            // The task is persisted as Uncertain with its results cleared before
                            // the server call. A definite rejection restores the old results and
                            // marks it Failed; any other error leaves it Uncertain.
                            var old = (task.Result, task.RemoteResult, task.Saved);
                            task.State = TaskState.Uncertain; task.Result = task.RemoteResult = task.Saved = null; owner.Save();
                            try
                            {
                                await api.Retry(new[] { task.ServerId });
                                task.State = TaskState.Waiting; task.Error = null; owner.Save();
                            }
                            catch (Exception e)
                            {
                                if (e is MutationPreflightFailure or APIRejection)
                                {
                                    task.State = TaskState.Failed;
                                    (task.Result, task.RemoteResult, task.Saved) = old;
                                }
                                task.Error = e.Message;
                                owner.Save();
                                throw;
                            }
                            // Server retries are not queued locally; Poll picks the task up again
                            // once it is Waiting.
                            continue;
                        }
                        if (!File.Exists(task.Source)) throw new FileNotFoundException("原图已移动或不存在，请重新选择图片");
                        if (retryLocal) 
                        {
                            if (!engine.Available)
                            {
                                var wasInHome = task.InHome;
                                if (!await EnsureEngine(true)) continue;
                                // After the awaited install, the task is retried only if it still
                                // exists, is not hidden, was not removed from Home meanwhile, and
                                // is still in a retryable state.
                                if (!owner.Tasks.Contains(task) || task.Hidden || wasInHome && !task.InHome || task.State is not (TaskState.Failed or TaskState.Uncertain or TaskState.Cancelled)) continue;
                            }
                            if (shutdown.IsCancellationRequested) return;
                            if (!Local) break;
                            if (!CheckOfflineReady()) { if (!Local) break; continue; }
                        }
                        task.Local = retryLocal;
                        task.State = TaskState.Waiting; task.Error = null; task.Result = task.RemoteResult = task.Saved = null; owner.Save();
                        queue.Enqueue(task.Id);
                    }
                    catch (Exception e) { TaskError(task, e.Message, owner); }
                    finally { retrying.Remove(task.Id); }
            }
            // Drain is awaited here, so Retry keeps its session token until the queue, including
            // the newly queued retries, has been processed.
            RefreshTasks(); await Drain();
        }
        finally { sessionGate.EndOperation(token.Value); }
    }

    async Task<string> Result(ImageTask task, Library owner)
    {
        if (task.State != TaskState.Complete) throw new("图片尚未完成");
        // A local result that still exists is used as is; otherwise the remote result is
        // downloaded to a new path and recorded.
        if (task.Result is not null && File.Exists(task.Result)) return task.Result;
        if (task.RemoteResult is null) throw new FileNotFoundException("结果地址缺失或已到期");
        var output = owner.NewResultPath(task.Id);
        // A partial download is deleted before rethrowing, so task.Result never points at an
        // incomplete file.
        try { await api.Download(task.RemoteResult, output);} catch { if (File.Exists(output)) File.Delete(output); throw; }
        task.Result = output; owner.Save(); return output;
    }

    async Task Save(ImageTask task, string proposed, Library owner)
    {
        // Output settings and collision policy are read before any await, so changes made during
        // the download do not affect this save.
        var settings = owner.OutputFor(task);
        var collision = owner.Preferences.CollisionPolicy;
        var input = await Result(task, owner);
        // PrepareResult runs through LocalEngine.STA and yields a temporary converted file. The
        // finally deletes it whether or not the commit succeeds.
        var prepared = await LocalEngine.STA(() => ImageFiles.PrepareResult(input, proposed, settings));
        try
        {
            // The target takes the extension of the prepared file, so the overwrite check compares
            // the name that will really be written.
            var destination = Path.ChangeExtension(proposed, Path.GetExtension(prepared));
            if (collision == FileCollisionPolicy.Overwrite && owner.Tasks.Any(t => OriginalFiles.Same(destination, t.Source)))
                throw new IOException("目标文件是已添加的原图，请更换文件名或选择保留两个文件");
            var file = ImageFiles.CommitResult(prepared, proposed, collision);
            task.Saved = file; task.Error = null; owner.Save(); RefreshFooter();
        }
        finally { if (File.Exists(prepared)) File.Delete(prepared); }
    }

    /// <summary>
    /// With the "original" format, the extension is read from the local result or the remote
    /// address, and anything other than png, jpg or webp becomes png. For example, a task named
    /// cat.jpeg at scale 4 with webp output gives cat_4x.webp unless original names are preserved.
    /// </summary>
    string OutputName(ImageTask task, Library owner)
    {
        var format = owner.OutputFor(task).Format; if (format == "original") { format = task.Result is not null && File.Exists(task.Result) ? ImageFiles.ResultFormat(task.Result) : Path.GetExtension(task.RemoteResult ?? "").TrimStart('.').ToLowerInvariant(); if (format is not ("png" or "jpg" or "webp")) format = "png"; }
        return Path.GetFileNameWithoutExtension(task.Name) + (owner.Preferences.PreserveOriginalFilename ? "" : $"_{task.Parameters.Scale}x") + "." + format;
    }
    async Task Autosave(ImageTask task, Library owner)
    {
        // The autosaving set stops Poll, RunLocal and ReconcileAutosaves from saving the same task
        // twice at once. Tasks already saved, or not eligible, are skipped.
        if (!owner.Preferences.Autosave || owner.Preferences.Output is null || task.Saved is not null || task.AutosaveEligible == false || !autosaving.Add(task.Id)) return;
        try { await Save(task, Path.Combine(owner.Preferences.Output, OutputName(task, owner)), owner); }
        finally { autosaving.Remove(task.Id); }
    }

    async Task ReconcileAutosaves()
    {
        if (!library.Preferences.Autosave) return;
        var token = sessionGate.BeginOperation(); if (token is null) return;
        var owner = library;
        try
        { foreach (var task in owner.PendingAutosaves.ToList()) try { await Autosave(task, owner); } catch (Exception e) { TaskError(task, "自动保存未完成：" + e.Message, owner); } }
        finally { sessionGate.EndOperation(token.Value); RefreshTasks(); }
    }

    async void SaveOne(ImageTask task)
    {
        if (sessionGate.Changing) return;
        var owner = library;
        var token = Operation(); if (token is null) return;
        try
        {
            var name = OutputName(task, owner);
            // OverwritePrompt is off because existing files are handled by the collision policy in
            // ImageFiles.CommitResult.
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = name, DefaultExt = Path.GetExtension(name), OverwritePrompt = false };
            if (dialog.ShowDialog(this) != true) return;
            await Save(task, dialog.FileName, owner); RefreshTasks();
        }
        catch (Exception e) { TaskError(task, "保存失败：" + e.Message, owner); RefreshTasks(); }
        finally { sessionGate.EndOperation(token.Value); }
    }

    async void SaveMany(List<ImageTask> tasks, string scope = "home")
    {
        // Only one batch download runs at a time; it is tracked in batchDownload, which drives the
        // buttons' progress display.
        if (batchDownload is not null) return;
        var completed = tasks.Where(task => task.State == TaskState.Complete).DistinctBy(task => task.Id).ToList();
        if (completed.Count == 0) return;
        var token = Operation(); if (token is null) return;
        var owner = library;
        var progress = new BatchDownloadProgress(scope, completed.Count);
        batchDownload = progress;
        UpdateBatchDownloadButtons();
        try
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L.T("选择保存目录") };
            if (dialog.ShowDialog(this) != true) return;
            foreach (var task in completed)
                try
                {
                    await Save(task, Path.Combine(dialog.FolderName, OutputName(task, owner)), owner);
                }
                catch (Exception e) { TaskError(task, "保存失败：" + e.Message, owner); }
                finally
                {
                    // Failed saves are counted as processed too, so the progress always reaches
                    // the number of completed tasks.
                    progress.Processed++;
                    UpdateBatchDownloadButtons();
                }
            RefreshTasks();
        }
        catch (Exception e) { Error(e); }
        finally
        {
            // Runs even when the folder dialog is cancelled, so the batch state and the session
            // token are always released.
            FinishBatchDownload(progress);
            sessionGate.EndOperation(token.Value);
        }
    }

    void InitializeShell()
    {
        var historyIcon = new VectorIcon("history", 44) { HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 0, 0, 24) };
        historyIcon.SetResourceReference(VectorIcon.ForegroundProperty, "MutedText");
        HistoryLoginPrompt.Children.Insert(0, historyIcon);
        HistoryLoginText.FontSize = 14;
        toastTimer.Tick += (_, _) => { toastTimer.Stop(); ToastHost.Visibility = Visibility.Collapsed; };
        PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape && Overlay.Visibility == Visibility.Visible) { CloseOverlay(); args.Handled = true; }
            if (args.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control) { Choose(); args.Handled = true; }
        };
        PreviewDragOver += (_, args) =>
        {
            // Drops are accepted only on the home page with no overlay open, and only for file
            // lists.
            var active = page == "home" && Overlay.Visibility != Visibility.Visible && args.Data.GetDataPresent(DataFormats.FileDrop);
            DropFeedback.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            args.Effects = active ? DragDropEffects.Copy : DragDropEffects.None; args.Handled = true;
        };
        // DragLeave also fires when the pointer moves between child elements, so the feedback is
        // hidden only once the pointer is outside the window's bounds.
        DragLeave += (_, args) => { if (!new Rect(RenderSize).Contains(args.GetPosition(this))) DropFeedback.Visibility = Visibility.Collapsed; };
    }

    void ToggleSidebar(object sender, RoutedEventArgs args)
    {
        sidebarCollapsed = !sidebarCollapsed;
        // The collapsed column is 82 wide and the expanded one 184; Render then redraws the home
        // content for the new width.
        SidebarColumn.Width = new(sidebarCollapsed ? 82 : 184);
        Render();
    }
}
