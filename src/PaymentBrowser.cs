/*
 * Hosts a WebView2 payment session inside a WPF Grid, using a temp user-data folder that belongs
 * to this instance alone and is removed on Dispose or when the browser process exits. Open creates
 * the environment, copies filtered cookies, calls Configure to attach handlers, then navigates.
 * Popups are stacked in _views, and only the newest one is visible. Every handler compares the
 * epoch captured at Open with _generation, so events arriving after Dispose are ignored. Open
 * succeeds at most once per instance.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using static Brivizo.API;
namespace Brivizo;
/// <summary>承载交易平台页面与 brivizo 回跳，并为每个会话隔离 Cookie。</summary>
public sealed class PaymentBrowser : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each instance its own folder, so sessions do not share cookies or
    /// cache.
    /// </summary>
    private readonly string _directory;
    private readonly Grid _view = new() { MinHeight = 320 };
    /// <summary>
    /// Stack of views: the first is the entry page, later ones are popups, and the last is shown.
    /// Events from views no longer in this list are ignored.
    /// </summary>
    private readonly List<WebView2> _views = [];
    /// <summary>
    /// Views whose latest navigation completed successfully. A view is removed when a new
    /// navigation starts, and SavePdf and popup closing consult this set.
    /// </summary>
    private readonly HashSet<WebView2> _readyViews = [];
    private CoreWebView2Environment? _environment;
    /// <summary>
    /// _receipt turns on print routing and turns off return detection and the single-order-entry
    /// rule. _orderEntered allows one order-entry navigation per session.
    /// </summary>
    private bool _closed, _opened, _orderEntered, _receipt;
    /// <summary>
    /// Only Dispose increments this, which makes every handler's captured epoch stale.
    /// </summary>
    private int _generation;
    private Action _returned = () => { };
    private Action<Exception> _error = _ => { };
    public PaymentBrowser() => _directory = Path.Combine(Path.GetTempPath(), "Brivizo-payment-" + Guid.NewGuid());
    public Grid View => _view;
    public event Action<bool>? LoadingChanged;
    public event Action? DocumentReady;
    public event Action? PrintRequested;
    /// <summary>
    /// Returns false without effect once opened or disposed. Returns true after navigation to entry
    /// is issued. Earlier failures go to onError while the session is live.
    /// </summary>
    public async Task<bool> Open(Uri entry, List<SavedCookie> cookies, Action onReturn, Action<Exception> onError, bool document = false)
    {
        if (_opened || _closed) return false;
        _opened = true; _receipt = document; _returned = onReturn; _error = onError;
        int epoch = _generation; LoadingChanged?.Invoke(true);
        try
        {
            string runtime = Path.Combine(AppContext.BaseDirectory, "WebView2Runtime");
            // A bundled runtime folder beside the executable is used when present. Otherwise null
            // selects the installed runtime.
            _environment = await CoreWebView2Environment.CreateAsync(Directory.Exists(runtime) ? runtime : null, _directory);
            _environment.BrowserProcessExited += (_, _) => Cleanup();
            // Dispose may have run during the await. In that case the new data folder is removed
            // and nothing is shown.
            if (_closed || _generation != epoch) { Cleanup(); return false; }
            WebView2 browser = new();
            _views.Add(browser); _view.Children.Add(browser);
            await browser.EnsureCoreWebView2Async(_environment);
            if (_closed || _generation != epoch) return false;
            // Only Secure cookies whose Domain exactly equals one of the two hosts are copied, so
            // dotted or subdomain cookies are skipped. Each is added as Secure and HttpOnly.
            foreach (SavedCookie cookie in cookies.Where(cookie => cookie.Secure && new[] { "brivizo.com", "brivizo.jpghd.com" }.Contains(cookie.Domain)))
            {
                var manager = browser.CoreWebView2.CookieManager;
                CoreWebView2Cookie value = manager.CreateCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path);
                value.IsSecure = true; value.IsHttpOnly = true;
                // A cookie whose Expires is DateTime.MinValue is added without an expiry.
                if (cookie.Expires != DateTime.MinValue) value.Expires = cookie.Expires.ToUniversalTime();
                manager.AddOrUpdateCookie(value);
            }
            await Configure(browser, epoch);
            if (_closed || _generation != epoch) return false;
            browser.CoreWebView2.Navigate(entry.ToString());
            return true;
        }
        catch (Exception ex)
        {
            if (!_closed && _generation == epoch)
            {
                LoadingChanged?.Invoke(false);
                _error(new IOException("内置支付浏览器不可用，请确认 WebView2 组件已就绪。" + ex.Message, ex));
            }
            return false;
        }
    }
    /// <summary>
    /// Wires one view, either the entry view or a popup. The epoch ties every handler to the
    /// session that created it.
    /// </summary>
    private async Task Configure(WebView2 browser, int epoch)
    {
        var core = browser.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        if (_receipt)
        {
            // In receipt mode, window.print posts a message instead of printing. The visible view
            // turns that message into PrintRequested.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("window.print=function(){window.chrome.webview.postMessage('brivizo-print');};");
            core.WebMessageReceived += (_, args) =>
            {
                if (!_closed && _generation == epoch && browser.Visibility == Visibility.Visible && _views.Contains(browser) && args.WebMessageAsJson == "\"brivizo-print\"")
                    PrintRequested?.Invoke();
            };
        }
        core.NavigationStarting += (_, args) =>
        {
            if (_closed || _generation != epoch || !_views.Contains(browser)) { args.Cancel = true; return; }
            if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? target) || !PaymentNavigation.CanNavigate(target))
            { args.Cancel = true; _error(new IOException("支付页面地址无法在应用内打开")); return; }
            // Example: the first navigation to /bill sets _orderEntered, and a later navigation to
            // /stripe_order is then cancelled and reported.
            if (!_receipt && PaymentNavigation.IsOrderEntry(target))
            { if (_orderEntered) { args.Cancel = true; _error(new IOException("订单入口已打开，请先核对购买记录")); return; } _orderEntered = true; }
            // A view stops counting as ready until its new navigation completes. LoadingChanged
            // fires only for the visible view.
            _readyViews.Remove(browser);
            if (browser.Visibility == Visibility.Visible) LoadingChanged?.Invoke(true);
        };
        core.NavigationCompleted += (_, args) =>
        {
            if (_closed || _generation != epoch || !_views.Contains(browser)) return;
            if (browser.Visibility == Visibility.Visible) LoadingChanged?.Invoke(false);
            if (!args.IsSuccess) { _error(new IOException("支付页面加载失败：" + args.WebErrorStatus)); return; }
            _readyViews.Add(browser);
            if (browser.Visibility == Visibility.Visible) DocumentReady?.Invoke();
            // The return is judged on core.Source, the page actually reached. The callback is
            // queued on the dispatcher and checked again before it runs.
            if (!_receipt && Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? landed) && PaymentNavigation.IsTrustedReturn(landed))
                _view.Dispatcher.BeginInvoke(() => { if (!_closed && _generation == epoch) _returned(); });
        };
        core.DownloadStarting += (_, args) =>
        {
            if (_closed || _generation != epoch) { args.Cancel = true; return; }
            // The deferral holds the download while the UI-thread dialog sets a path or cancels,
            // and finally completes it on every path.
            var defer = args.GetDeferral();
            _view.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (_closed || _generation != epoch) { args.Cancel = true; return; }
                    var dialog = new Microsoft.Win32.SaveFileDialog { FileName = Path.GetFileName(args.ResultFilePath), OverwritePrompt = true };
                    if (dialog.ShowDialog(Window.GetWindow(_view)) == true) { args.ResultFilePath = dialog.FileName; args.Handled = true; }
                    else args.Cancel = true;
                }
                finally { defer.Complete(); }
            });
        };
        core.WindowCloseRequested += (_, _) => _view.Dispatcher.BeginInvoke(() =>
        {
            if (_closed || _generation != epoch || !_views.Contains(browser)) return;
            // Closing the only remaining view closes the hosting window.
            if (_views.Count == 1) { Window.GetWindow(_view)?.Close(); return; }
            _views.Remove(browser); _readyViews.Remove(browser); _view.Children.Remove(browser); browser.Dispose();
            // The view below on the stack is shown again, and loading state and DocumentReady
            // follow whether it had finished loading.
            WebView2 current = _views[^1]; current.Visibility = Visibility.Visible;
            bool ready = _readyViews.Contains(current); LoadingChanged?.Invoke(!ready);
            if (ready) DocumentReady?.Invoke();
        });
        core.NewWindowRequested += async (_, args) =>
        {
            var defer = args.GetDeferral();
            // Handled is set first, so a rejected URL returns without opening any window.
            args.Handled = true;
            try
            {
                if (_closed || _generation != epoch || !Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? target) || !PaymentNavigation.CanNavigate(target)) return;
                WebView2 popup = new();
                _views.Add(popup); _view.Children.Add(popup);
                await popup.EnsureCoreWebView2Async(_environment);
                if (_closed || _generation != epoch) return;
                await Configure(popup, epoch);
                if (_closed || _generation != epoch) return;
                // The popup is fully configured before it is given to the request, and the other
                // views are then hidden.
                foreach (WebView2 view in _views.Where(view => !ReferenceEquals(view, popup))) view.Visibility = Visibility.Collapsed;
                args.NewWindow = popup.CoreWebView2;
                LoadingChanged?.Invoke(true);
            }
            catch (Exception ex) { if (!_closed && _generation == epoch) _error(ex); }
            finally { defer.Complete(); }
        };
    }
    /// <summary>只保存已由当前支付 WebView 加载的回执文档。</summary>
    public async Task<bool> SavePdf(string destination)
    {
        // Prints only the topmost visible view, and only after its navigation succeeded.
        WebView2? view = _views.LastOrDefault(view => view.Visibility == Visibility.Visible);
        if (view is null || !_readyViews.Contains(view)) throw new IOException("无法保存收据 PDF");
        return await view.CoreWebView2.PrintToPdfAsync(destination);
    }
    public void Dispose()
    {
        if (_closed) return;
        // Callbacks are reset below as well, so queued dispatcher work cannot reach the caller.
        _closed = true; _generation++;
        foreach (WebView2 view in _views) view.Dispose();
        _views.Clear(); _readyViews.Clear(); _view.Children.Clear();
        _returned = () => { }; _error = _ => { }; LoadingChanged = null; DocumentReady = null; PrintRequested = null;
        Cleanup();
    }
    private void Cleanup()
    {
        try { if (Directory.Exists(_directory)) Directory.Delete(_directory, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
