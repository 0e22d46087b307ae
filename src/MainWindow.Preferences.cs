/*
 * Builds the main window's account actions, the settings page, the local-engine download UI and
 * the history page, along with the handlers behind them. Password changes and engine downloads
 * take an operation token from Operation() and release it through sessionGate in a finally block.
 * Logout and account deletion instead open a session change through BeginSessionChange and close
 * it with EndChange. Settings controls write straight into library.Preferences, call Persist, and
 * often call Render to rebuild the page. Engine download state lives in shared fields that
 * UpdateEngineProgress pushes into whichever settings row or modal controls currently exist.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using static Brivizo.Localization;
namespace Brivizo;

public partial class MainWindow
{
    void ChangePassword()
    {
        PrepareModal(520);
        var first = new PasswordBox();
        var second = new PasswordBox();
        ModalBody.Children.Add(ModalHeading("修改密码"));
        ModalBody.Children.Add(LoginField(first, "新密码（至少 6 位）", 0, null, false));
        ModalBody.Children.Add(LoginField(second, "再次输入新密码", 1, null, false));
        var save = Button("保存密码", async () =>
        {
            var password = first.Password;
            // Both conditions must pass: "abc123" typed twice is accepted, while "abc12" fails
            // whatever the second box holds.
            if (password.Length < 6 || password != second.Password) { ShowNotice("密码至少 6 位，两次输入需一致", NoticeKind.Error); return; }
            // A null token stops the save before the boxes are cleared; a token obtained here is
            // released in the finally block even when the request throws.
            var token = Operation();
            if (!token.HasValue) return;
            // The boxes are emptied before the request, so after a failed request the user has to
            // type the password again.
            first.Clear(); second.Clear();
            try
            {
                await api.Password(password);
                // Reached only after api.Password completes; if it throws, the catch reports the
                // error and the modal stays open.
                SaveSession(null);
                CloseOverlay();
                ShowToast("密码已修改", NoticeKind.Success);
            }
            catch (Exception error) { Error(error); }
            finally { sessionGate.EndOperation(token.Value); }
        }, true, null, false);
        save.IsDefault = true;
        save.Height = save.MinHeight = 40;
        save.HorizontalAlignment = HorizontalAlignment.Right;
        save.Margin = new Thickness(0, 16, 0, 0);
        // Tab index 2 follows the indexes 0 and 1 given to the two fields, and Cycle keeps Tab
        // moving round inside the modal.
        KeyboardNavigation.SetTabIndex(save, 2);
        KeyboardNavigation.SetTabNavigation(ModalBody, KeyboardNavigationMode.Cycle);
        ModalBody.Children.Add(save);
        Overlay.Visibility = Visibility.Visible;
        first.Focus();
    }

    bool BeginSessionChange()
    {
        // The busy flag passed to BeginChange is true while a run, a sync or a poll is in
        // progress, or while any active task is not in the Uncertain state; active Uncertain tasks
        // do not block. A true result means the caller holds the change and closes it with
        // EndChange.
        if (sessionGate.BeginChange(running || syncing || pollBusy || library.Tasks.Any(task => task.Active && task.State != TaskState.Uncertain))) return true;
        ShowNotice("请等待当前任务、保存和同步完成后再更改账户。", NoticeKind.Error);
        return false;
    }

    void ClearLocalSession(Library guest)
    {
        // Drops all signed-in state and swaps in the guest library. ApplyAppearance and Render run
        // last because the settings picker in this file stores appearance in library.Preferences,
        // which has just been replaced.
        receiptWindow?.Close();
        api.ClearCookies();
        CredentialStore.Remove(SessionPath);
        account = null;
        remoteHistory = new RemoteHistorySnapshot();
        library = guest;
        selected.Clear();
        queue.Clear();
        ApplyAppearance();
        Render();
    }

    async Task Logout()
    {
        if (!BeginSessionChange()) return;
        try
        {
            // The guest library is opened before any sign-out call, so if opening it throws, the
            // catch reports the error and no logout has been attempted.
            var guest = Library.Open(root, null);
            // Server logout and local clearing are handed over as two delegates;
            // SessionGate.SignOut decides their order and what happens when logout fails.
            await SessionGate.SignOut(api.Logout, () => ClearLocalSession(guest));
        }
        catch (Exception error) { Error(error); }
        finally { sessionGate.EndChange(); }
    }

    async void DeleteAccount()
    {
        // Both early returns sit outside the try, so EndChange is never called for a change that
        // was not opened.
        if (MessageBox.Show(this, L.T("服务器将停用此账户，登录和套餐使用会受影响。本机保存文件保留。"), L.T("删除账户？"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK || !BeginSessionChange()) return;
        try
        {
            var guest = Library.Open(root, null);
            // If the delete request throws, sign-out is skipped and the current session stays in
            // place.
            await api.Delete();
            await SessionGate.SignOut(api.Logout, () => ClearLocalSession(guest));
        }
        catch (Exception error) { Error(error); }
        finally { sessionGate.EndChange(); }
    }

    static bool IsReceiptURL(Uri uri) => PaymentNavigation.CanNavigate(uri);

    void OpenReceipt(Uri url)
    {
        // Only one receipt window is kept; opening another closes the previous one first.
        receiptWindow?.Close();
        var window = new WebDocumentWindow(this, L.T("购买收据"), url, api.BrowserCookies(), Error);
        receiptWindow = window;
        // The identity check stops a window that closes after being replaced from clearing the
        // field that now points to its successor.
        window.Closed += (_, _) => { if (receiptWindow == window) receiptWindow = null; };
        window.Show();
    }

    void Settings() {
        // One settings language: the legacy file-storage group and the processing
        // mode group join this panel instead of the last screen speaking the old
        // three-segment visual language.
        UIElement SettingRow(string title, FrameworkElement control, string accessibility) {
            // The label column takes the remaining width and the control column sizes to its
            // content, so controls line up on the right edge.
            var grid = new Grid(); grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var label = Text(title, 13, false); label.Margin = new Thickness(0, 0, 20, 0); label.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(label); control.Margin = new Thickness(0); control.VerticalAlignment = VerticalAlignment.Center;
            // Screen readers get the translated title, and UI automation gets a stable id such as
            // "settings.autosave".
            AutomationProperties.SetName(control, L.T(title)); AutomationProperties.SetAutomationId(control, $"settings.{accessibility}");
            Grid.SetColumn(control, 1); grid.Children.Add(control);
            var row = new Border { Child = grid, Padding = new Thickness(19, 12, 19, 12), Background = Brushes.Transparent };
            UIInteraction.SetFeedback(row, InteractionFeedback.Row); return row;
        }

        var body = new StackPanel { MaxWidth = 800, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Group adds a section heading; Rows wraps the given rows in a single Border so each
        // section forms one block under its heading.
        void Group(string title) { var heading = Text(title, 13, true); heading.Margin = new Thickness(19, 24, 19, 8); body.Children.Add(heading); }
        void Rows(params UIElement[] rows) { var panel = new StackPanel(); foreach (var row in rows) panel.Children.Add(row); body.Children.Add(new Border { Child = panel }); }

        Group("文件保存");
        var autosave = new ToggleButton { IsChecked = library.Preferences.Autosave, Style = (Style)Application.Current.FindResource("ToggleSwitch") };
        // Turning autosave on with no output folder calls Folder("output") instead of Persist;
        // otherwise the choice is persisted directly. Render always follows, so the folder caption
        // below appears or disappears.
        autosave.Click += (_, _) => { library.Preferences.Autosave = autosave.IsChecked == true; if (library.Preferences.Autosave && string.IsNullOrEmpty(library.Preferences.Output)) Folder("output"); else Persist(); Render(); };
        var fileSettings = new StackPanel();
        fileSettings.Children.Add(SettingRow("完成后自动保存", autosave, "autosave"));
        if (library.Preferences.Autosave) { var folder = Caption(library.Preferences.Output ?? "尚未选择保存目录", "MutedText"); folder.Margin = new Thickness(19, 0, 19, 12); fileSettings.Children.Add(folder); }
        // Index 1 maps to Overwrite and 0 to KeepBoth; any stored policy other than Overwrite
        // preselects "keep both".
        var collision = Pick(new[] { "保留两个文件", "覆盖" }, library.Preferences.CollisionPolicy == FileCollisionPolicy.Overwrite ? 1 : 0, value => { library.Preferences.CollisionPolicy = value == 1 ? FileCollisionPolicy.Overwrite : FileCollisionPolicy.KeepBoth; Persist(); }, true);
        collision.Width = 190;
        // Comparing with != false makes an unset (null) preference select index 1, the
        // keep-original-name option.
        var output = Pick(new[] { "添加 _2x 等后缀", "保持原文件名" }, library.Preferences.PreserveOriginalFilename != false ? 1 : 0, value => { library.Preferences.PreserveOriginalFilename = value == 1; Persist(); }, true);
        output.Width = 190; output.ToolTip = L.T("扩展名跟随输出格式；重名时按下方规则处理。");
        Rows(fileSettings, SettingRow("下载文件名", output, "filename"), SettingRow("文件重名时", collision, "collision"));

        Group("应用设置");
        var general = new List<UIElement>();
        // The mode section needs a supported engine and either an offline-capable account or local
        // mode already on; a null account counts as not offline-capable.
        if (engine.Supported && ((account?.Offline() ?? false) || Local))
        {
            var mode = Segments(new[] { "在线", "离线" }, Local ? 1 : 0, value => { library.Preferences.Mode = value == 1 ? "offline" : "online"; Persist(); Render(); return true; });
            mode.Width = 190;
            ((RadioButton)mode.Children[1]).IsEnabled = OfflineBlockReason == null;
            mode.ToolTip = L.T(Local ? "不消耗账户处理次数" : "使用账户处理次数");
            var modeSettings = new StackPanel(); modeSettings.Children.Add(SettingRow("处理模式", mode, "mode"));
            // The block reason is shown under the mode row, so the user can see why the offline
            // segment is disabled.
            if (OfflineBlockReason is { } blocked) { var warning = Text(blocked, 12); warning.Margin = new Thickness(19, 0, 19, 12); warning.SetResourceReference(TextBlock.ForegroundProperty, "MutedText"); modeSettings.Children.Add(warning); }
            general.Add(modeSettings);
            if (Local && OfflineBlockReason == null) {
                // Choices run 1 to 10, so index equals value minus 1: a stored 2 preselects index
                // 1, and picking index 3 stores 4.
                var threads = Pick(Enumerable.Range(1, 10).Select(value => value.ToString()).ToArray(),
                    library.Preferences.OfflineParallelismValue - 1,
                    value => { library.Preferences.OfflineParallelismValue = value + 1; Persist(); }, false); threads.Width = 190;
                threads.ToolTip = L.T("同时运行的离线任务，默认 2 个。并行越多，占用内存与显卡越高。");
                general.Add(SettingRow("并行处理数量", threads, "parallelism"));
            }
        }
        // FindIndex yields -1 when the stored code is not in Languages, and that -1 is passed to
        // Pick as the initial index.
        var languageIndex = System.Array.FindIndex(Languages, item => item.Code == library.Preferences.Language);
        var language = Pick(Languages.Select(item => item.Name).ToArray(), languageIndex, value =>
        {
            var chosen = Languages[value];
            // The new language is applied to the UI and saved locally before the server is told,
            // so the change takes effect even if that request fails.
            library.Preferences.Language = chosen.Code; ApplyLanguageChange(chosen.Code); SaveLanguagePreference(chosen.Code);
            account = account == null ? null : account with { Language = chosen.Code };
            // The server update runs through Retry and is not awaited; Sync and Render follow
            // straight away.
            _ = Retry(() => api.Language(chosen.Code), default, true); Sync(); Render();
        }, false); language.Width = 190; general.Add(SettingRow("语言", language, "language"));
        // An appearance string outside the three known values gives -1 from IndexOf as the initial
        // index.
        var appearance = Pick(new[] { "跟随系统", "浅色", "深色" }, Array.IndexOf(new[] { "system", "light", "dark" }, library.Preferences.Appearance),
            value => { library.Preferences.Appearance = new[] { "system", "light", "dark" }[value]; Persist(); ApplyAppearance(); }, true); appearance.Width = 190; general.Add(SettingRow("外观", appearance, "appearance"));
        // region is declared before Pick so the callback can reset its selection. A guest gets the
        // old index back and a notice; picking the current region does nothing. Otherwise, inside
        // Run, the server region is changed first, then the library is cleared, the US flag is set
        // in both preferences and account, and the library is saved before Sync.
        if (account != null) { ComboBox? region = null; region = Pick(new[] { "中国", "美国" }, library.Preferences.US != false ? 1 : 0, value => { if (Guest) { region!.SelectedIndex = library.Preferences.US != false ? 1 : 0; ShowNotice("登录后可用"); return; } if (value == (library.Preferences.US != false ? 1 : 0)) return; _ = Run(1,async t => { await api.Region(value); library.Clear(); library.Preferences.US=value==1; account=account with{US=value==1}; library.Save(); Immediate.Forget(); library.Save(); Sync(); },t=>ComputeCount()); Render(); }, true); region.Width=190; general.Add(SettingRow("服务器区域", region,"region")); }
        Rows(general.ToArray());
        // The engine section uses a narrower condition than the mode section: it needs an
        // offline-capable account, and local mode alone is not enough.
        if ((account?.Offline() ?? false) && engine.Supported)
        {
            Group("本机放大");
            Rows(EngineSettingsRow());
        }

        // Items docked right are placed from the edge inward: the update link sits outermost and
        // the build caption next to it. The last child, the name caption, fills the space that
        // remains.
        var footer = new DockPanel { Margin = new Thickness(0, 24, 0, 0) }; var check = Link("检查更新", () => _ = CheckForUpdates()); check.VerticalAlignment = VerticalAlignment.Center; AutomationProperties.SetAutomationId(check, "settings.checkUpdate"); DockPanel.SetDock(check, Dock.Right); footer.Children.Add(check);
        var version = Caption("0.2 (Build 5)", "MutedText");
        version.Margin = new Thickness(0, 0, 16, 0);
        version.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(version, Dock.Right);
        footer.Children.Add(version);
        var source = Caption("Brivizo Desktop", "MutedText"); source.VerticalAlignment = VerticalAlignment.Center; footer.Children.Add(source); body.Children.Add(footer);
        Body.Children.Add(body);
    }

    Button BatchDownloadButton(string scope, string caption, List<ImageTask> tasks)
    {
        // Registering the button under its scope replaces any earlier button for that scope. The
        // weak reference lets buttons discarded by a re-render be collected instead of being kept
        // by this dictionary.
        var button = Button(caption, () => SaveMany(tasks, scope), false, "download", false);
        AutomationProperties.SetAutomationId(button, "batch-download." + scope);
        batchDownloadButtons[scope] = (new WeakReference<Button>(button), caption);
        // Called at once so a button created while a batch is running starts out disabled, and
        // shows the progress caption if its scope matches.
        UpdateBatchDownloadButtons();
        return button;
    }

    void UpdateBatchDownloadButtons()
    {
        foreach (var (scope, (reference, caption)) in batchDownloadButtons)
        {
            if (!reference.TryGetTarget(out var button)) continue;
            // Only the running batch's scope shows the progress caption; every other live button
            // keeps its own caption.
            var text = batchDownload?.Scope == scope ? batchDownload.Caption : caption;
            SetButtonContent(button, text, "download", false);
            // Every registered button is disabled while any batch runs, so only one batch download
            // runs at a time.
            button.IsEnabled = batchDownload == null;
        }
    }

    void FinishBatchDownload(BatchDownloadProgress progress)
    {
        // A stale progress object is ignored, so a batch that ends after being replaced cannot
        // re-enable the buttons while the newer batch is still running.
        if (batchDownload != progress) return;
        batchDownload = null;
        UpdateBatchDownloadButtons();
    }

    string? OfflineBlockReason
    {
        get
        {
            // Checks run in order: a missing or non-offline account wins over a support check
            // still running, which wins over an unsupported engine; null means offline processing
            // can start.
            if (account == null || !account.Offline()) return "离线放大需要有效套餐";
            if (engine.SupportChecking) return "正在检测离线放大支持…";
            return engine.Supported ? null : "本机配置不支持离线放大";
        }
    }

    bool CheckOfflineReady()
    {
        var reason = OfflineBlockReason;
        if (reason == null) return true;
        // The switch-to-online offer appears only in local mode once detection has finished and
        // found no support; every other reason is shown as an error notice.
        if (Local && !engine.SupportChecking && !engine.Supported)
        {
            if (MessageBox.Show(this, L.T("切换到在线模式？在线放大会使用账户处理次数。"), L.T(reason), MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
            {
                library.Preferences.Mode = "online";
                Persist();
                Render();
            }
        }
        else ShowNotice(reason, NoticeKind.Error);
        // Returns false even after switching to online, so the caller drops this attempt instead
        // of continuing in the new mode.
        return false;
    }

    async Task CheckOfflineSupport(bool refresh = false)
    {
        BuildInfo.WriteLog("engine-runtime.log", $"Offline support check: mode={library.Preferences.Mode}, refresh={refresh}");
        // The check is started before the first Render so a forced refresh can show the "checking"
        // state while detection runs.
        var check = engine.CheckSupport(refresh);
        // Rendering is skipped while a modal overlay is visible, so the settings page is not
        // rebuilt behind an open dialog.
        if (refresh && page == "settings" && Overlay.Visibility != Visibility.Visible) Render();
        try { await check; }
        catch (Exception error) { BuildInfo.WriteLog("engine-runtime.log", "Vulkan detection failed: " + error); }
        if (!shutdown.IsCancellationRequested && page == "settings" && Overlay.Visibility != Visibility.Visible) Render();
    }

    UIElement EngineSettingsRow()
    {
        var row = new DockPanel { Margin = new Thickness(19, 12, 19, 12) };
        // The button and the two fields below are kept in window fields so UpdateEngineProgress
        // can update them in place. During a download the button cancels it; otherwise it starts
        // EnsureEngine without the dialog.
        engineSettingsAction = Button("下载", () =>
        {
            if (engineDownloading) { engineDownloadCancellation?.Cancel(); return; }
            _ = EnsureEngine(false);
        }, false, null, false);
        engineSettingsAction.VerticalAlignment = VerticalAlignment.Center;
        engineSettingsAction.MinHeight = engineSettingsAction.Height = 32;
        engineSettingsAction.Margin = new Thickness(16, 0, 0, 0);
        AutomationProperties.SetAutomationId(engineSettingsAction, "settings.engine.download");
        DockPanel.SetDock(engineSettingsAction, Dock.Right);
        row.Children.Add(engineSettingsAction);
        var details = new StackPanel();
        details.Children.Add(Text("本机引擎", 13, true));
        engineSettingsStatus = Text("", 13, false);
        details.Children.Add(engineSettingsStatus);
        engineSettingsProgress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 4, Margin = new Thickness(0, 6, 16, 0) };
        details.Children.Add(engineSettingsProgress);
        row.Children.Add(details);
        UpdateEngineProgress();
        return row;
    }

    UIElement EngineUnsupportedRow()
    {
        var row = new DockPanel { Margin = new Thickness(19, 12, 19, 12) };
        // This row is built once from the current state; the retry triggers a refreshed check,
        // which re-renders the settings page and rebuilds the row.
        var retry = Button("重试", () => _ = CheckOfflineSupport(true), false, null, false);
        retry.IsEnabled = !engine.SupportChecking;
        retry.VerticalAlignment = VerticalAlignment.Center;
        retry.Margin = new Thickness(16, 0, 0, 0);
        retry.MinHeight = retry.Height = 32;
        DockPanel.SetDock(retry, Dock.Right);
        row.Children.Add(retry);
        var details = new StackPanel();
        details.Children.Add(Text("本机引擎", 13, true));
        var status = Text(engine.SupportChecking ? "正在检测离线放大支持…" : "本机配置不支持离线放大", 13, false);
        status.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
        details.Children.Add(status);
        row.Children.Add(details);
        return row;
    }

    void UpdateEngineProgress()
    {
        // Text priority is downloading, then last error, then installed, then not yet downloaded.
        // Progress runs from 0 to 1, so 0.374 reads as 37%.
        var text = engineDownloading ? L.T("正在下载本机引擎 {0}%", Math.Round(engineDownloadProgress * 100))
            : engineDownloadError != null ? L.T("引擎下载失败：{0}", L.T(engineDownloadError))
            : engine.Available ? L.T("已安装，可直接离线放大")
            : L.T("首次离线放大时自动下载（约 {0}）", engineInstaller.DownloadSizeText);
        // The settings row and the modal may not exist, so each target is updated only when
        // present.
        if (engineSettingsStatus != null)
        {
            engineSettingsStatus.Text = text;
            engineSettingsStatus.ToolTip = engineDownloadError != null ? engineInstaller.ErrorLogPath : null;
            engineSettingsStatus.SetResourceReference(TextBlock.ForegroundProperty, engineDownloadError != null ? "Danger" : "MutedText");
        }
        if (engineModalStatus != null) engineModalStatus.Text = text;
        foreach (var bar in new[] { engineSettingsProgress, engineModalProgress })
        {
            if (bar == null) continue;
            bar.Value = engineDownloadProgress;
            bar.Visibility = engineDownloading ? Visibility.Visible : Visibility.Collapsed;
        }
        if (engineSettingsAction != null)
        {
            SetButtonContent(engineSettingsAction, engineDownloading ? "取消" : engine.Available ? "已安装" : "下载", engineDownloading ? "close" : engine.Available ? "check" : "download", false);
            engineSettingsAction.IsEnabled = engineDownloading || !engine.Available;
            // The action button is hidden once the engine is installed and idle; it stays enabled
            // during a download so the download can be cancelled.
            engineSettingsAction.Visibility = engine.Available && !engineDownloading ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    void ShowEngineDownload()
    {
        PrepareModal(440);
        engineDownloadPanel = new StackPanel();
        engineDownloadPanel.Children.Add(Text("下载本机引擎", 20, true));
        engineDownloadPanel.Children.Add(Text(L.T("需要下载引擎文件（约 {0}），只需一次。", engineInstaller.DownloadSizeText), 13, false));
        engineModalStatus = Text("", 13, false);
        engineDownloadPanel.Children.Add(engineModalStatus);
        engineModalProgress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 8, 0, 18) };
        engineDownloadPanel.Children.Add(engineModalProgress);
        // The cancel button cancels whatever download source is current when it is clicked; if
        // none exists it does nothing.
        engineDownloadPanel.Children.Add(Button("取消", () => engineDownloadCancellation?.Cancel(), false, null, false));
        ModalBody.Children.Add(engineDownloadPanel);
        UpdateEngineProgress();
        Overlay.Visibility = Visibility.Visible;
    }

    async Task<bool> EnsureEngine(bool showDialog)
    {
        if (engine.Available) return true;
        // Repeated calls share one running download; a new task starts only when none exists or
        // the last one has finished.
        if (engineDownloadTask == null || engineDownloadTask.IsCompleted) engineDownloadTask = DownloadEngine();
        // DownloadEngine sets engineDownloading before its first await, so the dialog opens right
        // after a download starts, but not when no token was obtained.
        if (showDialog && engineDownloading) ShowEngineDownload();
        return await engineDownloadTask;
    }

    async Task<bool> DownloadEngine()
    {
        var operation = Operation();
        if (!operation.HasValue) return false;
        // Linking to shutdown makes closing the app cancel the download as well as the user's
        // cancel button.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
        engineDownloadCancellation = cancellation;
        engineDownloading = true;
        engineDownloadProgress = 0;
        engineDownloadError = null;
        UpdateEngineProgress();
        try
        {
            await engineInstaller.Install(new Progress<double>(value => { engineDownloadProgress = value; UpdateEngineProgress(); }), cancellation.Token);
            if (!shutdown.IsCancellationRequested) ShowToast("本机引擎下载完成", NoticeKind.Success);
            return true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return false; }
        catch (Exception error)
        {
            // During shutdown the failure is not stored or shown, so no UI is touched while the
            // window closes.
            if (!shutdown.IsCancellationRequested)
            {
                engineDownloadError = error.Message;
                ShowNotice(L.T("引擎下载失败：{0}", L.T(error.Message)), NoticeKind.Error);
            }
            return false;
        }
        finally
        {
            // The flags are reset before the UI is refreshed, so the status text and button
            // reflect the finished state.
            engineDownloading = false;
            engineDownloadCancellation = null;
            sessionGate.EndOperation(operation.Value);
            if (!shutdown.IsCancellationRequested)
            {
                UpdateEngineProgress();
                // The overlay is closed only if it is still showing this download panel, so an
                // unrelated modal opened later stays open.
                if (engineDownloadPanel != null && ModalBody.Children.Contains(engineDownloadPanel)) CloseOverlay();
                if (page == "settings" && Overlay.Visibility != Visibility.Visible) Render();
            }
        }
    }

    void History() {
        // A fresh results panel is created on each visit, and FillHistory fills it.
        historyResults = new StackPanel(); Body.Children.Add(historyResults); FillHistory();
    }

    UIElement EmptyHistory() {
        // The empty state fills the visible page: its height is bound to the
        // ScrollViewer's ViewportHeight so it follows window resizes.
        var icon = new VectorIcon("history", 44) { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 24) };
        icon.SetResourceReference(VectorIcon.ForegroundProperty, "MutedText");
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(icon);
        panel.Children.Add(Caption("暂无放大记录", "MutedText"));
        var border = new Border { Child = panel, MinHeight = 240d };
        // MinHeight keeps the empty state at least 240 units tall when the viewport is smaller
        // than that.
        border.SetBinding(HeightProperty, new System.Windows.Data.Binding("ViewportHeight") { Source = PageScroll });
        return border;
    }
}
