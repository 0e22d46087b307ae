/*
 * Runs the main window's account side: it keeps the signed-in account's cloud history in sync,
 * handles sessions the server rejects, and builds the account and login pages.
 * RefreshOnlineHistory pages through the profile API and merges the results into the current
 * Library and the remoteHistory id set. It captures the username, the library and
 * sessionGate.Generation before its awaits, so a result that arrives after the account has changed
 * is not applied. When a call fails with a session-invalidating rejection, HandleExpiredSession
 * does the immediate cleanup, and FinishExpiredSession later does the sign-out through the
 * dispatcher. The login form signs in, moves ready guest work into the user's library, and then
 * resumes any deferred purchase and starts a sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Brivizo;

public partial class MainWindow : Window {

    /// <summary>
    /// Set when a refresh is requested while a sync or a history deletion is running; the sync loop
    /// runs another pass while it is still set.
    /// </summary>
    private bool refreshPending;
    bool authenticating;
    bool deletingHistory;
    Button accountRefreshAction;
    Window receiptWindow;
    bool cloudSessionRejected;
    /// <summary>
    /// Shown once in HandleExpiredSession and shown again after FinishExpiredSession has rebuilt
    /// the account page.
    /// </summary>
    const string SessionExpiredMessage = "登录已失效，请重新登录。";
    BatchDownloadProgress batchDownload;
    Library library;
    private Account account;
    string renderedPage;
    private bool running;
    private bool syncing;
    private bool pollBusy;
    bool clearingCache;
    TextBlock cacheSizeField;
    Button clearCacheAction;
    Task<bool> engineDownloadTask;
    CancellationTokenSource engineDownloadCancellation;
    bool engineDownloading;
    EngineInstallProgress engineProgress;
    (EngineInstallPhase Phase, string Message)? engineDownloadError;
    TextBlock engineSettingsStatus;
    TextBlock engineModalStatus;
    Button engineSettingsAction;
    ProgressBar engineSettingsProgress;
    ProgressBar engineModalProgress;
    StackPanel engineDownloadPanel;
    private bool homeRowsPending;
    private bool homeNoticePending;
    const int HistoryBatchSize = 12;
    HistoryList historyList;
    bool updateChecking;
    int importing;
    bool choosingAutosave;
    StackPanel pageNotices;
    PriceCatalog priceCatalog;
    bool priceLoading;
    bool paymentOpened;
    bool paymentAbandoned;
    bool paymentHelp;
    bool qrLoading;
    Guid? purchaseLease;
    int purchaseGeneration;
    PaymentBrowser paymentBrowser;
    Window paymentWindow;
    PaymentQRCode paymentQR;
    BitmapImage qrImage;
    StackPanel purchaseSheet;
    string purchaseError;
    string qrLoadError;
    PaymentMethod purchaseMethod;
    (string Goods, PaymentMethod Method)? purchaseIntent;
    CancellationTokenSource expiration;
    CancellationTokenSource purchaseWork;
    bool sidebarCollapsed;
    UIElement focusBeforeOverlay;
    const int InitialTaskProgress = 5;
    const int MaxEstimatedProgress = 97;
    ThumbnailCache thumbnailCache;
    string thumbnailDirectory;
    /// <summary>
    /// Empty when signed out; otherwise the server ids in remoteHistory resolved against the
    /// current library.
    /// </summary>
    IEnumerable<ImageTask> OnlineHistory => account is null ? [] : remoteHistory.Records(library);
    /// <summary>
    /// Does nothing while the session is expiring, so a rejected session is not written back to
    /// disk. Without an argument it saves the current account. If both are null, nothing is saved.
    /// </summary>
    void SaveSession(Account value = null) {
        if (sessionGate.Expiring) return;
        if ((value ?? account) is Account active) CredentialStore.Save(SessionPath, JsonSerializer.SerializeToUtf8Bytes(new Session(active, api.ExportCookies())));
    }
    Task Sync() => RefreshOnlineHistory();
    /// <summary>
    /// Unwraps a MutationPreflightFailure to its inner exception. Returns true only when someone is
    /// signed in and the failure is an APIRejection that invalidates the session. The cleanup runs
    /// only for the first such failure, because of the Expiring check; later failures still return
    /// true so callers stop.
    /// </summary>
    bool HandleExpiredSession(Exception exception) {
        var failure = exception is MutationPreflightFailure preflight ? preflight.InnerException : exception;
        if (account is null || failure is not APIRejection { InvalidatesSession: true }) return false;
        if (!sessionGate.Expiring) {
            sessionGate.MarkExpired();
            api.ClearCookies();
            // A failed credential removal is only logged, so the purchase and receipt windows
            // still close.
            try { CredentialStore.Remove(SessionPath); }
            catch (Exception cleanup) { BuildInfo.WriteLog("sync.log", $"expired credential removal failed: {cleanup}"); }
            ClosePurchase();
            receiptWindow?.Close();
            purchaseIntent = null;
            ShowNotice(SessionExpiredMessage, NoticeKind.Info, "account");
            // The actual sign-out is queued on the dispatcher instead of run inline, because the
            // caller is still in the middle of its own work.
            Dispatcher.BeginInvoke(FinishExpiredSession);
        }
        return true;
    }
    private void FinishExpiredSession() {
        // Returns if the gate refuses the change. EndChange in the finally runs on every path
        // after that, including the early return when no account remains.
        if (!sessionGate.BeginChange(false, expired: true)) return;
        try {
            if (account is null) return;
            // The library opened with a null username is the signed-out one that ClearLocalSession
            // receives.
            var owner = Library.Open(root, null);
            page = "account";
            ClearLocalSession(owner);
            ShowNotice(SessionExpiredMessage, NoticeKind.Info, "account");
            BuildInfo.WriteLog("sync.log", "session expired; local sign-out");
        } catch (Exception error) { Error(error, "account"); } finally { sessionGate.EndChange(expired: true); }
    }
    async Task RefreshOnlineHistory() {
        if (account is null || sessionGate.Expiring) return;
        // A request during a sync or a deletion is not dropped; it is recorded and picked up by
        // the do-while below.
        if (deletingHistory || syncing) { refreshPending = true; return; }
        // A null token means the gate refused the operation, so nothing is marked as syncing.
        if (sessionGate.BeginOperation() is not Guid token) return;
        // These captures are compared after each await; any mismatch means the user or library
        // changed while the request was in flight.
        var owner = library;
        var username = account.Username;
        var generation = sessionGate.Generation;
        syncing = true;
        if (accountRefreshAction is not null) accountRefreshAction.IsEnabled = false;
        if (page == "history" && historyList?.Records.Count == 0) FillHistory();
        var historyUpdated = false;
        BuildInfo.WriteLog("sync.log", "start");
        try {
            // Outer loop: one full paginated fetch per pass, repeated while a new refresh was
            // requested during the previous pass and the account is unchanged.
            do {
                refreshPending = false;
                var tasks = new List<ImageTask>();
                try {
                    string nextTime = null, nextId = null;
                    var seen = new HashSet<string>();
                    Account refreshed = null;
                    do {
                        var profile = await api.Profile(nextTime, nextId);
                        if (sessionGate.Expiring) return;
                        // Throwing here sends control to the catch, which shows the error; the
                        // partial merge there re-checks the same identity conditions.
                        if (profile.Account.Username != username || account?.Username != username || !ReferenceEquals(library, owner) || generation != sessionGate.Generation) throw new IOException("账户已变化，请重新登录");
                        refreshed = profile.Account;
                        tasks.AddRange(profile.Tasks);
                        BuildInfo.WriteLog("sync.log", $"page tasks={profile.Tasks.Count} next={profile.NextTime != null}");
                        nextTime = profile.NextTime; nextId = profile.NextId;
                        // Stops if the server hands back a cursor it already gave. For example,
                        // cursors A:1, B:2, A:1 end after the third page, and that page's tasks
                        // are kept.
                        if (nextTime is not null && nextId is not null && !seen.Add(nextTime + ":" + nextId)) {
                            BuildInfo.WriteLog("sync.log", "pagination cursor repeated; stop");
                            nextTime = nextId = null;
                        }
                    } while (nextTime is not null && nextId is not null);
                    // The account is replaced only after every page has arrived and the merge has
                    // succeeded.
                    var localChanged = owner.Merge(tasks);
                    account = refreshed;
                    cloudSessionRejected = false;
                    // Replace uses the full set of server ids; tasks without a ServerId stay local
                    // only. The selection is narrowed to ids still in online history.
                    var historyChanged = remoteHistory.Replace(tasks.Where(task => task.ServerId is not null).Select(task => task.ServerId!));
                    if (localChanged || historyChanged) {
                        selected.IntersectWith(OnlineHistory.Select(task => task.Id));
                        historyUpdated = true;
                    }
                    ClearPageNotice("account", "同步未完成");
                    RefreshFooter();
                    // The history page is refilled in the finally instead. When an overlay is open
                    // on home, the row refresh is deferred by setting homeRowsPending.
                    if (page != "history" && Overlay.Visibility != Visibility.Visible) Render();
                    else if (page == "home") homeRowsPending = true;
                    // A failure to save the session does not fail the sync; it leaves a page
                    // error, which the next successful save clears.
                    try { SaveSession(refreshed); ClearPageNotice("account", "同步完成，但登录状态保存失败："); } catch (Exception saveError) { ShowPageError("同步完成，但登录状态保存失败：" + saveError.Message, "account"); }
                    BuildInfo.WriteLog("sync.log", $"ok tasks={tasks.Count}");
                } catch (Exception error) {
                    BuildInfo.WriteLog("sync.log", $"failed: {error}");
                    // On an expired session, returning still runs the finally below.
                    if (HandleExpiredSession(error)) return;
                    // Pages fetched before the failure are merged with Add, not Replace, because
                    // the list is incomplete and must not drop ids from earlier syncs.
                    if (tasks.Count > 0) {
                        try {
                            if (account?.Username == username && ReferenceEquals(library, owner) && generation == sessionGate.Generation) {
                                var partialLocal = owner.Merge(tasks);
                                var partialHistory = remoteHistory.Add(tasks.Where(task => task.ServerId is not null).Select(task => task.ServerId!));
                                historyUpdated |= partialLocal || partialHistory;
                            }
                        } catch (Exception partialError) { BuildInfo.WriteLog("sync.log", $"partial merge failed: {partialError}"); }
                    }
                    // Sticky until the next fully successful pass resets it.
                    if (error is APIRejection { Code: "no_login" }) cloudSessionRejected = true;
                    ShowPageError("同步未完成：" + (cloudSessionRejected ? "登录校验未通过，请退出后重新登录。当前显示的是上次同步的账户信息。" : error.Message), "account");
                }
            } while (!sessionGate.Expiring && refreshPending && account?.Username == username && ReferenceEquals(library, owner) && generation == sessionGate.Generation);
        }
        finally {
            // Runs on every exit, including the early returns, so the refresh link is re-enabled
            // and the gate token released.
            syncing = false;
            if (accountRefreshAction is not null) accountRefreshAction.IsEnabled = true;
            if (page == "history" && (historyUpdated || historyList?.Records.Count == 0)) FillHistory();
            sessionGate.EndOperation(token);
            // Autosaves are reconciled after the token is released.
            await ReconcileAutosaves();
        }
    }
    /// <summary>
    /// A flat, borderless text button built on the shared Button factory.
    /// </summary>
    static Button Link(string title, Action action) {
        var link = Button(title, action, false);
        link.Background = Brushes.Transparent;
        link.BorderThickness = new(0);
        link.Padding = new(6, 2, 6, 2);
        link.Margin = new(0);
        link.MinHeight = 28;
        link.FontSize = 12;
        return link;
    }
    /// <summary>
    /// Known plan codes map to display names; any other code goes through L.T unchanged.
    /// </summary>
    static string PlanTitle(string goods) => L.T(goods switch {
        "pro" => "高级版",
        "std" => "标准版",
        "basic" => "基础版",
        "free" => "免费版",
        _ => goods
    });
    /// <summary>
    /// Signed out, this shows the login form instead.
    /// </summary>
    void AccountPage() {
        if (account is null) {
            LoginPage();
            return;
        }
        var metrics = new Grid();
        foreach (var weight in new[] { 1.35, 0.85, 1, 1 }) metrics.ColumnDefinitions.Add(new() { Width = new(weight, GridUnitType.Star) });
        // Active plans are those where Start <= now < End, the same test used for each plan badge
        // below. The index gives each cell its grid column.
        foreach (var item in new[] { ("用户名", account.Username), ("有效套餐", account.Plans.Count(plan => plan.Start <= DateTimeOffset.Now && plan.End > DateTimeOffset.Now).ToString()), ("当前周期额度", L.T("{0} 张", account.Total.ToString("N0"))), ("可用额度", L.T("{0} 张", account.Remain.ToString("N0"))) }.Select((value, i) => (value, i))) {
            var cell = new StackPanel();
            cell.Children.Add(Caption(item.value.Item1, "MutedText"));
            cell.Children.Add(Text(item.value.Item2, 16, true));
            // A right border on the first three cells forms the column separators; the last cell
            // has none.
            var border = new Border { Child = cell, Padding = new(23, 21, 23, 21), BorderThickness = new(0, 0, item.i < 3 ? 1 : 0, 0) };
            border.SetResourceReference(Border.BorderBrushProperty, "FieldBorder");
            Grid.SetColumn(border, item.i);
            metrics.Children.Add(border);
        }
        var metricsCard = Card(metrics);
        metricsCard.SetResourceReference(Border.BackgroundProperty, "ControlBackground");
        Body.Children.Add(metricsCard);
        var actions = new DockPanel { Margin = new(0, 16, 0, 4) };
        var upgrade = Button("增加额度", () => OpenPricePage(), true, "plus");
        upgrade.MinHeight = 40;
        upgrade.Margin = new(0, 0, 16, 0);
        upgrade.BorderThickness = new(0);
        upgrade.SetResourceReference(Control.BackgroundProperty, "UpgradeFill");
        upgrade.SetResourceReference(Control.ForegroundProperty, "UpgradeText");
        DockPanel.SetDock(upgrade, Dock.Left);
        actions.Children.Add(upgrade);
        var links = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        accountRefreshAction = Link("刷新账户", () => _ = Sync());
        // Disabled during a sync; RefreshOnlineHistory toggles this field while it runs.
        accountRefreshAction.IsEnabled = !syncing;
        links.Children.Add(accountRefreshAction);
        links.Children.Add(Link("修改密码", ChangePassword));
        links.Children.Add(Link("退出登录", () => _ = Logout()));
        var delete = Link("删除账户", DeleteAccount);
        delete.SetResourceReference(Control.ForegroundProperty, "Danger");
        links.Children.Add(delete);
        actions.Children.Add(links);
        Body.Children.Add(actions);
        if (account.Plans.Count > 0) {
            var plansTitle = Text("套餐详情", 13, true);
            plansTitle.Margin = new(0, 29, 0, 15);
            Body.Children.Add(plansTitle);
        }
        foreach (var plan in account.Plans) {
            var item = new StackPanel();
            var title = new DockPanel();
            var active = plan.Start <= DateTimeOffset.Now && plan.End > DateTimeOffset.Now;
            var badge = new Border { Child = Caption(active ? "有效" : "已到期", active ? "SuccessText" : "MutedText", true), CornerRadius = new(12), Padding = new(10, 1, 10, 1) };
            badge.SetResourceReference(Border.BackgroundProperty, active ? "SuccessTint" : "SelectionBackground");
            DockPanel.SetDock(badge, Dock.Right);
            title.Children.Add(badge);
            title.Children.Add(Text(PlanTitle(plan.Name), 16, true));
            item.Children.Add(title);
            item.Children.Add(Text($"{plan.Quota:N0} 张 / 月"));
            item.Children.Add(Caption(L.T("有效期 {0} – {1}", Localization.FormatDateTime(plan.Start.LocalDateTime), Localization.FormatDateTime(plan.End.LocalDateTime)), "MutedText"));
            item.Children.Add(Text($"当前周期剩余 {plan.Remaining:N0} 张"));
            if (plan.NextReset is { } reset) item.Children.Add(Caption(L.T("额度重置 {0}", Localization.FormatDateTime(reset.LocalDateTime)), "MutedText"));
            var planCard = Card(item, 20);
            planCard.SetResourceReference(Border.BackgroundProperty, "ControlBackground");
            planCard.Margin = new(0, 8, 0, 8);
            Body.Children.Add(planCard);
        }
        if (account.Purchases.Count > 0) {
            var recordsTitle = Text("购买记录", 16, true);
            recordsTitle.Margin = new(0, 24, 0, 10);
            Body.Children.Add(recordsTitle);
            var orders = new Grid();
            // Five columns. The creation-time column always shows a dash.
            foreach (var weight in new[] { 0.11, 0.13, 0.30, 0.30, 0.16 }) orders.ColumnDefinitions.Add(new() { Width = new(weight, GridUnitType.Star) });
            Row(orders, [Caption("编号", "MutedText"), Caption("商品", "MutedText"), Caption("支付时间", "MutedText"), Caption("创建时间", "MutedText"), Caption("收据", "MutedText")]);
            foreach (var purchase in account.Purchases) {
                var receipt = new StackPanel();
                // A receipt link appears only for an absolute URL that passes IsReceiptURL;
                // otherwise the cell stays empty.
                if (Uri.TryCreate(purchase.Receipt, UriKind.Absolute, out var url) && IsReceiptURL(url)) receipt.Children.Add(Link("收据", () => OpenReceipt(url)));
                Row(orders, [Caption(purchase.Id, "TextColor"), Caption(PlanTitle(purchase.Name), "TextColor"), Caption(purchase.Paid, "TextColor"), Caption("—", "MutedText"), receipt]);
            }
            Body.Children.Add(orders);
        }
    }
    void LoginPage() {
        var form = new StackPanel { Width = 360, HorizontalAlignment = HorizontalAlignment.Center };
        var user = new TextBox();
        var password = new PasswordBox();
        var register = new CheckBox { Content = L.T(WebCopy.Get("reg_new")), MinHeight = 24, Margin = new(0, 8, 0, 12) };
        Button signIn = null;
        // The password box is cleared before validation, so a rejected attempt never leaves the
        // password in the control.
        signIn = Button("登录", async () => {
            var name = user.Text.Trim();
            var value = password.Password;
            password.Clear();
            if (name == "" || value == "") { ShowNotice("请输入用户名和密码", NoticeKind.Error, "account"); return; }
            // A refused session change aborts before any UI state changes.
            if (!BeginSessionChange()) return;
            // Captures the library in use before sign-in, so its ready items can move into the
            // user's library.
            var guest = library;
            authenticating = true;
            form.IsEnabled = false;
            SetButtonContent(signIn, L.T(register.IsChecked == true ? "注册" : "登录") + "…", null, false);
            try {
                await api.Login(name, value, register.IsChecked == true);
                var profile = await api.Profile();
                var owner = Library.Open(root, profile.Account.Username);
                owner.Merge(profile.Tasks);
                owner.TransferReady(guest);
                // The session is saved before the library and account are switched; if saving
                // throws, the catch clears cookies and credentials and the guest state stays in
                // place.
                SaveSession(profile.Account);
                library = owner;
                account = profile.Account;
                remoteHistory = new();
                remoteHistory.Replace(profile.Tasks.Where(task => task.ServerId is not null).Select(task => task.ServerId!));
                selected.Clear();
                ClearPageNotices();
                Localization.SetLanguage(library.Preferences.Language);
                // A loaded price catalog is reloaded from the cache after sign-in.
                if (priceCatalog is not null) priceCatalog = CachedPrices();
                ApplyAppearance();
            } catch (Exception error) { api.ClearCookies(); CredentialStore.Remove(SessionPath); Error(error, "account"); } finally { authenticating = false; sessionGate.EndChange(); form.IsEnabled = true; SetButtonContent(signIn, register.IsChecked == true ? "注册" : "登录", null, false); }
            // Only reached after a successful login. A purchase chosen while signed out resumes on
            // the price page, and then a full sync and an autosave check follow.
            if (account is not null) {
                var pending = purchaseIntent;
                purchaseIntent = null;
                page = pending is null ? "account" : "price";
                Render();
                if (pending is { } request) BeginPurchase(request.Goods, request.Method);
                await Sync();
                await ReconcileAutosaves();
            }
        }, true);
        signIn.IsDefault = true;
        signIn.Height = signIn.MinHeight = 40;
        user.PreviewKeyDown += (_, key) => { if (key.Key != Key.Return) return; key.Handled = true; password.Focus(); };
        // Enter in the password box clicks sign-in only if it is enabled. The form is disabled
        // while signing in, so repeated presses do nothing.
        password.PreviewKeyDown += (_, key) => { if (key.Key != Key.Return) return; key.Handled = true; if (signIn.IsEnabled) signIn.RaiseEvent(new(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
        // Keeps the button label in step with the register checkbox.
        register.Click += (_, _) => SetButtonContent(signIn, register.IsChecked == true ? "注册" : "登录", null, false);
        form.Children.Add(LoginField(user, "邮箱 / 用户名", 0, "you@example.com", true));
        form.Children.Add(LoginField(password, "密码", 1, "", true));
        form.Children.Add(register);
        form.Children.Add(signIn);
        var reset = Link(WebCopy.Get("reset"), ResetPassword);
        reset.Margin = new(0, 8, 0, 0);
        form.Children.Add(reset);
        // These tab indices place the controls after the two fields; Cycle keeps Tab inside the
        // form.
        KeyboardNavigation.SetTabIndex(register, 2);
        KeyboardNavigation.SetTabIndex(signIn, 3);
        KeyboardNavigation.SetTabIndex(reset, 4);
        KeyboardNavigation.SetTabNavigation(form, KeyboardNavigationMode.Cycle);
        Body.Children.Add(form);
    }
}
