/*
 * Code-behind for the main window. The constructor restores a saved session, opens the local
 * library and starts the cloud-poll, task-progress and update timers, then renders the current
 * page. Navigation sets the `page` string, and Render rebuilds the header, notices and Body for
 * that page from scratch. Imports from the file dialog or drag-and-drop pass through the session
 * gate and append tasks to the library captured when they start. Messages are kept per page scope:
 * errors appear as toasts and other kinds as a panel at the top of the page, and both are held
 * back while the overlay is open.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Diagnostics;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace Brivizo;

public partial class MainWindow : Window {
	RemoteHistorySnapshot remoteHistory = new();
	readonly HashSet<string> selected = new();
	    readonly Queue<string> queue = new();
	    readonly API api = new(null, null);
	/// <summary>
	/// Base folder captured once; the library, the "imports" folder and saved task settings are all
	/// resolved under it.
	/// </summary>
	readonly string root = DataRoot;
	    readonly EngineInstaller engineInstaller = new(EnginePaths.Directory(DataRoot), EngineManifest.Bundled());
	    string page = "home";
        readonly LocalEngine engine = new(EnginePaths.Directory(DataRoot));
        readonly SessionGate sessionGate = new();
        readonly HashSet<string> autosaving = new();
        readonly CancellationTokenSource shutdown = new();
	    /// <summary>
	    /// Every 5 seconds the tick checks for an expired session and then polls cloud tasks, as
	    /// wired in the constructor.
	    /// </summary>
	    readonly System.Windows.Threading.DispatcherTimer pollTimer = new() { Interval = TimeSpan.FromSeconds(5) };
	    /// <summary>
	    /// The 24-hour interval here is replaced in the constructor by a jittered one.
	    /// </summary>
	    readonly System.Windows.Threading.DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(24) };
	    /// <summary>
	    /// One notice per page scope; setting a new notice for a scope overwrites the previous one.
	    /// </summary>
	    readonly Dictionary<string, (string Text, NoticeKind Kind)> notices = new();
	    /// <summary>
	    /// Restarted each time a toast is shown and stopped by DismissToast.
	    /// </summary>
	    readonly System.Windows.Threading.DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
	        readonly Dictionary<string, (WeakReference<Button> Button, string Caption)> batchDownloadButtons = new();
	    string purchaseTitle = "";
        readonly Dictionary<string, (CancellationTokenSource Cancellation, long Started)> localRuns = new();
	    readonly HashSet<string> retrying = new();
	    readonly Dictionary<string, int> cloudTaskProgress = new();
	    /// <summary>
	    /// Rows refer to controls of the current page, so Render clears this list whenever Body is
	    /// rebuilt.
	    /// </summary>
	    readonly List<(ImageTask Task, ProgressBar Bar, TextBlock Text)> taskProgressRows = new();
	    readonly System.Windows.Threading.DispatcherTimer taskProgressClock = new() { Interval = TimeSpan.FromSeconds(1) };
	        readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource> localThumbnails = new();
	        readonly Dictionary<string, Task<System.Windows.Media.Imaging.BitmapSource>> localThumbnailLoads = new();
	        /// <summary>
	        /// Allows at most two holders at once, bounding concurrent thumbnail loads.
	        /// </summary>
	        readonly SemaphoreSlim localThumbnailSlots = new(2);

    public MainWindow() {
        InitializeComponent();
        InitializeShell();
	        // A null result means no saved session, and the library opens for a null username. A
	        // deserialization or open failure lands in the catch, which signs out and falls back
	        // to that library.
	        try {
	            var bytes = CredentialStore.Load(SessionPath);
	            if (bytes != null) {
	                var saved = JsonSerializer.Deserialize<Session>(bytes)!;
	                account = saved.Account;
	                api.RestoreCookies(saved.Cookies);
	            }
	            library = Library.Open(root, account?.Username);
			} catch (Exception error) {
	            api.ClearCookies(); account=null;
	            try { library = Library.Open(root, null); ShowPageError("无法读取账户记录，原数据保留：" + error.Message, "account"); }
	            catch (Exception localError) { Body.Children.Add(Text("无法读取本机记录：" + localError.Message, 13)); Body.Children.Add(Button("退出", Close)); return; }
	        }
        // Failure here is reported but does not stop startup.
        try { library.Clear(); } catch (Exception error) { Error(error); }
	        try {
	            // Migration errors are ignored, and imports later fall back to built-in defaults
	            // if loading saved settings fails.
	            TaskSettings.Migrate(root, new(library.Preferences.Last, library.DefaultOutputSettings));
	        } catch { }
		ApplyWindowSize();
	        Overlay.IsVisibleChanged += (_, args) => { if (args.NewValue is true) UIInteraction.FadeIn(Overlay, 0); };
        PageScroll.ScrollChanged += (_, _) => QueueMoreHistory();
	        pollTimer.Tick += async (_, _) => { FinishExpiredSession(); await PollCloudTasks(); };
		        pollTimer.Start();
		        taskProgressClock.Tick += (_, _) => RefreshTaskProgress();
	        // Next(0, 7201) yields 0 to 7200 seconds, so each tick lands between 24 and 26 hours
	        // after the previous one; the handler re-rolls the jitter every time.
	        updateTimer.Interval = TimeSpan.FromHours(24) + TimeSpan.FromSeconds(Random.Shared.Next(0, 7201));
	        updateTimer.Tick += async (_, _) => {
	            updateTimer.Interval = TimeSpan.FromHours(24) + TimeSpan.FromSeconds(Random.Shared.Next(0, 7201));
	            await CheckForUpdates(false);
	        };
	        updateTimer.Start();
	        _ = CheckUpdatesAfterLaunch();
	        ApplyAppearance();
	        Render();
	        _ = CheckOfflineSupport(false);
		        // Only a signed-in account triggers an initial sync.
		        if (account != null) Sync();
        ReconcileAutosaves();
    }
	    /// <summary>
	    /// Clamps the saved size between the minimum and the work area less a 40 px margin. Taking
	    /// the Math.Max with MinWidth keeps the upper bound from dropping below the minimum. For
	    /// example, a 1920-wide work area with a saved width of 2500 gives 1880.
	    /// </summary>
	    void ApplyWindowSize() {
	        var workArea = SystemParameters.WorkArea;
	        var maxW = Math.Max(MinWidth, workArea.Width - 40);
	        var maxH = Math.Max(MinHeight, workArea.Height - 40);
	        Width = Math.Min(Math.Max(library.Preferences.WindowWidth ?? Width, MinWidth), maxW);
	        Height = Math.Min(Math.Max(library.Preferences.WindowHeight ?? Height, MinHeight), maxH);
	    }
	    void SaveWindowSize() {
	        // Only a Normal window's size is kept, so maximized or minimized bounds never
	        // overwrite the preference. Nothing is written to disk here; OnClosing calls Persist
	        // afterwards.
	        if (library == null || WindowState != WindowState.Normal) return;
	        library.Preferences.WindowWidth = Width; library.Preferences.WindowHeight = Height;
	    }

    void HomePage(object sender, RoutedEventArgs args) => Navigate("home");
    void HistoryPage(object sender, RoutedEventArgs args) => Navigate("history");
    void AccountPage(object sender, RoutedEventArgs args) => Navigate("account");
    void SettingsPage(object sender, RoutedEventArgs args) => Navigate("settings");
    void PricePageClick(object sender, RoutedEventArgs args) => OpenPricePage();
    void Navigate(string destination) {
        ClosePurchase();
        // Reopening history while already on it skips the re-render, keeping the loaded list. Sync
        // still runs for history and account.
        if (destination != "history" || page != destination) { page = destination; Render(); }
        if (destination is "history" or "account") Sync();
    }

    void Render() {
		        // Only a switch to a different page counts as animated: the first render and
		        // same-page refreshes keep the toast and scroll position.
		        var animated = renderedPage != null && renderedPage != page;
	        if (animated) {
                DismissToast();
                PageScroll.ScrollToTop();
	        }
        // The language is set before the chrome and page content are built, so every L.T call
        // below uses it.
        Localization.SetLanguage(library.Preferences.Language);
        FlowDirection = Localization.IsRightToLeft(null) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
   	 LocalizeChrome();
        Overlay.Visibility = Visibility.Collapsed;
        DropFeedback.Visibility = Visibility.Collapsed;
        // Flags, progress rows and cache controls belong to the old page's controls, which are
        // discarded below.
        homeRowsPending = homeNoticePending = false;
	        taskProgressRows.Clear(); cacheSizeField = null; clearCacheAction = null;
        Body.Children.Clear();
        HomeHeader.Children.Clear(); HomeHeader.Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
        // The notice host sits in the fixed home header on the home page and inside the scrolling
        // Body elsewhere.
        pageNotices = new StackPanel(); (page == "home" ? HomeHeader : Body).Children.Add(pageNotices); UpdateNotices();
	        historyList = null;
        var loginRequired = page == "history" && account == null;
        HistoryLoginPrompt.Visibility = loginRequired ? Visibility.Visible : Visibility.Collapsed;
        var scrollStyle = page is "home" or "history"
            ? "TaskPageScrollViewer"
            : page == "account" && account != null ? "AccountPageScrollViewer" : null;
        if (scrollStyle != null) PageScroll.Style = (Style)FindResource(scrollStyle); else PageScroll.ClearValue(FrameworkElement.StyleProperty);
        // && binds tighter than ||, so scrolling is disabled on the price page and on the account
        // page while signed out.
        PageScroll.VerticalScrollBarVisibility = page == "price" || page == "account" && account == null ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
	        PageScroll.VerticalContentAlignment = page == "account" && account == null ? VerticalAlignment.Center : VerticalAlignment.Top;
        switch (page) {
            case "home": Home(); break;
            // Signed-out history shows only the login prompt.
            case "history": if (!loginRequired) History(); break;
            case "account": AccountPage(); break;
            case "price": PricePage(); break;
            default: Settings(); break;
        }
        RefreshFooter();
	        renderedPage = page;
	        if (animated && page != "history") UIInteraction.FadeIn(PageRoot, 0.88);
    }
   	 void Choose() {
        if (sessionGate.Changing) return;
        // Each extension becomes a wildcard pattern; ".png" turns into "*.png", and the patterns
        // are joined with ";" in sorted order.
        var formats = string.Join(";", RasterConversion.Extensions.OrderBy(value=>value).Select(value=>"*"+value));
        var dialog = new OpenFileDialog {
            Title=L.T("选择图片"),
            Multiselect = true,
            Filter="PNG / JPEG / JPE / JFIF / WebP / AVIF / HEIC / BMP / GIF / TIFF / PDF|"+formats
        };
        if (dialog.ShowDialog(this) == true) Import(dialog.FileNames);
    }
    void ImportDrop(object sender, DragEventArgs args) {
        DropFeedback.Visibility = Visibility.Collapsed;
        // Drops are ignored off the home page or while a modal is open.
        if (page != "home" || Overlay.Visibility == Visibility.Visible) return;
        if (args.Data.GetData(DataFormats.FileDrop) is string[] paths) Import(paths);
    }
    async void Import(string[] paths) {
        if (sessionGate.Changing) return;
        // Operation yields null when the gate refuses a new operation. The library is captured so
        // tasks are saved to the one active at start, even if the session changes during the
        // await.
        var token = Operation(); if (token == null) return; var owner = library;
        importing++;
        try {
            RefreshTasks(); var tasks = await ImageImporter.Read(paths, Path.Combine(root, "imports"));
            var defaults = ConfigurationDefaults();
            // Each imported task gets the same Parameters and Output objects from one defaults
            // lookup.
            foreach (var task in tasks) { task.Parameters = defaults.Parameters; task.Output = defaults.Output; }
            owner.Tasks.AddRange(tasks); owner.Save();
        } catch (Exception error) {
            Error(error, "home");
        } finally {
            importing--;
            // The operation token is released and the counter decremented even when reading or
            // saving fails.
            sessionGate.EndOperation(token.Value);
            if (page == "home") RefreshTasks(); else RefreshFooter();
        }
    }
    TaskSettings ConfigurationDefaults() {
        var builtIn = new TaskSettings(library.Preferences.Last, library.DefaultOutputSettings);
        // Saved settings are layered over preferences, then Allowed removes scales the account may
        // not use; any load failure falls back to the built-in values.
        try { return TaskSettings.Load(root, builtIn).Allowed(CanChooseScale(8)); }
        catch { return builtIn.Allowed(CanChooseScale(8)); }
    }
    /// <summary>
    /// Scales 2 and 4 are always allowed, and any value other than 2, 4, 8 or 16 never is. For 8 or
    /// 16, local mode requires an offline-capable account and online mode requires
    /// CanUseOnlineHighScale, so with no account, scale 8 returns false.
    /// </summary>
    bool CanChooseScale(int scale, bool? local = null) => scale is 2 or 4 || (scale is 8 or 16 && ((local ?? Local)
        ? account?.Offline() == true
        : account?.CanUseOnlineHighScale == true));
    static string ScaleBlocked(bool local) => local ? "升级后可放大8倍 / 16倍" : "在线放大 8× 或 16× 需要有效套餐。若已购买，请刷新账户。";
    /// <summary>
    /// The summary goes into Body's automation help text for assistive tools. On home, a category
    /// appears only when its count is above zero, so three tasks with two ready and one complete
    /// give the total, ready and complete parts joined by " · ".
    /// </summary>
    void RefreshFooter() {
        if (library == null) return;
        string footer;
        if (page == "home") {
            var tasks = library.Home.ToList();
            var parts = new List<string> { L.T("{0} 张图片", tasks.Count.ToString("N0")) };
            foreach (var item in new[] {
                ("待处理", tasks.Count(t => t.State == TaskState.Ready)), ("处理中", tasks.Count(t => t.Active)),
                ("已完成", tasks.Count(t => t.State == TaskState.Complete)),
                ("失败", tasks.Count(t => t.State is TaskState.Failed or TaskState.Uncertain))
            }) if (item.Item2 > 0) parts.Add(L.T(item.Item1) + " " + item.Item2);
            footer = tasks.Count == 0 ? L.T("就绪") : string.Join(" · ", parts);
        }
        else footer = page == "history" ? L.T("{0} 条记录", (historyList?.Records.Count ?? 0).ToString("N0")) : L.T("就绪");
        AutomationProperties.SetHelpText(Body, footer);
    }

    void OpenPricePage() {
        ClosePurchase(); page = "price"; Render(); LoadPrices(false);
    }
    void CloseOverlay() {
        // Captured before hiding; if the overlay was already closed, nothing is refreshed.
        var wasOpen = Overlay.Visibility == Visibility.Visible;
        if (purchaseLease != null) ClosePurchase();
        Overlay.Visibility = Visibility.Collapsed;
        if (!wasOpen) return;
        if (page == "settings") Render();
        else if (page == "home") {
            // Applies a home refresh deferred while the overlay was open, preferring a full row
            // refresh over a notices-only one.
            if (homeRowsPending) RefreshTasks();
            else if (homeNoticePending) UpdateNotices();
        } else RefreshTasks();
    }
    void BackdropClick(object sender, MouseButtonEventArgs args) { if (!Modal.IsMouseOver) CloseOverlay(); }
    async Task CheckUpdatesAfterLaunch() {
        // The first automatic check waits 5 to 905 seconds after launch and is abandoned if the
        // window is closing.
        try { await Task.Delay(TimeSpan.FromSeconds(5 + Random.Shared.Next(0, 901)), shutdown.Token); }
        catch (OperationCanceledException) { return; }
        await CheckForUpdates(false);
    }
    async Task CheckForUpdates(bool manual) {
        // The flag stops overlapping checks.
        if (updateChecking || library == null) return;
        // Automatic checks are throttled to one per 72,000 seconds, which is 20 hours, since the
        // last recorded check.
        if (!manual && library.Preferences.LastUpdateCheck is { } last && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - last < 72_000) return;
        updateChecking = true;
        try {
            var info = await UpdateChecker.FindAsync("windows", 7, shutdown.Token);
            // The timestamp is saved whether or not an update was found.
            library.Preferences.LastUpdateCheck = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); Persist();
            if (info == null) { if (manual) ShowToast("已是最新版本",NoticeKind.Success,null,"settings"); return; }
            // Automatic prompts skip a version already shown, an open overlay or an inactive
            // window.
            if (!manual && (library.Preferences.SkippedUpdate == info.Key || Overlay.Visibility == Visibility.Visible || !IsActive)) return;
            if (manual && Overlay.Visibility == Visibility.Visible) return;
            // The key is recorded as soon as the prompt shows, so automatic checks offer each
            // version once, while manual checks can show it again.
            ShowUpdateModal(info); library.Preferences.SkippedUpdate = info.Key; Persist();
        } catch (OperationCanceledException) { }
        catch { if (manual) ShowToast("操作出错，请重试",NoticeKind.Error,null,"settings"); }
        finally { updateChecking = false; }
    }
    void ShowUpdateModal(UpdateInfo info) {
        PrepareModal(420);
        ModalBody.Children.Add(Text("有新版本下载",20,true));
        ModalBody.Children.Add(Text($"0.2 (Build 7) → {info.Version} (Build {info.Build})",13));
        var actions = new DockPanel { LastChildFill=false, Margin=new Thickness(0,20,0,0) };
        var button = Button("下载",() => OpenDownload(info,0),true);
        DockPanel.SetDock(button, Dock.Right); actions.Children.Add(button);
        // The mirror link is disabled when fewer than two download addresses exist.
        var mirror = Link("备用地址",() => OpenDownload(info,1)); mirror.IsEnabled = info.Downloads.Length > 1; mirror.Margin = new Thickness(0,0,8,0);
        DockPanel.SetDock(mirror, Dock.Right); actions.Children.Add(mirror);
        // This action only closes the modal, because the version was already recorded as skipped.
        actions.Children.Add(Link("不再提示",CloseOverlay)); ModalBody.Children.Add(actions);
        Overlay.Visibility = Visibility.Visible;
    }
    void OpenDownload(UpdateInfo info,int index) {
        CloseOverlay();
        if (index < 0 || index >= info.Downloads.Length) { ShowToast("操作出错，请重试"); return; }
        // Shell execution hands the address to its default system handler.
        try { Process.Start(new ProcessStartInfo(info.Downloads[index]) { UseShellExecute = true }); }
        catch { ShowToast("操作出错，请重试"); }
    }
    void OnClosing(object sender, CancelEventArgs args) {
	        // Confirmation is needed only while a local run is active; cancelling keeps the window
	        // open.
	        if (running && MessageBox.Show(this, L.T("本机任务会中断，下次可重试。"), L.T("退出 Brivizo？"), MessageBoxButton.OKCancel)
	                != MessageBoxResult.OK) { args.Cancel = true; return; }
            // Cancelling the shutdown token ends pending delays and update requests before timers
            // stop and preferences are saved.
            ClosePurchase(); receiptWindow?.Close(); shutdown.Cancel(); pollTimer.Stop(); taskProgressClock.Stop(); updateTimer.Stop(); toastTimer.Stop();
	        SaveWindowSize(); Persist();
	    }
    void DismissToast() { toastTimer.Stop(); ToastHost.Visibility = Visibility.Collapsed; }
    void ShowToast(string message,NoticeKind kind=NoticeKind.Error,Exception? exception=null,string? scope=null) {
        // Errors are recorded even when the toast is not shown.
        if (kind == NoticeKind.Error) SupportReport.Record("notice",exception?.ToString() ?? message);
        // Toasts for another page's scope, or raised while the overlay is open, are not displayed.
        if ((scope ?? page) != page || Overlay.Visibility == Visibility.Visible) return;
        toastTimer.Stop(); ToastText.Text = L.T(message);
        ToastHost.SetResourceReference(Border.BackgroundProperty,kind is NoticeKind.Success?"SuccessTint":kind is NoticeKind.Error?"DangerTint":"Tint");
        ToastText.SetResourceReference(TextBlock.ForegroundProperty,kind is NoticeKind.Success?"SuccessText":kind is NoticeKind.Error?"Danger":"TextColor");
        ToastHost.Visibility = Visibility.Visible; AutomationProperties.SetName(ToastText,ToastText.Text);
        AutomationProperties.SetLiveSetting(ToastText, AutomationLiveSetting.Assertive);
        // Raising the live-region event makes screen readers announce the message.
        UIElementAutomationPeer.CreatePeerForElement(ToastText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        UIInteraction.FadeIn(ToastHost,0);
        toastTimer.Start();
    }
    void ShowNotice(string message,NoticeKind kind=NoticeKind.Error,string? scope=null) {
        // Errors become transient toasts; other kinds become a persistent page notice.
        if (kind == NoticeKind.Error) { ShowToast(message,kind,scope:scope); return; }
        SetPageNotice(message,kind,scope ?? page);
    }
    void ShowPageError(string message,string? scope=null) {
        SupportReport.Record("page",message);
        SetPageNotice(message,NoticeKind.Error,scope ?? page);
    }
    void SetPageNotice(string message,NoticeKind kind,string scope) {
        // An identical notice is ignored to avoid rebuilding the panel. Notices for other pages
        // wait until that page renders.
        if (notices.TryGetValue(scope,out var existing) && existing.Text == message && existing.Kind == kind) return;
        notices[scope] = (message,kind);
        if (scope == page) UpdateNotices();
    }
    void ClearPageNotice(string scope,string? prefix=null) {
        // With a prefix, the notice is removed only if its text starts with it, using ordinal
        // comparison.
        if (!notices.TryGetValue(scope,out var existing) || prefix != null && !existing.Text.StartsWith(prefix,StringComparison.Ordinal)) return;
        notices.Remove(scope); if (scope == page) UpdateNotices();
    }
    void ClearPageNotices() { notices.Clear(); DismissToast(); UpdateNotices(); }
    void UpdateNotices() {
        if (pageNotices == null) return;
        // On home with the overlay open, the redraw is deferred through homeNoticePending, which
        // CloseOverlay consumes.
        if (page == "home" && Overlay.Visibility == Visibility.Visible) { homeNoticePending = true; return; }
        homeNoticePending = false; pageNotices.Children.Clear();
        var scope = page; if (!notices.TryGetValue(scope,out var notice)) return;
        var row = new DockPanel();
        // The close button captures the scope, so clicking it removes that page's notice even
        // after the page variable changes.
        var close = IconButton("关闭","close",() => ClearPageNotice(scope)); DockPanel.SetDock(close,Dock.Right); row.Children.Add(close);
        var title = Text(notice.Text,13); title.SetResourceReference(TextBlock.ForegroundProperty,notice.Kind==NoticeKind.Success?"SuccessText":notice.Kind==NoticeKind.Error?"Danger":"TextColor"); row.Children.Add(title);
        var panel = new Border { Child=row, CornerRadius=new CornerRadius(8), Padding=new Thickness(14,9,10,9), Margin=new Thickness(0,0,0,12) };
        panel.SetResourceReference(Border.BackgroundProperty,notice.Kind==NoticeKind.Success?"SuccessTint":notice.Kind==NoticeKind.Error?"DangerTint":"Tint");
        pageNotices.Children.Add(panel);
	    }
		    /// <summary>
		    /// HandleExpiredSession gets the first chance to deal with the error; only otherwise is
		    /// a toast shown.
		    /// </summary>
		    void Error(Exception error, string? scope = null) { if (!HandleExpiredSession(error)) ShowToast(error.Message, exception: error, scope: scope); }
	        void Persist(string? scope=null) { try { library.Save(); } catch (Exception error) { Error(error, scope); } }
	    void TaskError(ImageTask task, string message,Library owner) {
	        // A report is logged only when the message changes or the task has already failed.
	        if (task.Error != message || task.State == TaskState.Failed) SupportReport.Record("task",$"task={task.Id} fid={task.ServerId ?? "-"} {message}");
            // An Uncertain task that already holds an error keeps its earlier message.
            if (task.State == TaskState.Uncertain && task.Error != null) { RefreshFooter(); return; }
		        task.Error = message;
		        try { owner.Save(); } catch (Exception error) { Error(error); }
			        RefreshFooter();
		    }
		    /// <summary>
		    /// Callers add their content to ModalBody and then make the overlay visible.
		    /// </summary>
		    void PrepareModal(double width = 520) { Modal.Width = width; ModalBody.Children.Clear(); }
		}
