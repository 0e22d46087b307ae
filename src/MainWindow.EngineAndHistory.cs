/*
 * Manages the local upscaling engine and the history page of the main window. The offline
 * readiness check either offers a switch to online mode or shows a notice. EnsureEngine starts or
 * joins one shared download task, and that task's progress callbacks feed UpdateEngineProgress.
 * UpdateEngineProgress repaints whichever settings-row or modal controls currently exist. The
 * history page keeps every record in a HistoryList but builds cards in batches, reusing unchanged
 * cards and appending more as scrolling nears the bottom, while the shared selected set drives the
 * checkboxes and the batch action toolbar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Brivizo;

partial class MainWindow
{
    /// <summary>
    /// Returns true only when OfflineBlockReason is null. In offline mode, once support detection
    /// has finished with a negative result, it asks whether to switch to online mode, and on OK it
    /// saves the mode and re-renders. In every other blocked case it shows the reason as an error
    /// notice. A blocked call returns false even after the user switches modes, so the caller must
    /// not continue.
    /// </summary>
    bool CheckOfflineReady(string scope = "home")
    {
        if (OfflineBlockReason is not { } reason) return true;
        if (Local && !engine.SupportChecking && !engine.Supported)
        {
            if (MessageBox.Show(this, L.T("切换到在线模式？在线放大会使用账户处理次数。"), L.T(reason), MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
            {
                library.Preferences.Mode = "online";
                Persist(scope);
                Render();
            }
        }
        else ShowNotice(reason, NoticeKind.Error, scope);
        return false;
    }

    async Task CheckOfflineSupport(bool refresh = false)
    {
        BuildInfo.WriteLog("engine-runtime.log",
            $"Offline support check: mode={library.Preferences.Mode}, refresh={refresh}");
        var check = engine.CheckSupport(refresh);
        // Starting the check before awaiting lets the settings page re-render after detection has
        // begun but before it ends. The re-render is skipped while a modal overlay is open.
        if (refresh && page == "settings" && Overlay.Visibility != Visibility.Visible) Render();
        // Detection failures are only logged; the page is still re-rendered below.
        try { await check; }
        catch (Exception exception)
        {
            BuildInfo.WriteLog("engine-runtime.log",
                $"Vulkan detection failed: {exception}");
        }
        // Re-renders once the check ends, unless the window is shutting down, the user has left
        // settings, or an overlay is open.
        if (!shutdown.IsCancellationRequested && page == "settings" && Overlay.Visibility != Visibility.Visible) Render();
    }

    UIElement EngineSettingsRow()
    {
        var row = new DockPanel { Margin = new Thickness(19, 12, 19, 12) };
        // The one action button also cancels: while a download runs, a click cancels the linked
        // token instead of starting another download.
        engineSettingsAction = Button("下载", () =>
        {
            if (engineDownloading) { engineDownloadCancellation?.Cancel(); return; }
            // Fire-and-forget. EnsureEngine joins any running download, and errors surface through
            // the row status.
            _ = EnsureEngine(false, "settings");
        });
        engineSettingsAction.VerticalAlignment = VerticalAlignment.Center;
        engineSettingsAction.MinHeight = engineSettingsAction.Height = 32;
        engineSettingsAction.Margin = new Thickness(16, 0, 0, 0);
        AutomationProperties.SetAutomationId(engineSettingsAction, "settings.engine.download");
        DockPanel.SetDock(engineSettingsAction, Dock.Right);
        row.Children.Add(engineSettingsAction);
        var stack = new StackPanel();
        stack.Children.Add(Text("本机引擎", 13, true));
        engineSettingsStatus = Text("", 13);
        engineSettingsStatus.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(engineSettingsStatus);
        // The 0 to 1 range lets engineProgress.Fraction be assigned directly. UpdateEngineProgress
        // controls visibility.
        engineSettingsProgress = new()
        {
            Minimum = 0,
            Maximum = 1,
            Height = 4,
            Margin = new(0, 6, 16, 0)
        };
        stack.Children.Add(engineSettingsProgress);
        row.Children.Add(stack);
        // Fills the status, bar and button right away, because the row may be built while a
        // download is already in progress.
        UpdateEngineProgress();
        return row;
    }

    UIElement EngineUnsupportedRow()
    {
        var row = new DockPanel { Margin = new Thickness(19, 12, 19, 12) };
        var retry = Button("重试", () => _ = CheckOfflineSupport(true));
        // Disabled while detection is still running; the page re-renders when it finishes.
        retry.IsEnabled = !engine.SupportChecking;
        retry.VerticalAlignment = VerticalAlignment.Center;
        retry.Margin = new(16, 0, 0, 0);
        retry.MinHeight = retry.Height = 32;
        DockPanel.SetDock(retry, Dock.Right);
        row.Children.Add(retry);
        var stack = new StackPanel();
        stack.Children.Add(Text("本机引擎", 13, true));
        var detail = Text(engine.SupportChecking ? "正在检测离线放大支持…" : "本机配置不支持离线放大", 13);
        detail.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
        stack.Children.Add(detail);
        row.Children.Add(stack);
        return row;
    }

    /// <summary>
    /// Chooses the message template by the failing phase. Any phase other than Verify or Install,
    /// including Download, is reported as a download failure. The message is localized before it is
    /// substituted as {0}.
    /// </summary>
    static string EngineErrorText(EngineInstallPhase phase, string message)
        => L.T(phase switch
        {
            EngineInstallPhase.Verify => "引擎校验失败：{0}",
            EngineInstallPhase.Install => "引擎安装失败：{0}",
            _ => "引擎下载失败：{0}"
        }, L.T(message));

    /// <summary>
    /// The status text follows a priority order: the active download phase, then the last recorded
    /// error, then installed, then the not-yet-downloaded hint. For example, during Download with
    /// Fraction 0.374 the text shows 37%, since Math.Round(37.4) is 37. The text goes to the
    /// settings row and the modal, whichever exist, so progress callbacks can call this at any
    /// time.
    /// </summary>
    void UpdateEngineProgress()
    {
        string text = engineDownloading
            ? engineProgress.Phase switch
            {
                EngineInstallPhase.Verify => L.T("正在校验本机引擎…"),
                EngineInstallPhase.Install => L.T("正在安装本机引擎…"),
                _ => L.T("正在下载本机引擎 {0}%", Math.Round(engineProgress.Fraction * 100))
            }
            : engineDownloadError is { } failure
            ? EngineErrorText(failure.Phase, failure.Message)
            : engine.Available
            ? L.T("已安装，可直接离线放大")
            : L.T("首次离线放大时自动下载（约 {0}）", engineInstaller.DownloadSizeText);
        if (engineSettingsStatus is not null)
        {
            engineSettingsStatus.Text = text;
            // The error log path is offered as a tooltip only while an error is recorded.
            engineSettingsStatus.ToolTip = engineDownloadError is null ? null : engineInstaller.ErrorLogPath;
            engineSettingsStatus.SetResourceReference(TextBlock.ForegroundProperty,
                engineDownloadError is null ? "MutedText" : "Danger");
        }
        if (engineModalStatus is not null) engineModalStatus.Text = text;
        foreach (var bar in new[] { engineSettingsProgress, engineModalProgress })
            if (bar is not null)
            {
                bar.Value = engineProgress.Fraction;
                // Only the Download phase shows determinate progress; Verify and Install show an
                // indeterminate bar. Bars are collapsed whenever no download runs.
                bar.IsIndeterminate = engineDownloading && engineProgress.Phase != EngineInstallPhase.Download;
                bar.Visibility = engineDownloading ? Visibility.Visible : Visibility.Collapsed;
            }
        if (engineSettingsAction is not null)
        {
            SetButtonContent(engineSettingsAction,
                engineDownloading ? "取消" : engine.Available ? "已安装" : "下载",
                engineDownloading ? "close" : engine.Available ? "check" : "download", false);
            // Enabled while downloading (for cancelling) or while not installed. Once the engine
            // is installed and idle, the button is collapsed entirely.
            engineSettingsAction.IsEnabled = engineDownloading || !engine.Available;
            engineSettingsAction.Visibility = engine.Available && !engineDownloading ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// The modal's status text and bar are kept in fields so UpdateEngineProgress keeps them
    /// current. DownloadEngine closes the overlay at the end only if this panel is still showing.
    /// </summary>
    void ShowEngineDownload()
    {
        PrepareModal(440);
        engineDownloadPanel = new();
        engineDownloadPanel.Children.Add(Text("下载本机引擎", 20, true));
        engineDownloadPanel.Children.Add(Text(L.T("需要下载引擎文件（约 {0}），只需一次。", engineInstaller.DownloadSizeText), 13));
        engineModalStatus = Text("", 13);
        engineDownloadPanel.Children.Add(engineModalStatus);
        engineModalProgress = new()
        {
            Minimum = 0,
            Maximum = 1,
            Height = 6,
            Margin = new(0, 8, 0, 18)
        };
        engineDownloadPanel.Children.Add(engineModalProgress);
        engineDownloadPanel.Children.Add(Button("取消", () => engineDownloadCancellation?.Cancel()));
        ModalBody.Children.Add(engineDownloadPanel);
        UpdateEngineProgress();
        Overlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns true at once when the engine is installed. Otherwise concurrent callers await the
    /// same task and get the same result. The modal opens only when the caller asked for it and a
    /// download is actually running.
    /// </summary>
    async Task<bool> EnsureEngine(bool showDialog, string scope = "home")
    {
        if (engine.Available) return true;
        // A completed task, whether it succeeded, failed or was cancelled, is replaced, so calling
        // again retries. The scope of whichever caller started the task decides where its notices
        // go.
        if (engineDownloadTask is null || engineDownloadTask.IsCompleted)
            engineDownloadTask = DownloadEngine(scope);
        if (showDialog && engineDownloading) ShowEngineDownload();
        return await engineDownloadTask;
    }

    async Task<bool> DownloadEngine(string scope)
    {
        // No download starts while the session gate gives no operation. The toast tells an
        // expiring session apart from an account switch.
        if (sessionGate.BeginOperation() is not { } operation)
        {
            ShowToast(sessionGate.Expiring ? SessionExpiredMessage : "正在切换账户，请稍后再试",
                NoticeKind.Error, scope: scope);
            return false;
        }
        // Linked to shutdown, so closing the window also cancels the install. The field lets
        // cancel buttons reach this source, and it is cleared in finally before the using disposes
        // the source.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
        engineDownloadCancellation = cancellation;
        engineDownloading = true;
        // Resets progress and clears any earlier error before the first repaint, so a retry does
        // not show the old failure.
        engineProgress = new(EngineInstallPhase.Download, 0);
        engineDownloadError = null;
        UpdateEngineProgress();
        bool installed = false;
        try
        {
            await engineInstaller.Install(
                new Progress<EngineInstallProgress>(value =>
                {
                    engineProgress = value;
                    UpdateEngineProgress();
                }),
                cancellation.Token);
            installed = true;
            return true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception)
        {
            // Nothing is recorded during shutdown. The phase comes from EngineInstallFailure when
            // that type is thrown, and Download is assumed otherwise. The message passes through
            // MaskEngineNames before it is stored.
            if (!shutdown.IsCancellationRequested)
            {
                var phase = exception is EngineInstallFailure { Phase: var value } ? value : EngineInstallPhase.Download;
                engineDownloadError = (phase, SupportReport.MaskEngineNames(exception.Message));
            }
            return false;
        }
        finally
        {
            // Runs on every exit path. The gate operation is always ended, and all UI work below
            // is skipped during shutdown.
            engineDownloading = false;
            engineDownloadCancellation = null;
            sessionGate.EndOperation(operation);
            if (!shutdown.IsCancellationRequested)
            {
                UpdateEngineProgress();
                // Closes the overlay only if it still shows this download's panel, so a different
                // modal opened in the meantime is left alone.
                if (engineDownloadPanel is not null && ModalBody.Children.Contains(engineDownloadPanel))
                    CloseOverlay();
                if (page == "settings" && Overlay.Visibility != Visibility.Visible) Render();
                if (engineDownloadError is { } visibleFailure)
                {
                    var visibleMessage = EngineErrorText(visibleFailure.Phase, visibleFailure.Message);
                    // In the settings scope the error already shows in the row status, so it is
                    // only recorded in the support report instead of being toasted.
                    if (scope == "settings") SupportReport.Record("notice", visibleMessage);
                    else ShowToast(visibleMessage, NoticeKind.Error, scope: scope);
                }
                else if (installed) ShowToast("已安装，可直接离线放大", NoticeKind.Success, scope: scope);
            }
        }
    }

    /// <summary>
    /// Creates a fresh HistoryList. Replacing historyList makes any append still queued for the
    /// previous list return without effect.
    /// </summary>
    void History()
    {
        var history = new HistoryList();
        historyList = history;
        Grid.SetIsSharedSizeScope(history.Results, true);
        Body.Children.Add(history.Toolbar);
        Body.Children.Add(history.Results);
        FillHistory();
    }

    UIElement EmptyHistory()
    {
        var icon = new VectorIcon("history", 44)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(0, 0, 0, 24)
        };
        icon.SetResourceReference(VectorIcon.ForegroundProperty, "MutedText");
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(icon);
        stack.Children.Add(Caption(syncing ? "正在同步账户…" : "暂无放大记录", "MutedText"));
        var border = new Border
        {
            Child = stack,
            MinHeight = 240
        };
        // Height follows the scroll viewer's viewport so the empty state is centred in the visible
        // area. MinHeight keeps it at 240 or more when the viewport is smaller.
        border.SetBinding(HeightProperty, new Binding(nameof(ScrollViewer.ViewportHeight)) { Source = PageScroll });
        return border;
    }

    /// <summary>
    /// Rebuilds from OnlineHistory while keeping as many cards as are already loaded (at least one
    /// batch), capped at the record count. For example, with a batch size of 30, 45 loaded cards
    /// and 40 records, min(40, max(30, 45)) builds 40 cards. Earlier cards are matched by task id
    /// and reused when their revision is unchanged.
    /// </summary>
    void FillHistory()
    {
        if (historyList is not { } history) return;
        history.Records = OnlineHistory.ToList();
        if (history.Records.Count == 0)
        {
            history.Cards.Clear();
            history.Results.Children.Clear();
            history.Results.Children.Add(EmptyHistory());
        }
        else
        {
            var count = Math.Min(history.Records.Count, Math.Max(HistoryBatchSize, history.Cards.Count));
            var previous = new Dictionary<string, HistoryCard>();
            // Keyed by task id; if ids repeated, the last card would win.
            foreach (var card in history.Cards) previous[card.Revision.Task.Id] = card;
            var cards = Enumerable.Range(0, count)
                .Select(index => CreateHistoryCard(index, history, previous.GetValueOrDefault(history.Records[index].Id)))
                .ToList();
            // When the id order is unchanged, only entries whose card object changed are swapped
            // in place. Otherwise the whole panel is refilled. The in-place path relies on
            // Results.Children mirroring history.Cards index by index.
            if (cards.Select(card => card.Revision.Task.Id).SequenceEqual(
                history.Cards.Select(card => card.Revision.Task.Id)))
            {
                for (var index = 0; index < count; index++)
                    if (!ReferenceEquals(cards[index].Entry, history.Cards[index].Entry))
                    {
                        history.Results.Children.RemoveAt(index);
                        history.Results.Children.Insert(index, cards[index].Entry);
                    }
            }
            else
            {
                history.Results.Children.Clear();
                foreach (var card in cards) history.Results.Children.Add(card.Entry);
            }
            history.Cards = cards;
        }
        UpdateHistorySelection();
        RefreshFooter();
    }

    void QueueMoreHistory()
    {
        // Appends only when some records still lack cards, no append is queued, and the remaining
        // scroll is under the larger of 140 and half the viewport. For example, a 600-unit
        // viewport gives a 300-unit threshold.
        if (historyList is not { } history || history.AppendQueued || history.Cards.Count >= history.Records.Count) return;
        if (PageScroll.ViewportHeight <= 0 || PageScroll.ScrollableHeight - PageScroll.VerticalOffset >= Math.Max(140, PageScroll.ViewportHeight / 2)) return;
        history.AppendQueued = true;
        // Runs at Background priority after layout. The flag is cleared inside the callback, so
        // another batch can be queued only after this one is added.
        Dispatcher.InvokeAsync(() =>
        {
            if (!ReferenceEquals(historyList, history)) return;
            history.AppendQueued = false;
            var end = Math.Min(history.Cards.Count + HistoryBatchSize, history.Records.Count);
            for (var index = history.Cards.Count; index < end; index++)
            {
                var card = CreateHistoryCard(index, history);
                history.Results.Children.Add(card.Entry);
                history.Cards.Add(card);
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// A date header starts at the first record and wherever the local calendar day differs from
    /// the previous record's. The revision captures the shown fields plus the header flag and
    /// deletingHistory, so the previous card is returned as-is when its revision compares equal.
    /// </summary>
    HistoryCard CreateHistoryCard(int index, HistoryList history, HistoryCard? previous = null)
    {
        var task = history.Records[index];
        var day = task.Created.LocalDateTime.Date;
        var starts = index == 0 || day != history.Records[index - 1].Created.LocalDateTime.Date;
        var revision = new HistoryRevision(task, task.Source, task.State, task.Error, task.Saved, task.RemoteResultBytes, task.Output, task.Parameters, starts, deletingHistory);
        if (previous is not null && previous.Revision == revision) return previous;
        var stack = new StackPanel();
        if (starts) stack.Children.Add(Text(Localization.FormatShortDate(day), 14, true));
        var select = new CheckBox
        {
            IsChecked = selected.Contains(task.Id),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(select, L.T("选择 {0}", task.Name));
        var row = TaskRow(task, true, select);
        // A click updates the shared selected set and this row's background, then rebuilds the
        // toolbar.
        select.Click += (_, _) =>
        {
            if (select.IsChecked == true) selected.Add(task.Id); else selected.Remove(task.Id);
            row.SetResourceReference(Border.BackgroundProperty, select.IsChecked == true ? "SelectionBackground" : "ControlBackground");
            UpdateHistorySelection();
        };
        stack.Children.Add(row);
        return new HistoryCard(revision, stack, row, select);
    }

    /// <summary>
    /// Syncs checkboxes and backgrounds with selected, touching only cards whose state differs. The
    /// toolbar stays empty when nothing is selected or when the selected ids match no current
    /// record.
    /// </summary>
    void UpdateHistorySelection()
    {
        if (historyList is not { } history) return;
        foreach (var card in history.Cards)
        {
            var isSelected = selected.Contains(card.Revision.Task.Id);
            if (card.Selection.IsChecked != isSelected)
            {
                card.Selection.IsChecked = isSelected;
                card.Row.SetResourceReference(Border.BackgroundProperty, isSelected ? "SelectionBackground" : "ControlBackground");
            }
        }

        history.Toolbar.Children.Clear();
        if (selected.Count == 0) return;
        var chosen = history.Records.Where(task => selected.Contains(task.Id)).ToList();
        if (chosen.Count == 0) return;
        var bar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // Complete tasks can be downloaded, Failed and Cancelled tasks can be retried, and every
        // chosen task, whatever its state, goes to delete.
        var successful = chosen.Where(task => task.State == TaskState.Complete).ToList();
        var failed = chosen.Where(task => task.State is TaskState.Failed or TaskState.Cancelled).ToList();
        if (successful.Count > 0) bar.Children.Add(BatchDownloadButton("history", $"下载：{successful.Count} 张", successful));
        if (failed.Count > 0) bar.Children.Add(Button($"重试失败 · {failed.Count} 张", () => _ = Retry(failed), icon: "retry"));
        var delete = Button("删除记录", () => DeleteHistory(chosen), icon: "trash");
        // Deletion stays disabled while a delete is already running.
        delete.IsEnabled = !deletingHistory;
        bar.Children.Add(delete);
        bar.Children.Add(Button("取消", () =>
        {
            // Clearing and refilling also runs UpdateHistorySelection, which unchecks the cards
            // and empties the toolbar.
            selected.Clear();
            FillHistory();
        }));
        var panel = new Border
        {
            Child = bar,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(13, 11, 13, 11),
            Margin = new Thickness(0, 0, 0, 14)
        };
        panel.SetResourceReference(Border.BackgroundProperty, "Tint");
        history.Toolbar.Children.Add(panel);
    }

    /// <summary>
    /// Strips the control's own chrome and replaces its template with only the PART_ContentHost
    /// scroll viewer, which TextBox and PasswordBox use to host their text. The wrapper draws the
    /// border, background and placeholder. A field that is not a PasswordBox is cast to TextBox, so
    /// the field must be one of those two.
    /// </summary>
    static UIElement LoginField(Control field, string title, int order, string? placeholder = null, bool showLabel = true)
    {
        field.FontSize = 14;
        field.Margin = new(0);
        // A NaN height lets the field size to the 40-high border around it.
        field.Height = double.NaN;
        field.BorderThickness = new(0);
        field.Background = Brushes.Transparent;
        field.SetResourceReference(Control.ForegroundProperty, "TextColor");
        field.VerticalContentAlignment = VerticalAlignment.Center;
        KeyboardNavigation.SetTabIndex(field, order);
        AutomationProperties.SetName(field, L.T(title));
        var contentHost = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        contentHost.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        contentHost.SetValue(MarginProperty, new Thickness(16, 0, 16, 0));
        field.Template = new(field.GetType())
        {
            VisualTree = contentHost
        };
        Grid grid = new();
        grid.Children.Add(field);
        // The hint overlays the field with hit testing off, so clicks reach the field. It is
        // hidden whenever the field has content.
        var hint = new TextBlock
        {
            Text = L.T(placeholder ?? title),
            FontSize = 14,
            Margin = new(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
        grid.Children.Add(hint);
        void UpdateHint()
        {
            hint.Visibility = field is PasswordBox box && box.Password.Length > 0
                || field is TextBox text && text.Text.Length > 0
                ? Visibility.Collapsed : Visibility.Visible;
        }
        if (field is PasswordBox passwordBox) passwordBox.PasswordChanged += (_, _) => UpdateHint();
        else ((TextBox)field).TextChanged += (_, _) => UpdateHint();
        UpdateHint();
        Border border = new()
        {
            Height = 40,
            CornerRadius = new(8),
            BorderThickness = new(1),
            Child = grid
        };
        border.SetResourceReference(Border.BackgroundProperty, "ControlBackground");
        border.SetResourceReference(Border.BorderBrushProperty, "FieldBorder");
        UIInteraction.TrackField(border, field);
        StackPanel panel = new() { Margin = new(0, 8, 0, 8) };
        if (showLabel) panel.Children.Add(Text(title, 13, true));
        panel.Children.Add(border);
        return panel;
    }

    string SessionPath => Path.Combine(root, "session.dpapi");
    /// <summary>
    /// Only the exact string "offline" counts as local mode; any other value is treated as online
    /// here.
    /// </summary>
    bool Local => library.Preferences.Mode == "offline";
}
