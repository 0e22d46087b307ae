/*
 * Builds the main window's account and settings surfaces: password reset and change dialogs,
 * sign-out and account deletion, the settings page, a diagnostics dialog, batch-download button
 * state and cache measuring and clearing. Password requests claim an operation token from
 * sessionGate and release it in finally. Sign-out, deletion and cache clearing claim a change
 * through BeginChange, which is refused while work is running, and release it with EndChange.
 * Dialogs share ModalBody and Overlay: each calls PrepareModal, adds its children and shows the
 * overlay, and async completions first check that their own element is still in ModalBody.
 * Settings controls write library.Preferences and call Persist, and several also re-render the
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Brivizo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing while authenticating is set. The send button starts disabled and is enabled
    /// only while the trimmed text matches the address pattern; the click handler checks the
    /// pattern again before it sends anything.
    /// </summary>
    void ResetPassword()
    {
        if (authenticating)
            return;
        PrepareModal(420);
        var email = new TextBox();
        ModalBody.Children.Add(ModalHeading(WebCopy.Get("reset")));
        ModalBody.Children.Add(LoginField(email, "注册邮箱", 0, "you@example.com"));
        var feedback = PasswordFeedback();
        // Declared as null first so the click lambda can refer to the button it is being passed
        // to, which is why the lambda uses the null-forgiving operator.
        Button? send = null;
        send = Button(WebCopy.Get("send_email"), async () =>
        {
            var address = email.Text.Trim();
            if (!Regex.IsMatch(address, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                return;
            // A null token means the gate refused; BeginPasswordOperation has already written the
            // reason into feedback.
            if (BeginPasswordOperation(feedback) is not { } token)
                return;
            // Both controls stay disabled for the whole request so it cannot be sent twice;
            // finally turns them back on even after a successful close.
            send!.IsEnabled = email.IsEnabled = false;
            try
            {
                await api.ResetPassword(address);
                // Closes only if this dialog's feedback block is still in ModalBody, so a
                // different modal opened during the request stays open.
                ClosePasswordDialog(feedback);
                ShowToast(WebCopy.Get("check_email"), NoticeKind.Info, null, "account");
            }
            catch (Exception error) { PasswordError(feedback, error); }
            finally
            {
                send!.IsEnabled = email.IsEnabled = true;
                sessionGate.EndOperation(token);
            }
        });
        send.IsDefault = true;
        send.Height = send.MinHeight = 40;
        send.IsEnabled = false;
        email.TextChanged += (_, _) => send.IsEnabled = Regex.IsMatch(email.Text.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        ModalBody.Children.Add(feedback);
        ModalBody.Children.Add(send);
        KeyboardNavigation.SetTabIndex(send, 1);
        KeyboardNavigation.SetTabNavigation(ModalBody, KeyboardNavigationMode.Cycle);
        Overlay.Visibility = Visibility.Visible;
        email.Focus();
    }


    /// <summary>
    /// The empty feedback block takes its foreground from the "Danger" resource by resource
    /// reference, so a theme change recolours it.
    /// </summary>
    TextBlock PasswordFeedback()
    {
        var feedback = Text("");
        feedback.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
        return feedback;
    }
    /// <summary>Claims the authentication lifecycle before a password request starts.</summary>
    Guid? BeginPasswordOperation(TextBlock feedback)
    {
        // A null token leaves a message that depends on whether the session is expiring; a granted
        // token clears any earlier error text.
        var token = sessionGate.BeginOperation();
        feedback.Text = token is null
            ? L.T(sessionGate.Expiring ? SessionExpiredMessage : "正在切换账户，请稍后再试")
            : "";
        return token;
    }
    void PasswordError(TextBlock feedback, Exception error)
    {
        // When HandleExpiredSession takes the error, nothing is recorded and the feedback stays
        // unchanged; any other error is recorded and its message shown.
        if (HandleExpiredSession(error))
            return;
        SupportReport.Record("notice", error.ToString());
        feedback.Text = L.T(error.Message);
    }
    void ClosePasswordDialog(TextBlock feedback)
    {
        if (Overlay.Visibility == Visibility.Visible && ModalBody.Children.Contains(feedback))
            CloseOverlay();
    }
    /// <summary>
    /// The close button is docked right and added before the title, so the title takes the
    /// remaining width of the DockPanel.
    /// </summary>
    UIElement ModalHeading(string title)
    {
        var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var close = IconButton("关闭", "close", CloseOverlay);
        DockPanel.SetDock(close, Dock.Right);
        heading.Children.Add(close);
        heading.Children.Add(Text(title, 20, true));
        return heading;
    }
    /// <summary>
    /// The save handler rejects the input unless the current password is non-empty, the new one has
    /// at least 8 characters and the confirmation matches. For example, "abc12345" passes the
    /// length check and "abc1234" fails it.
    /// </summary>
    void ChangePassword()
    {
        PrepareModal(520);
        var current = new PasswordBox(); var first = new PasswordBox(); var second = new PasswordBox();
        ModalBody.Children.Add(ModalHeading("修改密码"));
        ModalBody.Children.Add(LoginField(current, "当前密码", 0));
        ModalBody.Children.Add(LoginField(first, "新密码（至少 8 位）", 1));
        ModalBody.Children.Add(LoginField(second, "再次输入新密码", 2));
        var feedback = PasswordFeedback();
        var save = Button("保存密码", async () =>
        {
            var oldValue = current.Password;
            var newValue = first.Password;
            if (oldValue.Length == 0 || newValue.Length < 8 || newValue != second.Password)
            { feedback.Text = L.T("请输入当前密码；新密码至少 8 位，两次输入需一致"); return; }
            if (BeginPasswordOperation(feedback) is not { } token)
                return;
            // All three boxes are cleared before the request, whatever its outcome, so after a
            // failure the user types the passwords again.
            current.Clear(); first.Clear(); second.Clear();
            try
            {
                await api.Password(newValue, oldValue, account?.Username);
                SaveSession(null);
                ClosePasswordDialog(feedback);
                ShowToast("密码已修改", NoticeKind.Success, null, "account");
            }
            catch (Exception error) { PasswordError(feedback, error); }
            finally { sessionGate.EndOperation(token); }
        });
        save.IsDefault = true;
        save.Height = save.MinHeight = 40;
        save.HorizontalAlignment = HorizontalAlignment.Right;
        save.Margin = new Thickness(0, 16, 0, 0);
        // Index 3 puts the save button after the three fields, which LoginField receives with
        // indexes 0 to 2; Cycle keeps Tab focus inside the modal.
        KeyboardNavigation.SetTabIndex(save, 3);
        KeyboardNavigation.SetTabNavigation(ModalBody, KeyboardNavigationMode.Cycle);
        ModalBody.Children.Add(feedback);
        ModalBody.Children.Add(save);
        Overlay.Visibility = Visibility.Visible;
        current.Focus();
    }

    /// <summary>Blocks a session switch while persistence or synchronization is active.</summary>
    bool BeginSessionChange(bool signingOut = false)
    {
        // Counts any active task that is not Uncertain. When signing out after the cloud rejected
        // the session, remote tasks with a server id that are still Waiting or Processing are not
        // counted, so they do not block the sign-out.
        var activeAccountWork = library.Tasks.Any(task =>
            task.Active && task.State != TaskState.Uncertain &&
            !(signingOut && cloudSessionRejected && !task.Local && task.ServerId != null &&
              task.State is TaskState.Waiting or TaskState.Processing));
        // Returns true when the gate grants the change; otherwise the user is told to wait and the
        // caller stops.
        if (sessionGate.BeginChange(running || syncing || pollBusy || activeAccountWork,
            false))
            return true;
        ShowNotice("请等待当前任务、保存和同步完成后再更改账户。",
            NoticeKind.Error, "account");
        return false;
    }
    /// <summary>
    /// Closes any receipt window, clears cookies and stored credentials, swaps in the guest library
    /// and resets account, notice, selection and queue state before re-rendering.
    /// </summary>
    void ClearLocalSession(Library guest)
    {
        receiptWindow?.Close();
        api.ClearCookies();  CredentialStore.Remove(SessionPath);
        account = null; remoteHistory = new(); library = guest;
        ClearPageNotices();
        cloudSessionRejected = false;
        cloudTaskProgress.Clear();
        selected.Clear(); queue.Clear(); ApplyAppearance(); Render();
    }
    /// <summary>
    /// The guest library is opened before signing out so the clearing callback can install it. Any
    /// failure is reported under "account", and EndChange always releases the change that
    /// BeginSessionChange granted.
    /// </summary>
    async Task Logout()
    {
        Library guest;
        if (!BeginSessionChange(true))
            return;
        try
        {
            guest = Library.Open(root, null);
            await SessionGate.SignOut(api.Logout, () => ClearLocalSession(guest));
        }
        catch (Exception error) { Error(error, "account"); }
        finally { sessionGate.EndChange(); }
    }
    /// <summary>
    /// Because of the short-circuit, the session change is claimed only after the user confirms.
    /// Errors are caught inside, since an async void method has no caller to receive them.
    /// </summary>
    async void DeleteAccount()
    {
        Library guest;
        if (MessageBox.Show(this, L.T("服务器将停用此账户，登录和套餐使用会受影响。本机保存文件保留。"), L.T("删除账户？"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK
            || !BeginSessionChange())
            return;
        try
        {
            guest = Library.Open(root, null);
            // The server deletion runs first; if it throws, sign-out is skipped and the local
            // session stays in place.
            await api.Delete(account?.Username);
            await SessionGate.SignOut(api.Logout, () => ClearLocalSession(guest));
        }
        catch (Exception error) { Error(error, "account"); }
        finally { sessionGate.EndChange(); }
    }
    static bool IsReceiptURL(Uri uri) => PaymentNavigation.CanNavigate(uri);
    /// <summary>
    /// Keeps at most one receipt window open by closing the previous one before opening a new one.
    /// </summary>
    void OpenReceipt(Uri url)
    {
        receiptWindow?.Close();
        var window = new WebDocumentWindow(this, L.T("购买收据"), url, api.BrowserCookies(),
            error => Error(error, "account"));
        receiptWindow = window;
        // The Closed handler clears the field only if it still points at this window, so an older
        // window closing cannot drop the reference to a newer one.
        window.Closed += (_, _) => { if (receiptWindow == window) receiptWindow = null; };
        window.Show();
    }

    /// <summary>
    /// Rebuilds the settings page into Body. The local helpers capture body, so sections and row
    /// groups are appended in the order they are called.
    /// </summary>
    void Settings()
    {
        // The label column takes the spare width and the control column sizes to its content. The
        // control gets an automation name and the id "settings." plus the given key.
        UIElement SettingRow(string title, FrameworkElement control, string automationName)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = Text(title, 13);
            label.Margin = new Thickness(0, 0, 20, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);
            control.Margin = new Thickness(0);
            control.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(control, L.T(title));
            AutomationProperties.SetAutomationId(control, "settings." + automationName);
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
            // The Transparent background makes the whole tile hit-testable in WPF, not just the
            // label and control.
            var tile = new Border { Child = row, Padding = new Thickness(19, 12, 19, 12), Background = Brushes.Transparent };
            UIInteraction.SetFeedback(tile, InteractionFeedback.Row);
            return tile;
        }
        var body = new StackPanel { MaxWidth = 800, HorizontalAlignment = HorizontalAlignment.Stretch };
        void Section(string title)
        {
            var heading = Text(title, 15, true);
            heading.Margin = new Thickness(0, 24, 0, 8);
            body.Children.Add(heading);
        }
        void Rows(params UIElement[] rows)
        {
            var group = new StackPanel();
            foreach (var row in rows)
                group.Children.Add(row);
            body.Children.Add(group);
        }
        Section("文件保存");
        var autosave = new ToggleButton { IsChecked = library.Preferences.Autosave, Style = (Style)Application.Current.FindResource("ToggleSwitch") };
        autosave.Click += (_, _) => SetAutosave(autosave.IsChecked == true);
        var fileSettings = new StackPanel();
        fileSettings.Children.Add(SettingRow("完成后自动保存", autosave, "autosave"));
        // The directory caption appears only when autosave was on at the time the page was built.
        if (library.Preferences.Autosave)
        {
            var directory = Caption(library.Preferences.Output ?? "尚未选择保存目录");
            directory.Margin = new Thickness(19, 0, 19, 12);
            fileSettings.Children.Add(directory);
        }
        // Index 1 maps to Overwrite. Every other index maps to KeepBoth.
        var collision = Pick(["保留两个文件", "覆盖"],
            library.Preferences.CollisionPolicy == FileCollisionPolicy.Overwrite ? 1 : 0,
            index => { library.Preferences.CollisionPolicy = index == 1 ? FileCollisionPolicy.Overwrite : FileCollisionPolicy.KeepBoth; Persist(); });
        collision.Width = 190;
        // Any value other than false selects index 1; choosing index 0 stores false and any other
        // index stores true.
        var filename = Pick(["添加 _2x 等后缀", "保持原文件名"],
            library.Preferences.PreserveOriginalFilename == false ? 0 : 1,
            index =>
            {
                library.Preferences.PreserveOriginalFilename = index != 0;
                Persist();
            });
        filename.Width = 190;
        filename.ToolTip = L.T("扩展名跟随输出格式；重名时按下方规则处理。");
        Rows(fileSettings, SettingRow("下载文件名", filename, "filename"),
            SettingRow("文件重名时", collision, "collision"));
        Section("应用设置");
        var settingsRows = new List<UIElement>();
        // The mode switch appears only when the engine is supported and the account allows offline
        // use or the window is already Local.
        if (engine.Supported && (account?.Offline() == true || Local))
        {
            // The callback returns false when the choice is not applied, either because that mode
            // is already set or because offline is blocked; it returns true after persisting and
            // re-rendering.
            var mode = Segments(["在线", "离线"], Local ? 1 : 0, index =>
            {
                if (index == 0 && Local)
                    library.Preferences.Mode = "online";
                else if (index == 1 && !Local && OfflineBlockReason == null)
                    library.Preferences.Mode = "offline";
                else
                    return false;
                Persist();
                Render();
                return true;
            });
            mode.Width = 190;
            ((RadioButton)mode.Children[1]).IsEnabled = OfflineBlockReason == null;
            mode.ToolTip = L.T(Local ? "不消耗账户处理次数" : "使用账户处理次数");
            var modeSettings = new StackPanel();
            modeSettings.Children.Add(SettingRow("处理模式", mode, "mode"));
            if (OfflineBlockReason is { } offlineReason)
            {
                var reason = Text(offlineReason, 12);
                reason.Margin = new Thickness(19, 0, 19, 12);
                reason.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
                modeSettings.Children.Add(reason);
            }
            settingsRows.Add(modeSettings);
            if (Local && OfflineBlockReason == null)
            {
                // The options are "1" through "10", so index = value − 1 and the stored value is
                // index + 1. For example, a stored 2 selects index 1, and picking "4" at index 3
                // stores 4.
                var parallelism = Pick([.. Enumerable.Range(1, 10).Select(value => value.ToString())],
                    library.Preferences.OfflineParallelismValue - 1,
                    index => {
                        library.Preferences.OfflineParallelism = index + 1;
                        Persist();
                    }, localize: false);
                parallelism.Width = 190;
                parallelism.ToolTip = L.T("同时运行的离线任务，默认 2 个。并行越多，占用内存与显卡越高。");
                settingsRows.Add(SettingRow("并行处理数量", parallelism, "parallelism"));
            }
        }
        // FindIndex yields -1 when the current code is not in Localization.Languages.
        var languageIndex = Array.FindIndex(Localization.Languages, item => item.Code == Localization.Current);
        var language = Pick([.. Localization.Languages.Select(item => item.Name)], languageIndex,
            index => { library.Preferences.Language = Localization.Languages[index].Code; Persist(); Render(); }, localize: false);
        language.Width = 190;
        settingsRows.Add(SettingRow("语言", language, "language"));
        // Index and stored string use the same array order, so index 2 stores "dark". An unknown
        // stored value gives IndexOf −1.
        var appearance = Pick(["跟随系统", "浅色", "深色"],
            Array.IndexOf(["system", "light", "dark"], library.Preferences.Appearance),
            index => { library.Preferences.Appearance = new[] { "system", "light", "dark" }[index]; Persist(); ApplyAppearance(); Render(); });
        appearance.Width = 190; settingsRows.Add(SettingRow("外观", appearance, "appearance"));
        if (account != null)
        {
            ComboBox? region = null;
            // The preference changes only after the service call succeeds. When no operation token
            // is granted, or the call fails, the page is rendered again from the stored value.
            region = Pick(["中国", "美国"], library.Preferences.US == false ? 0 : 1,
                async index =>
                {
                    // The service keeps the region; the preference follows once it has accepted it.
                    if (Operation() is not { } token) { Render(); return; }
                    try { await api.Region(index != 0, account?.Username); library.Preferences.US = index != 0; Persist(); }
                    catch (Exception error) { Error(error, "settings"); }
                    finally { sessionGate.EndOperation(token); }
                    region!.Tag = null; Render();
                });
            region.Width = 190; settingsRows.Add(SettingRow("服务器区域", region, "region"));
        }
        settingsRows.Add(SettingRow("可清理缓存", CacheSettingsControls(), "cache"));
        settingsRows.Add(SettingRow("错误信息", Button("查看并复制", ShowSupportReport, false), "diagnostics"));
        Rows(settingsRows.ToArray());
        if (account?.Offline() == true)
        {
            Section("本机放大");
            Rows(engine.Supported ? EngineSettingsRow() : EngineUnsupportedRow());
        }

        var footer = new DockPanel { Margin = new Thickness(0, 24, 0, 0) };
        // The returned task is discarded, so the link does not wait for the update check.
        var updates = Link("检查更新", () => _ = CheckForUpdates(true));
        updates.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(updates, "settings.checkUpdate");
        DockPanel.SetDock(updates, Dock.Right);
        footer.Children.Add(updates);
        var version = Caption("0.2 (Build 7)");
        version.Margin = new Thickness(0, 0, 16, 0);
        version.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(version, Dock.Right);
        footer.Children.Add(version);
        var copyright = Caption("Brivizo Desktop");
        copyright.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(copyright);
        body.Children.Add(footer);
        Body.Children.Add(body);
    }

    /// <summary>
    /// The task part of the report is shown at once, and storage records are gathered in the
    /// background. The copy button stays disabled until they are appended, so the copied text is
    /// the full report.
    /// </summary>
    async void ShowSupportReport()
    {
        var report = SupportReport.Collect(library.Tasks);
        PrepareModal(640);
        ModalBody.Children.Add(ModalHeading("错误信息"));
        ModalBody.Children.Add(Text("不会自动发送。共享前请检查内容。"));
        var details = new TextBox
        {
            Text = report,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            Height = 264,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        AutomationProperties.SetName(details, L.T("错误信息"));
        ModalBody.Children.Add(details);
        var feedback = Text("");
        var copy = Button("复制错误信息", () =>
        {
            // A clipboard failure surfaces as ExternalException; it is recorded and the user is
            // asked to copy the text by hand.
            try { Clipboard.SetText(report); feedback.Text = L.T("错误信息已复制"); }
            catch (ExternalException error)
            {
                SupportReport.Record("clipboard", error.ToString());
                feedback.Text = L.T("复制失败，请选择文本后手动复制。");
            }
        });
        copy.HorizontalAlignment = HorizontalAlignment.Left;
        copy.Margin = new Thickness(0, 10, 0, 0);
        copy.IsEnabled = false;
        ModalBody.Children.Add(copy);
        ModalBody.Children.Add(feedback);
        Overlay.Visibility = Visibility.Visible;
        var storageRecords = await Task.Run(SupportReport.CollectStorage);
        // Ignore completion after the dialog was closed or the diagnostics panel replaced.
        if (Overlay.Visibility != Visibility.Visible || !ModalBody.Children.Contains(details))
            return;
        report += storageRecords;
        details.Text = report;
        copy.IsEnabled = true;
    }

    /// <summary>
    /// Registers the button under its scope through a weak reference, replacing any earlier button
    /// for that scope, so buttons from earlier renders can be collected. It then applies the
    /// current download state right away.
    /// </summary>
    Button BatchDownloadButton(string scope, string caption, List<ImageTask> tasks)
    {
        var button = Button(caption, () => SaveMany(tasks, scope), false, "download", false);
        AutomationProperties.SetAutomationId(button, "batch-download." + scope);
        batchDownloadButtons[scope] = (new WeakReference<Button>(button), caption);
        UpdateBatchDownloadButtons();
        return button;
    }

    void UpdateBatchDownloadButtons()
    {
        // Buttons already collected are skipped. The button for the running scope shows the
        // progress caption, and every button is disabled while any batch download runs.
        foreach (var (scope, (reference, caption)) in batchDownloadButtons)
        {
            if (!reference.TryGetTarget(out var button)) continue;
            var text = batchDownload?.Scope == scope ? batchDownload.Caption : caption;
            SetButtonContent(button, text, "download", false);
            button.IsEnabled = batchDownload == null;
        }
    }

    void FinishBatchDownload(BatchDownloadProgress progress)
    {
        // Only the progress object that is currently running can finish it; a stale one is
        // ignored.
        if (batchDownload != progress) return;
        batchDownload = null;
        UpdateBatchDownloadButtons();
    }

    /// <summary>
    /// The size caption and clear button are kept in fields so a later measurement updates the
    /// latest page. The button stays disabled until a measurement finds bytes to delete, and no
    /// measurement starts while a clear is running.
    /// </summary>
    FrameworkElement CacheSettingsControls()
    {
        var size = Caption(clearingCache ? "正在清理…" : "正在计算…");
        size.VerticalAlignment = VerticalAlignment.Center;
        size.Margin = new Thickness(0, 0, 12, 0);
        var clear = Button("清除缓存", () => _ = ClearCache(), false);
        AutomationProperties.SetAutomationId(clear, "settings.clearCache");
        clear.ToolTip = L.T("清除当前资料库的缩略图和有相同保存副本的在线结果缓存。原图、已保存文件和离线结果不会删除。");
        clear.IsEnabled = false;
        cacheSizeField = size;
        clearCacheAction = clear;
        if (!clearingCache) _ = MeasureCache(size);
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(size);
        panel.Children.Add(clear);
        return panel;
    }

    /// <summary>
    /// A snapshot taken on the UI thread before the background work. The last flag is true only for
    /// completed remote tasks that have a remote result.
    /// </summary>
    CacheMaintenance.Item[] CacheItems() => library.Tasks.Select(task =>
        new CacheMaintenance.Item(task.Source, task.Result, task.Saved,
            !task.Local && task.State == TaskState.Complete && task.RemoteResult != null)).ToArray();
    async Task MeasureCache(TextBlock size)
    {
        var directory = library.DirectoryPath;
        var items = CacheItems();
        var bytes = await Task.Run(() => CacheMaintenance.Measure(directory, items));
        // The result is dropped if the page was rebuilt, so the field now holds another caption,
        // or if a clear has started.
        if (ReferenceEquals(cacheSizeField, size) && !clearingCache)
            ShowCacheSize(bytes);
    }

    void ShowCacheSize(long bytes)
    {
        if (cacheSizeField != null) cacheSizeField.Text = FileSizeText(bytes);
        // Only cached bytes that can be deleted make this action meaningful.
        if (clearCacheAction != null) clearCacheAction.IsEnabled = bytes > 0;
    }

    async Task ClearCache()
    {
        // clearingCache is checked before the confirmation so a second click does nothing. Unlike
        // BeginSessionChange, only running, syncing and pollBusy can block this change.
        if (clearingCache || MessageBox.Show(this,
            L.T("清除当前资料库的缩略图和有相同保存副本的在线结果缓存。原图、已保存文件和离线结果不会删除。"),
            L.T("清除缓存"), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            return;
        if (!sessionGate.BeginChange(
            running || syncing || pollBusy))
        {
            ShowToast("请等待当前任务、保存和同步完成后再清理缓存。",
                NoticeKind.Info, null, "settings");
            return;
        }
        clearingCache = true;
        if (cacheSizeField != null) cacheSizeField.Text = L.T("正在清理…");
        if (clearCacheAction != null) clearCacheAction.IsEnabled = false;
        var directory = library.DirectoryPath;
        var items = CacheItems();
        try
        {
            // Clearing and re-measuring run in one callback, which returns the bytes removed and
            // the bytes left. When removed is 0, an info toast is shown in place of the success
            // toast.
            var (removed, remaining) = await Thumbnails().ClearDiskCache(() =>
                (CacheMaintenance.Clear(directory, items), CacheMaintenance.Measure(directory, items)));
            ShowCacheSize(remaining);
            if (removed > 0)
                ShowToast(L.T("已清除 {0} 缓存。", FileSizeText(removed)),
                    NoticeKind.Success, null, "settings");
            else
                ShowToast("未清除缓存。请稍后再试。", NoticeKind.Info,
                    null, "settings");
        }
        catch (Exception error)
        {
            // A failed clear is shown, and the size is measured again in place of "正在清理…"; the
            // measurement lands after finally has reset clearingCache.
            Error(error, "settings");
            if (cacheSizeField != null) _ = MeasureCache(cacheSizeField);
        }
        finally
        {
            clearingCache = false;
            sessionGate.EndChange();
        }
    }

    /// <summary>
    /// Null means offline mode may be used. Otherwise the checks run in order: a valid plan, then
    /// whether support is still being checked, then whether this machine supports it.
    /// </summary>
    string? OfflineBlockReason
    {
        get
        {
            if (account?.Offline() != true)
                return "离线放大需要有效套餐";
            if (engine.SupportChecking)
                return "正在检测离线放大支持…";
            return engine.Supported ? null : "本机配置不支持离线放大";
        }
    }
}
