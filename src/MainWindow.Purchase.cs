/*
 * Builds the plan price table, runs the purchase sheet and payment window, and handles a few
 * task-list actions: the autosave toggle, reveal, selection and removal from the home list. Prices
 * come from a one-day disk cache or the API, and PricePage lays them out as a grid whose last row
 * starts a purchase. BeginPurchase takes a session lease, bumps nothing itself, and records a
 * generation number. ClosePurchase increments that number, so QR loading, expiry timers and the
 * payment window compare their captured epoch with it before touching shared state.
 * FillPurchaseSheet redraws the sheet from those shared fields after each change.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Brivizo;

public partial class MainWindow : Window
{
    private void SetAutosave(bool enabled)
    {
        // Guards against re-entry while the folder dialog is open, since the dialog pumps messages
        // and a second toggle could arrive.
        if (choosingAutosave) return;
        // The operation lease is always ended in the finally block, including when the folder
        // dialog is cancelled.
        var operation = Operation();
        if (operation is null) return;
        // The old autosave flag and folder are captured so a failed save can restore exactly what
        // was there before.
        var preferences = library.Preferences;
        var previous = preferences.Autosave;
        var previousFolder = preferences.Output;
        var reverted = new List<ImageTask>();
        choosingAutosave = true;
        try
        {
            if (enabled)
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L.T("选择自动保存目录") };
                // A cancelled dialog changes nothing; Render redraws the toggle back to its stored
                // state.
                if (dialog.ShowDialog(this) != true) { Render(); return; }
                preferences.Output = dialog.FolderName;
                // Completed results that were never saved and have no eligibility decision yet are
                // marked not eligible, so they are recorded as predating this switch-on.
                reverted = library.Tasks.Where(task => task.State == TaskState.Complete && task.Saved is null
                    && task.AutosaveEligible is null).ToList();
                foreach (var task in reverted) task.AutosaveEligible = false;
            }
            // Turning autosave off leaves the output folder and task flags untouched.
            preferences.Autosave = enabled;
            try
            {
                library.Save();
                Render();
            }
            catch
            {
                // On a failed save the preferences and the task flags are put back before
                // rethrowing, so memory matches what is on disk; the outer catch then reports it
                // under "settings".
                preferences.Autosave = previous;
                preferences.Output = previousFolder;
                foreach (var task in reverted) task.AutosaveEligible = null;
                throw;
            }
        }
        catch (Exception error) { Error(error, "settings"); Render(); }
        finally
        {
            choosingAutosave = false;
            sessionGate.EndOperation(operation.Value);
        }
    }

    // Prices and payments

    private string PriceCachePath => Path.Combine(root, "price-catalog.json");

    /// <summary>
    /// With no catalog yet, the page shows a loading or failure message, and after a failure a
    /// retry that forces a network fetch.
    /// </summary>
    private void PricePage()
    {
        if (priceCatalog is null)
        {
            Body.Children.Add(Text(priceLoading ? "正在获取实时价格…" : "暂时无法获取套餐价格", 14));
            if (!priceLoading) Body.Children.Add(Button("重新获取价格", () => _ = LoadPrices(true), false, "retry"));
            return;
        }

        var table = new Grid();
        // Five star columns: the benefit label column is 1.35 units wide, and each of up to four
        // plan columns is 1 unit.
        foreach (var width in new[] { 1.35, 1, 1, 1, 1 })
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        // Adds one fixed-height row, places up to five cells by position and optionally draws a
        // 1-pixel divider across all five columns at its bottom edge.
        void row(double height, IReadOnlyList<UIElement> cells, bool border)
        {
            var index = table.RowDefinitions.Count;
            table.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });
            for (var column = 0; column < 5 && column < cells.Count; column++)
            {
                // This pattern check also skips any null entry, leaving that grid cell empty.
                if (cells[column] is not UIElement cell) continue;
                Grid.SetRow(cell, index); Grid.SetColumn(cell, column); table.Children.Add(cell);
            }
            if (!border) return;
            var line = new Border { Height = 1, Background = (Brush)FindResource("Divider"), VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetRow(line, index); Grid.SetColumnSpan(line, 5); table.Children.Add(line);
        }
        // The highlight is added to the grid before any cell, so it is drawn behind them in column
        // 2, the second plan column.
        var recommended = new Border { CornerRadius = new CornerRadius(12), Margin = new Thickness(2, 4, 2, 0) };
        recommended.SetResourceReference(Border.BackgroundProperty, "PlanHighlight");
        Grid.SetColumn(recommended, 2); table.Children.Add(recommended);
        // First row: benefits + one head per service tier.
        var head = new List<UIElement> { Caption("套餐权益", "MutedText") };
        foreach (var column in priceCatalog.Columns)
        {
            // A column with no matching plan is shown as free, with the smaller 16-point price
            // text.
            var plan = priceCatalog.Plans.FirstOrDefault(item => item.Goods == column.Goods);
            var card = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            var name = CaptionText(PlanTitle(column.Goods), true); name.FontWeight = FontWeights.SemiBold;
            // Invariant "0.##" drops trailing zeros whatever the user's culture, e.g. 30 → "¥30"
            // and 19.9 → "¥19.9".
            var price = CaptionText(plan == null ? "免费" : "¥" + plan.Cny.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), true);
            price.FontSize = plan == null ? 16 : 26; price.FontWeight = FontWeights.SemiBold; price.Margin = new Thickness(0, 7, 0, 7);
            var term = CaptionText(column.Duration, true); term.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
            card.Children.Add(name); card.Children.Add(price); card.Children.Add(term);
            head.Add(card);
        }
        row(108, head, true);
        // Physical order: duration, monthly amount, speed, servers, upload limit, max scale,
        // helper, concurrency, batch.
        var benefits = new[] { "时间", "每月放大数量", "放大速度", "服务器", "最大上传大小", "最高放大倍数", "本机离线放大", "同时放大多张图片", "批量放大" };
        // Each benefit index picks the same position in every column's Cells list, so Cells must
        // be ordered like the benefits array.
        for (var benefit = 1; benefit < benefits.Length; benefit++)
        {
            var label = CaptionText(benefits[benefit], false);
            label.FontSize = 12;
            label.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
            var cells = new List<UIElement> { label };
            foreach (var column in priceCatalog.Columns)
            {
                var cell = column.Cells[benefit];
                // The free column's benefit at index 6 is forced to a cross, whatever the catalog
                // cell says.
                var supportedValue = benefit == 6 && column.Goods == "free" ? false : cell.Supported;
                // A known Supported value becomes a check or cross icon with an accessible name;
                // otherwise the cell's text is shown, or a dash when it has none.
                if (supportedValue is { } supported)
                {
                    var mark = new VectorIcon(supported ? "check" : "close", 16) { HorizontalAlignment = HorizontalAlignment.Center };
                    mark.SetResourceReference(VectorIcon.ForegroundProperty, supported ? "StatusYes" : "StatusNo");
                    AutomationProperties.SetName(mark, L.T(supported ? "支持" : "不支持"));
                    cells.Add(mark);
                }
                else cells.Add(CaptionText(cell.Text ?? "—", true));
            }
            row(48, cells, true);
        }
        // Last row: one purchase column per tier, sharing the same right edge.
        const double paymentHeight = 32, paymentGap = 8, payPadding = 8;
        var purchase = new List<UIElement> { Caption("购买套餐", "MutedText") };
        foreach (var column in priceCatalog.Columns)
        {
            var cardPay = new StackPanel();
            // The free tier gets an empty stack, so its purchase cell stays blank.
            if (column.Goods != "free")
                foreach (var method in PaymentMethodsFor(Localization.Current))
                {
                    // The lambda captures this iteration's column and method, so each button buys
                    // its own plan with its own method.
                    var button = PaymentButton(method, () => BeginPurchase(column.Goods, method));
                    button.Margin = new Thickness(0, 0, 0, paymentGap); cardPay.Children.Add(button);
                }
            // The last button's bottom gap is removed so the stack ends flush with the row's
            // padding.
            if (cardPay.Children.Count > 0) ((FrameworkElement)cardPay.Children[^1]).Margin = new Thickness(0);
            purchase.Add(cardPay);
        }
        // Row height fits the longest button stack, with 168 as the floor: four methods give 4×32
        // + 3×8 + 2×8 = 168, and the five Russian methods give 160 + 32 + 16 = 208.
        var methods = PaymentMethodsFor(Localization.Current).Length;
        row(Math.Max(168, methods * paymentHeight + (methods - 1) * paymentGap + payPadding * 2), purchase, false);
        // Recommended highlight spans header → benefits → purchase without internal dividers.
        Grid.SetRowSpan(recommended, table.RowDefinitions.Count);
        Body.Children.Add(table);
        // When a purchase is still open as the page is rebuilt, its sheet is refilled and the
        // overlay shown again.
        if (purchaseLease is not null && purchaseSheet is not null)
        {
            FillPurchaseSheet();
            Overlay.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Returns null for a missing cache and for one that cannot be read or parsed; any other
    /// exception propagates.
    /// </summary>
    private PriceCatalog CachedPrices()
    {
        // A missing cache is normal; an unreadable one is ignored until
        // a fresh catalog replaces it. Do not swallow arbitrary exceptions —
        // cancellation and genuine programming faults must propagate.
        if (!File.Exists(PriceCachePath)) return null;
        try { using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(PriceCachePath)); return PriceCatalog.Parse(document.RootElement); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// Only one load runs at a time. The cache is read first so the page can show prices while the
    /// network request is pending.
    /// </summary>
    private async Task LoadPrices(bool force = false)
    {
        if (priceLoading) return;
        priceCatalog ??= CachedPrices();
        // A still-fresh catalog never touches the network.
        if (!force && priceCatalog is not null && File.Exists(PriceCachePath)
            && DateTime.UtcNow - File.GetLastWriteTimeUtc(PriceCachePath) < TimeSpan.FromDays(1))
        {
            // Freshness is judged by the cache file's last write time, so a cache younger than 24
            // hours is reused unless force is set.
            if (page == "price") Render();
            return;
        }
        priceLoading = true;
        // Rendering with priceLoading set shows the loading message in place of the retry button.
        if (page == "price") Render();
        try
        {
            var text = await api.PriceCatalogJSON();
            using var document = System.Text.Json.JsonDocument.Parse(text);
            priceCatalog = PriceCatalog.Parse(document.RootElement);
            // The response is written to a temporary file and then moved over the cache, so a
            // partial write never replaces a good cache; write failures are ignored because the
            // catalog is already in memory.
            try { File.WriteAllText(PriceCachePath + ".tmp", text); File.Move(PriceCachePath + ".tmp", PriceCachePath, true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception error)
        {
            // A failed fetch is only logged when there are no prices to show at all, and not when
            // the error is handled as an expired session.
            if (priceCatalog is null && !HandleExpiredSession(error)) SupportReport.Record("notice", error.ToString());
        }
        finally
        {
            // The page is redrawn whether or not the fetch succeeded, so the loading message never
            // stays on screen.
            priceLoading = false; if (page == "price") Render();
        }
    }

    /// <summary>
    /// The order here is the top-to-bottom order of the buttons in each plan column.
    /// </summary>
    private static PaymentMethod[] PaymentMethodsFor(string language) => language switch
    {
        "zh" => [PaymentMethod.Wechat, PaymentMethod.Alipay, PaymentMethod.Stripe, PaymentMethod.Payssion],
        "ru" => [PaymentMethod.Yoomoney, PaymentMethod.Stripe, PaymentMethod.Wechat, PaymentMethod.Alipay, PaymentMethod.Payssion],
        _ => [PaymentMethod.Stripe, PaymentMethod.Wechat, PaymentMethod.Alipay, PaymentMethod.Payssion]
    };

    private static string MethodTitle(PaymentMethod method) => method switch
    {
        PaymentMethod.Wechat => L.T("微信"),
        PaymentMethod.Alipay => L.T("支付宝"),
        PaymentMethod.Stripe => "Stripe",
        PaymentMethod.Yoomoney => Localization.Current == "ru" ? "ЮMoney" : "YooMoney",
        _ => L.T("更多")
    };

    /// <summary>
    /// Three methods use a bundled PNG as an opacity mask, so the icon takes the theme's TextColor;
    /// YooMoney gets a text glyph, and any other method a card icon.
    /// </summary>
    private static UIElement PaymentIcon(PaymentMethod method)
    {
        if (method is PaymentMethod.Stripe or PaymentMethod.Wechat or PaymentMethod.Alipay)
        {
            var name = method switch { PaymentMethod.Wechat => "wechat", PaymentMethod.Alipay => "alipay", _ => "stripe" };
            var image = new Border { Width = 20, Height = 20 };
            image.OpacityMask = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/payments/" + name + ".png"))) { Stretch = Stretch.Uniform };
            image.SetResourceReference(Border.BackgroundProperty, "TextColor");
            return image;
        }
        if (method == PaymentMethod.Yoomoney) return new TextBlock { Text = "Ю", Width = 20, TextAlignment = TextAlignment.Center, FontSize = 16, FontWeight = FontWeights.SemiBold };
        return new VectorIcon("card", 20);
    }

    /// <summary>
    /// The title is passed to Button and then replaced as content by an icon-and-title row; the
    /// fixed 32-pixel height matches the paymentHeight used to size the purchase row.
    /// </summary>
    private static Button PaymentButton(PaymentMethod method, Action purchase)
    {
        var button = Button(MethodTitle(method), purchase);
        button.Background = System.Windows.Media.Brushes.Transparent;
        button.Height = button.MinHeight = 32; button.Padding = new Thickness(8, 4, 8, 4);
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(PaymentIcon(method));
        panel.Children.Add(new TextBlock { Text = MethodTitle(method), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        button.Content = panel;
        return button;
    }

    /// <summary>
    /// Starts buying a plan: WeChat and Alipay show a QR code in the sheet, the other methods open
    /// the payment page in its own window. Signed out, the choice waits for sign-in.
    /// </summary>
    private async void BeginPurchase(string goods, PaymentMethod method)
    {
        // Signed out, the chosen plan and method are kept in purchaseIntent and the account page
        // opens instead.
        if (account is null)
        {
            purchaseIntent = (goods, method);
            Navigate("account");
            return;
        }
        // Any earlier purchase is closed first, so its work, window and lease are let go before a
        // new lease is taken.
        ClosePurchase();
        if (Operation() is not { } lease) return;
        // The lease holds off an account change while the purchase is open. While the work below
        // runs it owns the lease; ClosePurchase ends it once the work is done.
        purchaseLease = lease;
        // The captured generation lets each await below detect that this purchase was closed or
        // replaced meanwhile.
        var epoch = purchaseGeneration;
        var work = new CancellationTokenSource();
        purchaseWork = work;
        purchaseMethod = method;
        purchaseTitle = PlanTitle(goods) + " · " + MethodTitle(method);
        purchaseSheet = new StackPanel();
        // The sheet is shown straight away with a spinner, before any network call, then refilled
        // as results arrive.
        PrepareModal(420);
        ModalBody.Children.Add(purchaseSheet);
        FillPurchaseSheet();
        Overlay.Visibility = Visibility.Visible;
        try
        {
            if (method is PaymentMethod.Wechat or PaymentMethod.Alipay)
            {
                var qr = await api.CreateQRCode(goods, method, account.Username, work.Token);
                // A stale result is dropped without touching the shared QR fields.
                if (purchaseGeneration != epoch) return;
                paymentQR = qr;
                expiration = new CancellationTokenSource();
                // The expiry watcher runs unawaited and is stopped through expiration, which
                // ClosePurchase cancels.
                _ = RefillWhenExpired(qr, epoch, expiration.Token);
                FillPurchaseSheet();
                await LoadQRImage(qr, epoch, work.Token);
            }
            else
            {
                var entry = await api.PaymentEntry(goods, method, account.Username, work.Token);
                if (purchaseGeneration != epoch) return;
                await OpenPaymentWindow(entry, epoch);
            }
        }
        catch (Exception error) when (purchaseGeneration == epoch && !work.IsCancellationRequested)
        {
            if (HandleExpiredSession(error)) return;
            purchaseError = error.Message; SupportReport.Record("notice", error.ToString()); FillPurchaseSheet();
        }
        // A purchase that was closed or replaced meanwhile drops its errors.
        catch (Exception) { }
        finally
        {
            // A purchase closed while its work ran left the lease to the work.
            if (purchaseGeneration == epoch) purchaseWork = null;
            else sessionGate.EndOperation(lease);
            work.Dispose();
        }
    }

    /// <summary>Redraws the sheet when the QR code expires, so an expired code is not shown.</summary>
    private async Task RefillWhenExpired(PaymentQRCode qr, int epoch, CancellationToken cancellation)
    {
        // Waits until the code's expiry time; a cancelled wait means the purchase closed and
        // nothing is redrawn.
        try { await Task.Delay(qr.Expires - DateTimeOffset.Now, cancellation); }
        catch (OperationCanceledException) { return; }
        if (purchaseGeneration == epoch) FillPurchaseSheet();
    }

    /// <summary>
    /// Rebuilds the sheet from the purchase fields, in this order of precedence: help view,
    /// purchase error, QR code (expired, image, or loading with a retry), opened payment page,
    /// abandoned page, then the opening spinner.
    /// </summary>
    private void FillPurchaseSheet()
    {
        if (purchaseSheet is null) return;
        purchaseSheet.Children.Clear();
        void Spinner()
        {
            var bar = new ProgressBar { IsIndeterminate = true, Height = 4, Width = 160, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 16) };
            bar.SetResourceReference(Control.ForegroundProperty, "Accent");
            purchaseSheet.Children.Add(bar);
        }
        // Header columns are 28, star, 28 so the title stays centred against the close button on
        // the right.
        var header = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        var title = Text(paymentHelp ? "无法支付" : purchaseTitle, 17, true);
        title.TextAlignment = TextAlignment.Center;
        Grid.SetColumn(title, 1); header.Children.Add(title);
        var close = IconButton("关闭", "close", CloseOverlay); Grid.SetColumn(close, 2); header.Children.Add(close);
        purchaseSheet.Children.Add(header);
        // Help mode replaces the whole sheet and only offers a way back to payment.
        if (paymentHelp)
        {
            if (Localization.Current == "zh") AddPurchaseNote("你可以添加客服微信 support_helper 让客服姐姐帮助你哦 :-)", "MutedText");
            else
            {
                AddPurchaseNote("如需帮助，请发送邮件至 help@support.example", "MutedText");
                purchaseSheet.Children.Add(Link("发送邮件", () => Process.Start(new ProcessStartInfo("mailto:help@support.example") { UseShellExecute = true })));
            }
            purchaseSheet.Children.Add(Button("返回支付", () => { paymentHelp = false; FillPurchaseSheet(); }));
            return;
        }
        if (purchaseError is not null) AddPurchaseNote(purchaseError, "Danger");
        else if (paymentQR is { } qr)
        {
            // An expired code is never shown, even when its image was already loaded.
            if (qr.Expires <= DateTimeOffset.Now) AddPurchaseNote("二维码已过期，请关闭后重新获取。", "Danger");
            else if (qrImage is not null)
                purchaseSheet.Children.Add(new System.Windows.Controls.Image { Source = qrImage, Height = 220, Stretch = Stretch.Uniform });
            else
            {
                if (qrLoadError is not null) AddPurchaseNote(qrLoadError, "Danger");
                else
                {
                    Spinner(); AddPurchaseNote("正在加载二维码…", "MutedText");
                }
                // A retry passes the current generation and no cancellation token; LoadQRImage
                // ignores the click while a load is running, and the button is disabled then too.
                var retry = Button("重新加载二维码", () => _ = LoadQRImage(qr, purchaseGeneration));
                retry.IsEnabled = !qrLoading;
                purchaseSheet.Children.Add(retry);
            }
            AddPurchaseNote(WebCopy.Get(purchaseMethod == PaymentMethod.Wechat ? "pay_wechat_mobile" : "alipay_scan"), "MutedText");
        }
        else if (paymentOpened) { Spinner(); AddPurchaseNote("支付网页已在大窗口中打开，完成支付后点击下方按钮。", "MutedText"); }
        else if (paymentAbandoned) AddPurchaseNote("支付网页已关闭，支付结果请以账户记录为准。", "MutedText");
        else { Spinner(); AddPurchaseNote("正在打开支付页面…", "MutedText"); }
        // Every non-help state ends with the paid-and-refresh button and the help link.
        var done = Button("已支付，刷新套餐", VerifyPurchaseReturn, true);
        done.Margin = new Thickness(0, 20, 0, 8); purchaseSheet.Children.Add(done);
        purchaseSheet.Children.Add(Link("无法支付", () => { paymentHelp = true; FillPurchaseSheet(); }));
    }

    /// <summary>
    /// Opens the hosted payment page in an owned window with a WebView2 host.
    /// </summary>
    private async Task OpenPaymentWindow(Uri entry, int epoch)
    {
        // The browser and window are kept in fields so ClosePurchase can close and dispose them.
        var browser = new PaymentBrowser();
        paymentBrowser = browser;
        var progress = new ProgressBar { IsIndeterminate = true, Height = 3 };
        progress.SetResourceReference(Control.ForegroundProperty, "Accent");
        var stack = new DockPanel();
        DockPanel.SetDock(progress, Dock.Top);
        stack.Children.Add(progress);
        stack.Children.Add(browser.View);
        var window = new Window { Owner = this, Title = purchaseTitle, Width = 1050, Height = 760,
            MinWidth = 900, MinHeight = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = stack };
        window.SetResourceReference(BackgroundProperty, "PageBackground");
        paymentWindow = window;
        browser.LoadingChanged += loading => progress.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        // A window closed by the user marks the current purchase as abandoned; after ClosePurchase
        // has run, the epoch or null lease check leaves the shared state alone.
        window.Closed += (_, _) =>
        {
            // The WebView2 host is disposed whenever its window closes.
            browser.Dispose();
            if (purchaseGeneration != epoch || purchaseLease is null) return;
            paymentWindow = null; paymentBrowser = null; paymentOpened = false; paymentAbandoned = true; FillPurchaseSheet();
        };
        window.Show();
        // The browser reports payment completion through VerifyPurchaseReturn and errors through
        // the callback below, which ignores errors of a purchase no longer current.
        var completed = await browser.Open(entry, api.BrowserCookies(), VerifyPurchaseReturn, error =>
        {
            if (purchaseGeneration != epoch || purchaseLease is null) return;
            purchaseError = error.Message; SupportReport.Record("notice", error.ToString()); FillPurchaseSheet();
        });
        // If the page did not open, the window is closed, but only while it is still this
        // purchase's window.
        if (!completed && purchaseGeneration == epoch && paymentWindow == window) window.Close();
        if (purchaseGeneration == epoch && purchaseLease is not null)
        {
            // The sheet only says the page is open if it opened and was not closed by the user
            // while it loaded.
            paymentOpened = completed && !paymentAbandoned; FillPurchaseSheet();
        }
    }

    private async Task LoadQRImage(PaymentQRCode qr, int epoch, CancellationToken cancellation = default)
    {
        // Only one download runs at a time; clearing the earlier error and redrawing shows the
        // spinner.
        if (qrLoading) return;
        qrLoading = true; qrLoadError = null; FillPurchaseSheet();
        // The QR image URL is downloaded to a fresh temporary file and decoded;
        // the file is deleted as soon as decoding finishes.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".png");
        try
        {
            await api.Download(qr.ImageUrl.ToString(), file, cancellation);
            // Nothing is stored if the purchase changed or the code expired during the download;
            // the finally block still deletes the file.
            if (purchaseGeneration != epoch || purchaseLease is null || qr.Expires <= DateTimeOffset.Now) return;
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file into memory during EndInit, so the file can be deleted
            // right after, and Freeze makes the image immutable.
            image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(file);
            image.EndInit(); image.Freeze();
            qrImage = image;
        }
        catch (Exception error)
        {
            // Errors from a cancelled or superseded load are dropped rather than shown or logged.
            if (purchaseGeneration == epoch && purchaseLease is not null && !cancellation.IsCancellationRequested)
            {
                qrLoadError = error.Message; SupportReport.Record("notice", error.ToString());
            }
        }
        finally
        {
            if (File.Exists(file)) File.Delete(file);
            // A superseded load leaves qrLoading alone, because ClosePurchase has already cleared
            // it for the new purchase.
            if (purchaseGeneration == epoch)
            {
                qrLoading = false; FillPurchaseSheet();
            }
        }
    }

    /// <summary>
    /// The user returning is the only confirmation there is, so this closes the purchase
    /// and refreshes the account page.
    /// </summary>
    private void VerifyPurchaseReturn()
    {
        // Ignored once the purchase is closed, so a late callback from the browser does nothing.
        if (purchaseLease is null) return;
        ClosePurchase(); Overlay.Visibility = Visibility.Collapsed;
        page = "account"; Render(); Sync();
    }

    /// <summary>
    /// Abandons the purchase in progress: invalidates its work, closes the payment browser,
    /// clears the sheet state and releases the lease.
    /// </summary>
    private void ClosePurchase()
    {
        // A new generation makes completions of the old purchase no-ops.
        purchaseGeneration++;
        // The work source is read before it is cleared so the lease rule at the end can tell
        // whether work was still running.
        var work = purchaseWork; work?.Cancel(); purchaseWork = null;
        expiration?.Cancel(); expiration?.Dispose(); expiration = null;
        paymentWindow?.Close(); paymentWindow = null;
        paymentBrowser?.Dispose(); paymentBrowser = null;
        // The overlay is hidden only while it is still showing this sheet, so another modal in the
        // same overlay is left open.
        if (purchaseSheet is not null && ModalBody.Children.Contains(purchaseSheet))
            Overlay.Visibility = Visibility.Collapsed;
        purchaseSheet = null; paymentQR = null; qrImage = null; qrLoading = false;
        purchaseError = qrLoadError = null; paymentOpened = paymentAbandoned = paymentHelp = false;
        // Without running purchase work nothing else ends the lease, so it ends here.
        if (work is null && purchaseLease is { } lease) sessionGate.EndOperation(lease);
        purchaseLease = null;
    }

    /// <summary>A row's delete: the history page deletes the record, the home list drops the task.</summary>
    private void RemoveHomeTask(ImageTask task)
    {
        // On the history page the row's record is deleted; elsewhere the task only leaves the home
        // list.
        if (page == "history") DeleteHistory([task]);
        else RemoveHomeTasks([task.Id]);
    }

    /// <summary>Shows the saved file in Explorer.</summary>
    private void Reveal(ImageTask task)
    {
        // The path is quoted so Explorer reads a path with spaces or commas as one argument to
        // /select.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{task.Saved}\"") { UseShellExecute = true }); }
        catch (Exception error) { Error(error); }
    }

    /// <summary>Opens the history with these records selected, so they can be checked there.</summary>
    private void ChooseRecords(List<ImageTask> tasks)
    {
        // Replaces any earlier selection instead of adding to it.
        selected.Clear();
        selected.UnionWith(tasks.Select(task => task.Id));
        Navigate("history");
    }

    /// <summary>Notes a user action in the support log, so a report shows what came before an error.</summary>
    private static void MarkAction(string action) => SupportReport.Record("action", action);

    /// <summary>
    /// Removes tasks from the home list. Work that cannot be recovered becomes a durable
    /// cancellation before it leaves either queue, so a crash cannot bring selected work back.
    /// </summary>
    private void RemoveHomeTasks(List<string> ids)
    {
        // Duplicate ids collapse in the set, and ids not in the home list are ignored.
        var removing = ids.ToHashSet();
        // Each task's previous home flag, state and error are saved so a failed save can restore
        // them all.
        var changed = library.Home.Where(t => removing.Contains(t.Id))
            .Select(t => (task: t, wasHome: t.InHome, state: t.State, error: t.Error)).ToList();
        var cancelled = new HashSet<string>();
        foreach (var (task, _, _, _) in changed)
        {
            task.InHome = false;
            // Only local tasks that are waiting or processing become cancelled; other tasks just
            // leave the home list.
            if (task.Local && task.State is TaskState.Waiting or TaskState.Processing)
            {
                task.State = TaskState.Cancelled; task.Error = null;
                cancelled.Add(task.Id);
            }
        }
        // Cancellations are written to disk before anything leaves the in-memory queue or a run is
        // stopped, so a crash after this point cannot bring the work back.
        try { library.Save(); }
        catch (Exception error)
        {
            foreach (var (task, wasHome, state, taskError) in changed)
            {
                task.InHome = wasHome; task.State = state; task.Error = taskError;
            }
            Error(error);
            return;
        }
        // The queue is rebuilt without the cancelled ids, keeping the order of the rest: removing
        // B from A, B, C leaves A, C.
        var kept = queue.Where(id => !cancelled.Contains(id)).ToList();
        queue.Clear(); foreach (var id in kept) queue.Enqueue(id);
        // Running local jobs are stopped only after the save, through their cancellation sources.
        foreach (var id in cancelled)
            if (localRuns.TryGetValue(id, out var run)) run.Cancellation.Cancel();
        RefreshTasks();
    }
}
