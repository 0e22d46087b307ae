/*
 * Keeps the signed-in account in step with the server and builds the account screens.
 * RefreshOnlineHistory pulls profile pages through api.Profile, merges their tasks into the
 * current library and records server IDs in remoteHistory. It snapshots the username, library and
 * sessionGate.Generation first and rechecks them so results from a session that changed mid-sync
 * are dropped. AccountPage shows quota, plans and purchases, and falls back to LoginPage when no
 * account is set. LoginPage and ResetPassword build the sign-in form and reset modal. Each
 * sessionGate begin call is paired with its end call in a finally block.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
namespace Brivizo;
public partial class MainWindow
{
    /// <summary>
    /// refreshPending records that one more sync pass is wanted while a sync or history deletion is
    /// running. authenticating is true while a sign-in request is in flight, and ResetPassword does
    /// nothing during that time.
    /// </summary>
    bool refreshPending, authenticating;
    /// <summary>
    /// While true, RefreshOnlineHistory only sets refreshPending instead of starting a sync.
    /// </summary>
    bool deletingHistory;
    /// <summary>
    /// Holds the refresh link from the last AccountPage build. Sync disables it while running and
    /// re-enables it afterwards.
    /// </summary>
    Button? accountRefreshAction;
    Window? receiptWindow;
    BatchDownloadProgress? batchDownload;
    Task<bool>? engineDownloadTask;
    CancellationTokenSource? engineDownloadCancellation;
    bool engineDownloading;
    double engineDownloadProgress;
    string? engineDownloadError;
    TextBlock? engineSettingsStatus;
    TextBlock? engineModalStatus;
    Button? engineSettingsAction;
    ProgressBar? engineSettingsProgress;
    ProgressBar? engineModalProgress;
    StackPanel? engineDownloadPanel;
    bool updateChecking;
    /// <summary>
    /// Empty when signed out. Otherwise it resolves the server IDs held in remoteHistory against
    /// the current library.
    /// </summary>
    IEnumerable<ImageTask> OnlineHistory => account is null ? [] : remoteHistory.Records(library);
    /// <summary>
    /// The optional argument lets callers persist an account before it is assigned to the field, as
    /// login and sync do. If both the argument and the field are null, nothing is written.
    /// </summary>
    void SaveSession(Account? value = null)
    {
        // Persist the newest account together with the cookies.
        if ((value ?? account) is { } cachedAccount)
            CredentialStore.Save(SessionPath, JsonSerializer.SerializeToUtf8Bytes(new Session(cachedAccount, api.ExportCookies())));
    }
    /// <summary>
    /// Alias used by UI actions and the login flow; callers that discard the task get no exception
    /// from it.
    /// </summary>
    Task Sync() => RefreshOnlineHistory();
    /// <summary>
    /// A null operation from sessionGate means the gate refused the sync, so the method returns
    /// without touching the syncing flag or the UI.
    /// </summary>
    async Task RefreshOnlineHistory()
    {
        if (account is null) return;
        if (deletingHistory || syncing)
        {
            // One follow-up refresh is enough; avoid an unbounded polling queue.
            refreshPending = true;
            return;
        }
        var operation = sessionGate.BeginOperation();
        if (operation is null) return;
        // These snapshots identify the session this sync belongs to; every merge and every repeat
        // pass is checked against them.
        var owner = library;
        var username = account.Username;
        var generation = sessionGate.Generation;
        syncing = true;
        if (accountRefreshAction is not null) accountRefreshAction.IsEnabled = false;
        if (page == "history") FillHistory();
        BuildInfo.WriteLog("sync.log", "start account=" + username);
        try
        {
            // Each pass clears refreshPending first, so a request that arrives during the pass
            // causes exactly one more pass, and only if the session is unchanged.
            do
            {
                refreshPending = false;
                var merged = new List<ImageTask>();
                try
                {
                    // Send both cursor values together or omit both.
                    string? time = null, id = null;
                    // Stores "time:id" cursor keys. If the server returns a cursor already seen,
                    // Add returns false and paging stops instead of looping forever.
                    var visited = new HashSet<string>();
                    Account? refreshedAccount = null;
                    do
                    {
                        var result = await api.Profile(time, id);
                        // Any mismatch throws, which sends control to the catch block, where
                        // partial data is merged only after the same identity checks pass.
                        if (result.Account.Username != username || account?.Username != username || library != owner || generation != sessionGate.Generation) throw new IOException("账户已变化，请重新登录");
                        refreshedAccount = result.Account;
                        merged.AddRange(result.Tasks);
                        BuildInfo.WriteLog("sync.log", $"page tasks={result.Tasks.Count} next={result.NextTime is not null}");
                        time = result.NextTime;
                        id = result.NextId;
                        if (time is not null && id is not null && !visited.Add(time + ":" + id))
                        {
                            BuildInfo.WriteLog("sync.log", "pagination cursor repeated; stop");
                            time = null;
                            id = null;
                        }
                    } while (time is not null && id is not null);
                    // Remote data is an addition to local history. Do not abandon completed
                    // remote pages merely because one later page had a temporary failure.
                    owner.Merge(merged);
                    account = refreshedAccount;
                    remoteHistory.Replace(merged.Where(task => task.ServerId is not null).Select(task => task.ServerId!));
                    selected.IntersectWith(OnlineHistory.Select(task => task.Id));
                    // Clears a notice left by an earlier failed run, recognised by its prefix, now
                    // that a run has succeeded.
                    if (notice?.StartsWith("同步未完成", StringComparison.Ordinal) == true)
                        notice = null;
                    RefreshFooter();
                    // Skips re-rendering while a modal overlay is open so the page under it is not
                    // rebuilt.
                    if (Overlay.Visibility != Visibility.Visible)
                        Render();
                    // A failure to save the session is reported separately and does not turn a
                    // completed sync into a failure.
                    try
                    {
                        SaveSession(refreshedAccount);
                    }
                    catch (Exception ex)
                    {
                        ShowNotice("同步完成，但登录状态保存失败：" + ex.Message, NoticeKind.Error);
                    }
                    BuildInfo.WriteLog("sync.log", $"ok tasks={merged.Count}");
                }
                catch (Exception ex)
                {
                    BuildInfo.WriteLog("sync.log", $"failed: {ex}");
                    // Pages fetched before the error are still merged. Add is used instead of
                    // Replace so IDs known from earlier runs are kept. Nothing is merged when the
                    // account, library or generation changed.
                    if (merged.Count > 0)
                    {
                        try
                        {
                            if (account?.Username == username && library == owner && generation == sessionGate.Generation)
                            {
                                owner.Merge(merged);
                                remoteHistory.Add(merged.Where(task => task.ServerId is not null).Select(task => task.ServerId!));
                            }
                        }
                        catch (Exception mergeEx)
                        {
                            // A failed partial merge is only logged, so the original sync error
                            // still reaches the user below.
                            BuildInfo.WriteLog("sync.log", $"partial merge failed: {mergeEx}");
                        }
                    }
                    ShowPageError("同步未完成：" + ex.Message);
                }
            } while (refreshPending && account?.Username == username && library == owner && generation == sessionGate.Generation);
        }
        finally
        {
            // The finally block runs on every exit. It restores the refresh link and history view
            // and releases the operation before reconciling autosaves.
            syncing = false;
            if (accountRefreshAction is not null) accountRefreshAction.IsEnabled = true;
            if (page == "history") FillHistory();
            sessionGate.EndOperation(operation.Value);
            await ReconcileAutosaves();
        }
    }
    /// <summary>
    /// Turns a standard button into a flat, borderless, compact link-style control.
    /// </summary>
    static Button Link(string title, Action action)
    {
        var button = Button(title, action);
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(6, 2, 6, 2);
        button.Margin = new Thickness(0);
        button.MinHeight = 28;
        button.FontSize = 12;
        return button;
    }
    /// <summary>
    /// Maps the known plan codes to display names. Any other code is passed to L.T unchanged.
    /// </summary>
    static string PlanTitle(string goods) => L.T(goods switch { "pro" => "高级版", "std" => "标准版", "basic" => "基础版", "free" => "免费版", _ => goods });
    void AccountPage()
    {
        if (account is null) { LoginPage(); return; }
        var metrics = new Grid();
        // Star widths give the username column about 1.35 parts against 0.85 and 1 for the others.
        foreach (var stars in new[] { 1.35, .85, 1, 1 }) metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(stars, GridUnitType.Star) });
        // Each metric is paired with its column index. Columns 0 to 2 get a right divider and
        // column 3 gets none.
        foreach (var (column, (title, value)) in new[]
        {
            ("用户名", account.Username), ("有效套餐", account.Plans.Count(plan => plan.Start <= DateTimeOffset.Now && plan.End > DateTimeOffset.Now).ToString()),
            ("当前周期额度", L.T("{0} 张", account.Total.ToString("N0"))), ("可用额度", L.T("{0} 张", account.Remain.ToString("N0")))
        }.Select((entry, index) => (index, entry)))
        {
            var cell = new StackPanel();
            cell.Children.Add(Caption(title));
            cell.Children.Add(Text(value, 16, true));
            var border = new Border { Child = cell, Padding = new Thickness(23, 21, 23, 21), BorderThickness = new Thickness(0, 0, column < 3 ? 1 : 0, 0) };
            border.SetResourceReference(Border.BorderBrushProperty, "FieldBorder");
            Grid.SetColumn(border, column); metrics.Children.Add(border);
        }
        var accountPanel = Card(metrics, 0); accountPanel.SetResourceReference(Border.BackgroundProperty, "ControlBackground"); Body.Children.Add(accountPanel);
        var actions = new DockPanel { Margin = new Thickness(0, 16, 0, 4) };
        var add = Button("增加额度", OpenPricePage, true, "plus");
        add.MinHeight = 40; add.Margin = new Thickness(0, 0, 16, 0); add.BorderThickness = new Thickness(0);
        add.SetResourceReference(Control.BackgroundProperty, "UpgradeFill");
        add.SetResourceReference(Control.ForegroundProperty, "UpgradeText");
        DockPanel.SetDock(add, Dock.Left);
        actions.Children.Add(add);
        var links = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The sync task is discarded; RefreshOnlineHistory reports its own errors.
        accountRefreshAction = Link("刷新账户", () => _ = Sync());
        // Starts disabled if a sync is already running when the page is rebuilt.
        accountRefreshAction.IsEnabled = !syncing;
        links.Children.Add(accountRefreshAction);
        links.Children.Add(Link("修改密码", ChangePassword));
        links.Children.Add(Link("退出登录", () => _ = Logout()));
        var deleteAccount = Link("删除账户", DeleteAccount);
        deleteAccount.SetResourceReference(Control.ForegroundProperty, "Danger");
        links.Children.Add(deleteAccount);
        actions.Children.Add(links);
        Body.Children.Add(actions);
        // The section heading appears only when there is at least one plan card below it.
        if (account.Plans.Count > 0)
        {
            var plansTitle = Text("套餐详情", 13, true);
            plansTitle.Margin = new Thickness(0, 29, 0, 15);
            Body.Children.Add(plansTitle);
        }
        foreach (var plan in account.Plans)
        {
            var content = new StackPanel();
            var title = new DockPanel();
            var valid = plan.Start <= DateTimeOffset.Now && plan.End > DateTimeOffset.Now;
            var state = Caption(valid ? "有效" : "已到期", valid ? "Accent" : "MutedText", true);
            var badge = new Border { Child = state, CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 1, 10, 1) };
            badge.SetResourceReference(Border.BackgroundProperty, valid ? "Tint" : "SelectionBackground");
            DockPanel.SetDock(badge, Dock.Right);
            title.Children.Add(badge);
            title.Children.Add(Text(PlanTitle(plan.Name), 16, true));
            content.Children.Add(title);
            content.Children.Add(Text($"{plan.Quota:N0} 张 / 月", 13));
            content.Children.Add(Caption(L.T("有效期 {0} – {1}", Localization.FormatDateTime(plan.Start.LocalDateTime), Localization.FormatDateTime(plan.End.LocalDateTime))));
            content.Children.Add(Text($"当前周期剩余 {plan.Remaining:N0} 张", 13));
            // A reset time is shown only when the plan provides NextReset.
            if (plan.NextReset is { } reset) content.Children.Add(Caption(L.T("额度重置 {0}", Localization.FormatDateTime(reset.LocalDateTime))));
            var planCard = Card(content, 20); planCard.SetResourceReference(Border.BackgroundProperty, "ControlBackground");
            planCard.Margin = new Thickness(0, 8, 0, 8);
            Body.Children.Add(planCard);
        }
        if (account.Purchases.Count > 0)
        {
            var ordersTitle = Text("购买记录", 16, true);
            ordersTitle.Margin = new Thickness(0, 24, 0, 10);
            Body.Children.Add(ordersTitle);
            var rows = new Grid();
            // Five proportional columns for ID, product, paid time, created time and receipt.
            foreach (var stars in new[] { .11, .13, .30, .30, .16 }) rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(stars, GridUnitType.Star) });
            // Appends one auto-height row and places every given element in it.
            void row(params UIElement[] elements)
            {
                var index = rows.RowDefinitions.Count;
                rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                foreach (var element in elements) { Grid.SetRow(element, index); rows.Children.Add(element); }
            }
            row(Caption("编号"), Caption("商品"), Caption("支付时间"), Caption("创建时间"), Caption("收据"));
            foreach (var purchase in account.Purchases)
            {
                var actionsPanel = new StackPanel();
                // A receipt link appears only for an absolute URI that IsReceiptURL accepts.
                // Otherwise the empty panel still fills the receipt cell.
                if (Uri.TryCreate(purchase.Receipt, UriKind.Absolute, out var url) && IsReceiptURL(url))
                    actionsPanel.Children.Add(Link("收据", () => _ = ShowReceipt(url)));
                // Only render receipt URLs we recognize.
                row(Caption(purchase.Id, "TextColor"), Caption(PlanTitle(purchase.Name), "TextColor"), Caption(purchase.Paid, "TextColor"), Caption("—", "MutedText"), actionsPanel);
            }
            Body.Children.Add(rows);
        }
    }
    void LoginPage()
    {
        // Keep sign-in and registration in one flow; Enter in the username moves to the password.
        var form = new StackPanel { Width = 360, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        var user = new TextBox(); var password = new PasswordBox();
        var register = new CheckBox { Content = L.T(WebCopy.Get("reg_new")), MinHeight = 24, Margin = new Thickness(0, 8, 0, 12) };
        // Declared before assignment so the click handler can refer to its own button.
        Button? signIn = null;
        signIn = Button("登录", async () =>
        {
            var username = user.Text.Trim();
            var loginPassword = password.Password;
            // The password box is cleared before validation, so every attempt, successful or not,
            // requires retyping the password.
            password.Clear();
            if (username == "" || loginPassword == "") { ShowNotice("请输入用户名和密码", NoticeKind.Error); return; }
            // The session change must start before any state is touched; sessionGate.EndChange in
            // finally pairs with it.
            if (!BeginSessionChange()) return;
            // Keeps the guest library so its ready items can be transferred into the user's
            // library.
            var guest = library;
            authenticating = true;
            form.IsEnabled = false;
            SetButtonContent(signIn, L.T(register.IsChecked == true ? "注册" : "登录") + "…");
            try
            {
                await api.Login(username, loginPassword, register.IsChecked == true);
                var result = await api.Profile();
                // The new library is filled and the session saved before library and account are
                // assigned. If any step throws, those fields keep their old values while cookies
                // and the stored session are removed.
                var ownedLibrary = Library.Open(root, result.Account.Username);
                ownedLibrary.Merge(result.Tasks);
                ownedLibrary.TransferReady(guest);
                SaveSession(result.Account);
                library = ownedLibrary;
                account = result.Account;
                remoteHistory = new();
                remoteHistory.Replace(result.Tasks.Where(task => task.ServerId is not null).Select(task => task.ServerId!));
                selected.Clear(); notice = null; Localization.SetLanguage(library.Preferences.Language);
                // The price catalog is reloaded only when one was already loaded.
                if (priceCatalog is not null) priceCatalog = CachedPrices();
                ApplyAppearance();
            }
            catch (Exception ex)
            {
                api.ClearCookies();
                CredentialStore.Remove(SessionPath);
                Error(ex);
            }
            finally
            {
                authenticating = false;
                sessionGate.EndChange();
                form.IsEnabled = true;
                SetButtonContent(signIn, register.IsChecked == true ? "注册" : "登录");
            }
            // After sign-in, a purchase intent saved earlier is consumed once. It sends the user
            // to the price page and starts the purchase, then a full sync and autosave
            // reconciliation follow.
            if (account is not null)
            {
                var pendingPurchase = purchaseIntent;
                purchaseIntent = null;
                page = pendingPurchase is null ? "account" : "price";
                Render();
                if (pendingPurchase is { } intent) BeginPurchase(intent.Item1, intent.Item2);
                await Sync();
                await ReconcileAutosaves();
            }
        }, true);
        signIn.IsDefault = true;
        signIn.Height = signIn.MinHeight = 40;
        user.PreviewKeyDown += (_, key) =>
        {
            // Enter must not activate the default button while focus is in the username.
            if (key.Key != Key.Enter) return;
            key.Handled = true;
            password.Focus();
        };
        // Enter submits only when the button is enabled, so it cannot start a second attempt while
        // one is in flight.
        password.PreviewKeyDown += (_, key) =>
        {
            if (key.Key != Key.Enter) return;
            key.Handled = true;
            if (signIn.IsEnabled) signIn.RaiseEvent(new(ButtonBase.ClickEvent));
        };
        // Keeps the button label in step with the register checkbox.
        register.Click += (_, _) => SetButtonContent(signIn, register.IsChecked == true ? "注册" : "登录");
        form.Children.Add(LoginField(user, "邮箱 / 用户名", 0, "you@example.com", true));
        form.Children.Add(LoginField(password, "密码", 1, "", true));
        form.Children.Add(register);
        form.Children.Add(signIn);
        var reset = Link(WebCopy.Get("reset"), ResetPassword); reset.Margin = new Thickness(0, 8, 0, 0);
        form.Children.Add(reset);
        // Tab order puts the checkbox, button and reset link in sequence after the fields, and
        // Cycle wraps focus inside the form.
        KeyboardNavigation.SetTabIndex(register, 2);
        KeyboardNavigation.SetTabIndex(signIn, 3);
        KeyboardNavigation.SetTabIndex(reset, 4);
        KeyboardNavigation.SetTabNavigation(form, KeyboardNavigationMode.Cycle);
        Body.Children.Add(form);
    }
    /// <summary>
    /// Ignored while sign-in is running. Otherwise it opens a modal with one email field.
    /// </summary>
    void ResetPassword()
    {
        if (authenticating) return;
        PrepareModal(420);
        var email = new TextBox();
        ModalBody.Children.Add(ModalHeading(WebCopy.Get("reset")));
        ModalBody.Children.Add(LoginField(email, "注册邮箱", 0, "you@example.com", false));
        var send = Button(WebCopy.Get("send_email"), async () =>
        {
            var value = email.Text.Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return;
            // The overlay closes before the request. A null operation means nothing is sent, and
            // the operation is released in finally.
            var operation = Operation();
            if (operation is null) return;
            CloseOverlay();
            try { await api.ResetPassword(value); ShowToast(WebCopy.Get("check_email"), NoticeKind.Info); }
            catch (Exception ex) { Error(ex); }
            finally { sessionGate.EndOperation(operation.Value); }
        }, true);
        send.IsDefault = true;
        send.Height = send.MinHeight = 40;
        // Starts disabled until the email text matches the pattern.
        send.IsEnabled = false;
        email.TextChanged += (_, _) => send.IsEnabled = System.Text.RegularExpressions.Regex.IsMatch(email.Text.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        ModalBody.Children.Add(send);
        KeyboardNavigation.SetTabIndex(send, 1);
        KeyboardNavigation.SetTabNavigation(ModalBody, KeyboardNavigationMode.Cycle);
        Overlay.Visibility = Visibility.Visible;
        email.Focus();
    }
    /// <summary>
    /// The close button is docked right before the title is added, so the title, as the last child,
    /// fills the remaining width.
    /// </summary>
    UIElement ModalHeading(string title)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var close = IconButton("关闭", "close", CloseOverlay);
        DockPanel.SetDock(close, Dock.Right);
        row.Children.Add(close);
        row.Children.Add(Text(title, 20, true));
        return row;
    }
}
