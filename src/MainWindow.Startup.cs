/*
 * Runs the main window's startup and page flow. The constructor restores a saved session if one
 * exists, opens the matching library (falling back to one with no account when the session cannot
 * be read), migrates task settings and sizes the window. It then starts the poll and update timers
 * and renders the first page. Render rebuilds the body from the current `page` string, and
 * Navigate sets that string, re-renders and syncs for the history and account pages. Picked or
 * dropped files go through Import into the library. OnClosing cancels the shared `shutdown` token,
 * stops the timers and saves preferences.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using ThicknessAnimation = System.Windows.Media.Animation.ThicknessAnimation;

namespace Brivizo;

public partial class MainWindow : Window
{
    private RemoteHistorySnapshot remoteHistory = new();
    private readonly Dictionary<string, (WeakReference<Button> Button, string Prefix)> batchDownloadButtons = new();
    private readonly API api = new(null, null);
    private readonly string root = DataRoot;
    private readonly LocalEngine engine = new(EnginePaths.Directory(DataRoot));
    private readonly HashSet<string> selected = new();
    private readonly Queue<string> queue = new();
    private readonly SessionGate sessionGate = new();
    private readonly HashSet<string> autosaving = new();
    /// <summary>
    /// Cancelled in OnClosing; the delayed launch update check and the update download both observe
    /// it, so they stop when the window closes.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    private readonly DispatcherTimer pollTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// The constructor overwrites this interval with a jittered one before starting the timer.
    /// </summary>
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(24) };
    /// <summary>
    /// Selects what Render builds: "home", "history", "account" and "price" have their own
    /// builders, and any other value falls through to Settings.
    /// </summary>
    private string page = "home";
    /// <summary>
    /// Rebuilds the history list from OnlineHistory. It does nothing while historyResults is null,
    /// which Render sets on every page change.
    /// </summary>
    private void FillHistory()
    {
        if (historyResults == null) return;
        historyResults.Children.Clear();
        if (syncing)
        {
            var status = Caption("正在同步账户…"); status.Margin = new Thickness(0, 0, 0, 12);
            historyResults.Children.Add(status);
        }
        if (!OnlineHistory.Any()) { historyResults.Children.Add(EmptyHistory()); RefreshFooter(); return; }
        var all = OnlineHistory.ToList();
        var chosen = all.Where(t => selected.Contains(t.Id)).ToList();
        // The action banner only appears while at least one listed task is selected; ids selected
        // elsewhere but absent from OnlineHistory are ignored.
        if (chosen.Count > 0)
        {
            var bar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            // Deleting is blocked during a sync as well as during another delete, so the list
            // cannot change under the request.
            var deleting = deletingHistory || syncing;
            var downloadable = chosen.Where(t => t.State == TaskState.Complete).ToList();
            // Cancelled tasks count as failed here, so "retry" covers both states.
            var failed = chosen.Where(t => t.State is TaskState.Failed or TaskState.Cancelled).ToList();
            if (downloadable.Count > 0) bar.Children.Add(BatchDownloadButton("history", $"下载：{downloadable.Count} 张", downloadable));
            if (failed.Count > 0) bar.Children.Add(Button($"重试失败 · {failed.Count} 张", () => Retry(failed, "history"), false, "retry"));
            var deleteButton = Button("删除记录", DeleteChosenHistory, false, "trash");
            deleteButton.IsEnabled = !deleting; bar.Children.Add(deleteButton);
            bar.Children.Add(Button("取消", () => { selected.Clear(); FillHistory(); }, false));
            var banner = new Border { Child = bar, CornerRadius = new CornerRadius(8), Padding = new Thickness(13, 11, 13, 11), Margin = new Thickness(0, 0, 0, 14) };
            banner.SetResourceReference(Border.BackgroundProperty, "Tint");
            historyResults.Children.Add(banner);
        }
        // A date header is written whenever the formatted date differs from the previous item's.
        // Dates that are not adjacent in OnlineHistory's order each get their own header, e.g.
        // items dated A, B, A give three headers.
        string? section = null;
        foreach (var item in all)
        {
            var state = Localization.FormatShortDate(item.Created.LocalDateTime);
            if (section != state)
            {
                historyResults.Children.Add(Text(state, 14, true));
                section = state;
            }
            historyResults.Children.Add(TaskRow(item, true));
        }
        RefreshFooter();
    }
    /// <summary>
    /// Restyles a PasswordBox or TextBox into a borderless 40-pixel rounded field with an overlaid
    /// hint. Any other Control type fails the TextBox cast below. `order` becomes the keyboard tab
    /// index.
    /// </summary>
    private static UIElement LoginField(Control field, string title, int order, string? placeholder = null, bool showLabel = true)
    {
        field.FontSize = 14;
        field.Margin = new Thickness(0);
        // NaN lets the field size to the fixed-height border instead of keeping its own height.
        field.Height = double.NaN;
        field.BorderThickness = new Thickness(0);
        field.Background = Brushes.Transparent;
        field.SetResourceReference(Control.ForegroundProperty, "TextColor");
        field.VerticalContentAlignment = VerticalAlignment.Center;
        KeyboardNavigation.SetTabIndex(field, order);
        AutomationProperties.SetName(field, L.T(title));
        // The replacement template holds only a ScrollViewer named PART_ContentHost, the part text
        // boxes and password boxes use to host their editable text.
        var contentHost = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        contentHost.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        contentHost.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 0, 16, 0));
        field.Template = new ControlTemplate(field.GetType()) { VisualTree = contentHost };
        var host = new Grid(); host.Children.Add(field);
        // Hit testing is off so clicks on the hint fall through to the field beneath it.
        var hint = new TextBlock { Text = L.T(placeholder ?? title), FontSize = 14, Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedText"); host.Children.Add(hint);
        // The hint stays visible only while the field is empty, and it is rechecked on every text
        // or password change.
        void refresh() => hint.Visibility = field is PasswordBox box ? box.Password.Length == 0 ? Visibility.Visible : Visibility.Hidden : ((TextBox)field).Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
        if (field is PasswordBox password) password.PasswordChanged += (_, _) => refresh(); else ((TextBox)field).TextChanged += (_, _) => refresh();
        refresh();
        var wrap = new Border { Height = 40, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = host };
        wrap.SetResourceReference(Border.BackgroundProperty, "ControlBackground"); wrap.SetResourceReference(Border.BorderBrushProperty, "FieldBorder");
        UIInteraction.TrackField(wrap, field);
        var stack = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        if (showLabel) stack.Children.Add(Text(title, 13, true));
        stack.Children.Add(wrap); return stack;
    }
    private string SessionPath => Path.Combine(root, "session.dpapi");
    private bool Local => library.Preferences.Mode == "offline";
    /// <summary>
    /// The order matters. The session and library must exist before anything reads `library`. If
    /// even the account-less library cannot be opened, only an error and an exit button are shown,
    /// and timers, rendering and sync never start.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        InitializeShell();
        try
        {
            var saved = CredentialStore.Load(SessionPath);
            if (saved != null)
            {
                // A session that fails to deserialize lands in the catch below, which drops
                // cookies and the account and opens the library without a username.
                var session = JsonSerializer.Deserialize<Session>(saved)!;
                account = session.Account;
                api.RestoreCookies(session.Cookies);
            }
            library = Library.Open(root, account?.Username);
        }
        catch (Exception error)
        {
            api.ClearCookies(); account = null;
            try { library = Library.Open(root, null); ShowNotice("无法读取账户记录，原数据保留：" + error.Message); }
            catch (Exception unavailable) { Body.Children.Add(Text("无法读取本机记录：" + unavailable.Message, 13, false)); Body.Children.Add(Button("退出", Close, false)); return; }
        }
        // Failures here and in the migration below are not fatal; the first is reported, the
        // second ignored.
        try { library.Clear(); } catch (Exception error) { Error(error); }
        try { TaskSettings.Migrate(root, new TaskSettings(library.Preferences.Last, library.DefaultOutputSettings)); } catch { }
        ApplyWindowSize();
        Overlay.IsVisibleChanged += (_, args) => { if (args.NewValue is true) UIInteraction.FadeIn(Overlay, 0); };
        pollTimer.Tick += async (_, _) => await Poll();
        pollTimer.Start();
        // Random.Next's upper bound is exclusive, so each interval is 24 hours plus 0 to 7200
        // seconds. The tick handler re-rolls it every time.
        updateTimer.Interval = TimeSpan.FromHours(24) + TimeSpan.FromSeconds(Random.Shared.Next(0, 7201));
        updateTimer.Tick += async (_, _) => { updateTimer.Interval = TimeSpan.FromHours(24) + TimeSpan.FromSeconds(Random.Shared.Next(0, 7201)); await CheckForUpdates(false); };
        updateTimer.Start();
        // Not awaited; it waits on its own and ends quietly if the window closes first.
        CheckUpdatesAfterLaunch();
        ApplyAppearance(); Render();
        CheckOfflineSupport(false);
        // Sync only runs when a session was restored.
        if (account != null) Sync();
        ReconcileAutosaves();
    }
    /// <summary>
    /// Clamps the saved size between the minimum and the work area less 40 pixels. Math.Max keeps
    /// that upper bound from falling below the minimum. Example: work area 1280 wide, MinWidth 800,
    /// saved 2000 gives 1240. With no saved value, the current Width is clamped.
    /// </summary>
    private void ApplyWindowSize()
    {
        var maxWidth = Math.Max(MinWidth, SystemParameters.WorkArea.Width - 40);
        var maxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 40);
        Width = Math.Min(Math.Max(library.Preferences.WindowWidth ?? Width, MinWidth), maxWidth);
        Height = Math.Min(Math.Max(library.Preferences.WindowHeight ?? Height, MinHeight), maxHeight);
    }
    private void SaveWindowSize()
    {
        // Sizes are only recorded in the Normal state, so maximized or minimized dimensions are
        // never saved.
        if (library == null || WindowState != WindowState.Normal) return;
        library.Preferences.WindowWidth = Width;
        library.Preferences.WindowHeight = Height;
    }
    private void Error(Exception error) => ShowNotice(error.Message);
    private void Persist() { try { library.Save(); } catch (Exception error) { Error(error); } }
    private void HomePage(object sender, RoutedEventArgs args) => Navigate("home");
    private void HistoryPage(object sender, RoutedEventArgs args) => Navigate("history");
    private void AccountPage(object sender, RoutedEventArgs args) => Navigate("account");
    private void SettingsPage(object sender, RoutedEventArgs args) => Navigate("settings");
    private void PricePageClick(object sender, RoutedEventArgs args) => OpenPricePage();
    private void Navigate(string destination)
    {
        // Any open purchase is closed before the page switches.
        ClosePurchase();
        page = destination;
        Render();
        if (destination is "history" or "account") Sync();
    }
    /// <summary>
    /// The language is set first so the chrome and the page builders below use it. The body is then
    /// cleared and the notice panel recreated.
    /// </summary>
    private void Render()
    {
        Localization.SetLanguage(library.Preferences.Language);
        FlowDirection = Localization.IsRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        LocalizeChrome();
        Overlay.Visibility = Visibility.Collapsed; DropFeedback.Visibility = Visibility.Collapsed; Body.Children.Clear();
        pageNotices = new StackPanel(); Body.Children.Add(pageNotices); UpdateNotices();
        historyResults = null;
        // History without an account shows the login prompt and skips building the history page,
        // so historyResults stays null.
        var historyGate = page == "history" && account == null;
        HistoryLoginPrompt.Visibility = historyGate ? Visibility.Visible : Visibility.Collapsed;
        PageScroll.VerticalContentAlignment = page == "account" && account == null ? VerticalAlignment.Center : VerticalAlignment.Top;
        switch (page)
        {
            case "home": Home(); break;
            case "history": if (!historyGate) History(); break;
            case "account": AccountPage(); break;
            case "price": PricePage(); break;
            default: Settings(); break;
        }
        RefreshFooter();
        var previous = renderedPage;
        renderedPage = page;
        // The fade only runs on a real page change and never on the first render.
        if (previous is not null && previous != page)
            UIInteraction.FadeIn(historyGate ? HistoryLoginPrompt : PageScroll, 0.88);
    }
    private void Choose()
    {
        if (sessionGate.Changing) return;
        // The filter pattern lists every supported extension as "*.ext", sorted and joined with
        // semicolons.
        var dialog = new OpenFileDialog { Title = L.T("选择图片"), Multiselect = true, Filter = "PNG / JPG / WebP / AVIF / HEIC / BMP / GIF / TIFF / PDF|" + string.Join(";", RasterConversion.Extensions.OrderBy(value => value).Select(value => "*" + value)) };
        if (dialog.ShowDialog(this) == true) Import(dialog.FileNames);
    }
    private void ImportDrop(object sender, DragEventArgs args)
    {
        DropFeedback.Visibility = Visibility.Collapsed;
        // Drops are ignored outside the home page or while a modal overlay is open.
        if (page != "home" || Overlay.Visibility == Visibility.Visible) return;
        if (args.Data.GetData(DataFormats.FileDrop) is string[] paths) Import(paths);
    }
    /// <summary>
    /// Operation returns null when an operation cannot start, and then nothing is imported. The
    /// library is captured before awaiting, so items go to the library that was current when the
    /// import began, even if `library` changes meanwhile.
    /// </summary>
    private async void Import(string[] paths)
    {
        if (sessionGate.Changing) return;
        var token = Operation();
        if (token is null) return;
        var owner = library;
        importing++;
        try
        {
            RefreshTasks();
            var items = await ImageImporter.Read(paths, Path.Combine(root, "imports"));
            var defaults = ConfigurationDefaults();
            // Every imported item gets the current default parameters and output settings.
            foreach (var item in items) { item.Parameters = defaults.Parameters; item.Output = defaults.Output; }
            owner.Tasks.AddRange(items); owner.Save();
        }
        catch (Exception error) { Error(error); }
        finally
        {
            // The importing counter and the operation token are released even when reading fails.
            // Afterwards the page is only re-rendered if home is still showing without an overlay.
            importing--; sessionGate.EndOperation(token.Value);
            if (page == "home" && Overlay.Visibility != Visibility.Visible) Render();
            else RefreshFooter();
        }
    }
    private TaskSettings ConfigurationDefaults()
    {
        var fallback = new TaskSettings(library.Preferences.Last, library.DefaultOutputSettings);
        // The saved settings fall back to the last-used preferences. Either way they are passed
        // through Allowed with the account's offline flag, which is false when no one is signed
        // in.
        try { return TaskSettings.Load(root, fallback).Allowed(account?.Offline() ?? false); }
        catch { return fallback.Allowed(account?.Offline() ?? false); }
    }
    /// <summary>
    /// Scales 2 and 4 are always allowed; 8 and 16 need a signed-in account whose Offline() is
    /// true.
    /// </summary>
    private bool CanChooseScale(int scale) => scale is 2 or 4 || (scale is 8 or 16 && (account?.Offline() ?? false));
    private void RefreshFooter()
    {
        if (library == null) return;
        string text;
        // The home summary only lists non-zero counts. Example: three items, one ready and two
        // complete, gives "3 张图片 · 待处理 1 · 已完成 2". An empty home shows "就绪".
        if (page == "home")
        {
            var items = library.Home.ToList();
            var parts = new List<string> { L.T("{0} 张图片", items.Count.ToString("N0")) };
            foreach (var (label, count) in new[] { ("待处理", items.Count(t => t.State == TaskState.Ready)), ("处理中", items.Count(t => t.Active)), ("已完成", items.Count(t => t.State == TaskState.Complete)), ("失败", items.Count(t => t.State is TaskState.Failed or TaskState.Cancelled)) })
                if (count > 0) parts.Add($"{L.T(label)} {count}");
            text = items.Count == 0 ? L.T("就绪") : string.Join(" · ", parts);
        }
        else text = page == "history" ? L.T("{0} 条记录", OnlineHistory.Count().ToString("N0")) : L.T("就绪");
        // The summary is exposed as the body's automation help text.
        AutomationProperties.SetHelpText(Body, text);
    }
    private void OpenPricePage()
    {
        ClosePurchase();
        page = "price"; Render(); LoadPrices(false);
    }
    private void CloseOverlay()
    {
        var visible = Overlay.Visibility == Visibility.Visible;
        if (purchaseLease != null) ClosePurchase();
        Overlay.Visibility = Visibility.Collapsed;
        // Only closing a visible overlay refreshes: settings re-renders fully, other pages just
        // refresh their tasks.
        if (visible) { if (page == "settings") Render(); else RefreshTasks(); }
    }
    /// <summary>
    /// Only clicks outside the modal close the overlay.
    /// </summary>
    private void BackdropClick(object sender, MouseButtonEventArgs args) { if (!Modal.IsMouseOver) CloseOverlay(); }
    private async Task CheckUpdatesAfterLaunch()
    {
        // The first check waits 5 to 905 seconds after launch; closing the window during the wait
        // ends it without checking.
        try { await Task.Delay(TimeSpan.FromSeconds(5 + Random.Shared.Next(0, 901)), shutdown.Token); }
        catch (OperationCanceledException) { return; }
        await CheckForUpdates(false);
    }
    private async Task CheckForUpdates(bool manual)
    {
        if (updateChecking || library is null) return;
        // Automatic checks are skipped within 72,000 seconds (20 hours) of the last one; manual
        // checks always run. The updateChecking flag prevents overlapping checks.
        if (!manual && library.Preferences.LastUpdateCheck is { } last && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - last < 72_000) return;
        updateChecking = true;
        try
        {
            var info = await UpdateChecker.FindAsync("windows", 5, shutdown.Token);
            // The check time is saved even when no update is found, which restarts the 20-hour
            // throttle.
            library.Preferences.LastUpdateCheck = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Persist();
            if (info is null) { if (manual) ShowToast("已是最新版本", NoticeKind.Success); return; }
            // An automatic prompt is suppressed for a version already marked skipped, while
            // another overlay is open, or while the window is inactive.
            if (!manual && (library.Preferences.SkippedUpdate == info.Key || Overlay.Visibility == Visibility.Visible || !IsActive)) return;
            if (manual && Overlay.Visibility == Visibility.Visible) return;
            ShowUpdateModal(info);
            // The version is marked skipped as soon as the modal is shown, whichever button is
            // chosen, so automatic checks never offer it again.
            library.Preferences.SkippedUpdate = info.Key;
            Persist();
        }
        catch (OperationCanceledException) { }
        catch { if (manual) ShowToast("操作出错，请重试"); }
        finally { updateChecking = false; }
    }
    private void ShowUpdateModal(UpdateInfo info)
    {
        PrepareModal(420);
        ModalBody.Children.Add(Text("有新版本下载", 20, true));
        ModalBody.Children.Add(Text($"0.2 (Build 5) → {info.Version} (Build {info.Build})", 13, false));
        var actions = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 20, 0, 0) };
        var download = Button("下载", () => OpenDownload(info, 0), true);
        // Docking order puts download at the far right with the backup link to its left. The
        // dismiss link docks left by default.
        DockPanel.SetDock(download, Dock.Right);
        actions.Children.Add(download);
        var backup = Link("备用地址", () => OpenDownload(info, 1));
        // The backup link is only enabled when a second download address exists.
        backup.IsEnabled = info.Downloads.Length > 1;
        backup.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(backup, Dock.Right);
        actions.Children.Add(backup);
        var later = Link("不再提示", CloseOverlay);
        actions.Children.Add(later);
        ModalBody.Children.Add(actions);
        Overlay.Visibility = Visibility.Visible;
    }
    private void OpenDownload(UpdateInfo info, int index)
    {
        CloseOverlay();
        // An out-of-range index shows the error toast instead of throwing.
        if (index < 0 || index >= info.Downloads.Length) { ShowToast("操作出错，请重试"); return; }
        // Shell execution opens the address with the system's default handler.
        try { Process.Start(new ProcessStartInfo(info.Downloads[index]) { UseShellExecute = true }); }
        catch { ShowToast("操作出错，请重试"); }
    }
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        // Confirmation is only asked while a local task is running. Declining cancels the close
        // and leaves everything running.
        if (running && MessageBox.Show(this, L.T("本机任务会中断，下次可重试。"), L.T("退出 Brivizo？"), MessageBoxButton.OKCancel) != MessageBoxResult.OK)
        {
            args.Cancel = true;
            return;
        }
        ClosePurchase();
        receiptWindow?.Close();
        // The window size is stored in the preferences before Persist writes them.
        shutdown.Cancel(); pollTimer.Stop(); updateTimer.Stop(); toastTimer.Stop(); SaveWindowSize(); Persist();
    }
    private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
    private string purchaseTitle = "";
    private readonly Dictionary<string, CancellationTokenSource> localRuns = new();
    private readonly HashSet<string> retrying = new();
    private readonly Dictionary<string, BitmapSource> localThumbnails = new();
    private readonly Dictionary<string, Task<BitmapSource?>> localThumbnailLoads = new();
    /// <summary>
    /// Allows at most two holders at once.
    /// </summary>
    private readonly SemaphoreSlim localThumbnailSlots = new(2);
    private readonly EngineInstaller engineInstaller = new(EnginePaths.Directory(DataRoot), EngineManifest.Bundled());
    private void ShowToast(string message, NoticeKind kind = NoticeKind.Error)
    {
        // Stopping first restarts the timer's full interval when toasts arrive back to back.
        toastTimer.Stop();
        ToastText.Text = L.T(message);
        ToastHost.SetResourceReference(Border.BackgroundProperty, kind switch { NoticeKind.Success => "SuccessTint", NoticeKind.Error => "DangerTint", _ => "Tint" });
        ToastText.SetResourceReference(TextBlock.ForegroundProperty, kind switch { NoticeKind.Success => "SuccessText", NoticeKind.Error => "Danger", _ => "TextColor" });
        ToastHost.Visibility = Visibility.Visible;
        AutomationProperties.SetName(ToastText, ToastText.Text);
        AutomationProperties.SetLiveSetting(ToastText, AutomationLiveSetting.Assertive);
        // The live-region event makes screen readers announce the new toast text.
        System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(ToastText)
            ?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        UIInteraction.FadeIn(ToastHost, 0); toastTimer.Start();
    }
    private void ShowNotice(string message, NoticeKind kind = NoticeKind.Error)
    {
        // Errors always go to the toast. Other kinds are kept as the page notice, which survives
        // re-rendering through UpdateNotices.
        if (kind == NoticeKind.Error) { ShowToast(message, kind); return; }
        notice = message; noticeKind = kind; UpdateNotices();
    }
    /// <summary>
    /// Unlike ShowNotice, this puts an error into the page notice area instead of a toast.
    /// </summary>
    private void ShowPageError(string message) { notice = message; noticeKind = NoticeKind.Error; UpdateNotices(); }
}
