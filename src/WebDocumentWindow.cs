/*
 * Shows a web page in an owned window and lets the user save it as a PDF. The constructor builds a
 * top bar with a download button, an indeterminate progress strip and the browser view, then wires
 * browser events. Loading disables the button, DocumentReady enables it, and a print request from
 * the page goes to the same save path. The page opens with the given cookies once the window has
 * loaded, and a failed open closes the window. The closed and saving flags guard the asynchronous
 * save against re-entry and against touching the window after it closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Brivizo;

public sealed class WebDocumentWindow : Window
{
  private readonly PaymentBrowser browser = new();
  private readonly Button download;
  private readonly Action<Exception> error;
  /// <summary>
  /// closed becomes true once the window has closed and is never reset; saving is true only while a
  /// PDF write is awaited.
  /// </summary>
  private bool closed, saving;

  public WebDocumentWindow(Window owner, string title, Uri url, List<API.SavedCookie> cookies,
    Action<Exception> onError)
  {
    Owner = owner;
    Title = title;
    Width = 1040;
    Height = 760;
    MinWidth = 720;
    MinHeight = 520;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    FontFamily = new FontFamily("Segoe UI");
    FontSize = 13;
    UseLayoutRounding = true;
    // Resource references, unlike one-time lookups, follow later changes to these theme resources.
    SetResourceReference(BackgroundProperty, "PageBackground");
    SetResourceReference(ForegroundProperty, "TextColor");
    error = onError;
    DockPanel root = new();
    DockPanel bar = new() { Height = 46, LastChildFill = false };
    bar.SetResourceReference(BackgroundProperty, "SidebarBackground");
    StackPanel content = new() { Orientation = Orientation.Horizontal };
    content.Children.Add(new VectorIcon("download"));
    content.Children.Add(new TextBlock
    {
      Text = L.T("下载 PDF"),
      Margin = new Thickness(8, 0, 0, 0),
      VerticalAlignment = VerticalAlignment.Center
    });
    // Starts disabled, so nothing can be saved before the first DocumentReady.
    download = new() { Content = content, IsEnabled = false, MinWidth = 112, Height = 32 };
    download.Margin = new Thickness(0, 0, 14, 0);
    download.VerticalAlignment = VerticalAlignment.Center;
    download.Click += (_, _) => SavePDF();
    AutomationProperties.SetName(download, L.T("下载 PDF"));
    DockPanel.SetDock(download, Dock.Right);
    bar.Children.Add(download);
    Border border = new() { Child = bar, BorderThickness = new Thickness(0, 0, 0, 1) };
    border.SetResourceReference(Border.BorderBrushProperty, "FieldBorder");
    DockPanel.SetDock(border, Dock.Top);
    root.Children.Add(border);
    ProgressBar progress = new() { IsIndeterminate = true, Height = 3 };
    progress.SetResourceReference(ForegroundProperty, "Accent");
    DockPanel.SetDock(progress, Dock.Top);
    root.Children.Add(progress);
    root.Children.Add(browser.View);
    Content = root;
    browser.LoadingChanged += loading =>
    {
      progress.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
      // Each new load disables the button again until DocumentReady fires, so a page that is still
      // loading can't be saved.
      if (loading) download.IsEnabled = false;
    };
    browser.DocumentReady += () => download.IsEnabled = true;
    // BeginInvoke queues SavePDF on the dispatcher, so it runs later on the UI thread and not
    // inside the browser's event handler.
    browser.PrintRequested += () => Dispatcher.BeginInvoke(SavePDF);
    Loaded += async (_, _) =>
    {
      // If Open reports failure, the window closes itself, unless the user has already closed it.
      if (!await browser.Open(url, cookies, () => { }, onError, true) && !closed) Close();
    };
    Closed += (_, _) =>
    {
      // The flag is set before disposing, so a pending save or open sees the window as gone.
      closed = true;
      browser.Dispose();
    };
  }

  private async void SavePDF()
  {
    // Returns if the window is gone, a save is already running, or no document is ready.
    if (closed || saving || !download.IsEnabled) return;
    SaveFileDialog dialog = new()
    {
      FileName = L.T("购买收据.pdf"),
      Filter = "PDF|*.pdf",
      DefaultExt = ".pdf",
      OverwritePrompt = true
    };
    // ShowDialog returns false or null when the user cancels, and nothing changes.
    if (dialog.ShowDialog(this) != true) return;
    // Both are set before the await, so a second click or print request during the write stops at
    // the guard.
    saving = true;
    download.IsEnabled = false;
    try
    {
      // A false result becomes an IOException, so it reaches the error callback the same way a
      // thrown failure does.
      if (!await browser.SavePdf(dialog.FileName)) throw new IOException("无法保存收据 PDF");
    }
    catch (Exception ex) { if (!closed) error(ex); }
    finally
    {
      saving = false;
      if (!closed) download.IsEnabled = true;
    }
  }
}
