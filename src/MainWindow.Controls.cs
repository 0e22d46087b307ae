/*
 * Builds the main window's sidebar chrome, a set of small factories for themed WPF controls (text,
 * buttons, combo boxes, segmented choices, cards), and the home page. All visible strings go
 * through L.T. Colours are attached with SetResourceReference, so they follow theme resource
 * changes. SetButtonContent is the shared path every button takes: it picks a fallback icon from
 * the title, then rebuilds the content, tooltip and automation name. Home reads library.Home
 * together with the window's importing counter and appends either an empty state or a command bar
 * plus task rows to Body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brivizo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Recomputes every sidebar button from the current sidebarCollapsed and page values, replacing
    /// content and styling each time, so it can simply be called again after either value changes.
    /// </summary>
    private void LocalizeChrome()
    {
        BrandTitle.Visibility = sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
        BrandPanel.Margin = sidebarCollapsed ? new Thickness(14, 8, 0, 24) : new Thickness(10, 8, 0, 24);
        // Each tuple's key is compared with page to highlight the active entry, and it also forms
        // the automation id, for example "navigation.history".
        foreach ((Button button, string key, string title, string icon) in new[]
        {
            (HomeNav, "home", "图片放大", "home"),
            (HistoryNav, "history", "放大记录", "history"),
            (PriceNav, "price", "套餐购买", "card"),
            (AccountNav, "account", "账户信息", "person"),
            (SettingsNav, "settings", "设置", "gear"),
        })
        {
            SetButtonContent(button, title, icon, sidebarCollapsed);
            button.HorizontalContentAlignment = sidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            // A resource reference is used instead of a brush instance, so the highlight colour
            // updates when the theme dictionaries change.
            button.SetResourceReference(BackgroundProperty, page == key ? "SelectionBackground" : "SidebarBackground");
            button.FontWeight = page == key ? FontWeights.SemiBold : FontWeights.Normal;
            AutomationProperties.SetAutomationId(button, "navigation." + key);
        }
        // The toggle is always icon-only, so its title reaches the user only as the tooltip and
        // automation name.
        SetButtonContent(SidebarToggle, sidebarCollapsed ? "展开侧边栏" : "收起侧边栏", "sidebar", true);
        AutomationProperties.SetAutomationId(SidebarToggle, "navigation.sidebar");
        HistoryLoginText.Text = L.T("登录后查看放大记录");
        SetButtonContent(HistoryLoginButton, "登录", "person");
        Title = "Brivizo";
    }

    /// <summary>
    /// FontSize is clamped to at least 12, so Text("x", 10) still renders at 12.
    /// </summary>
    private static TextBlock Text(string text, int size = 13, bool bold = false)
    {
        TextBlock block = new()
        {
            Text = L.T(text),
            FontSize = Math.Max(12, size),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(0, 6, 0, 6),
            TextWrapping = TextWrapping.Wrap,
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        return block;
    }

    /// <summary>
    /// A title of "×" is forced to icon-only even when iconOnly is false, and SetButtonContent maps
    /// it to the close icon.
    /// </summary>
    private static Button Button(string title, Action action, bool primary = false, string icon = null, bool iconOnly = false)
    {
        Button button = new();
        SetButtonContent(button, title, icon, iconOnly || title == "×");
        if (primary)
        {
            button.SetResourceReference(BackgroundProperty, "Accent");
            button.SetResourceReference(ForegroundProperty, "PrimaryText");
        }
        // The action runs on every click, with no guard against repeated clicks.
        button.Click += (_, _) => action();
        return button;
    }

    private static Button IconButton(string title, string icon, Action action)
    {
        Button button = Button(title, action, false, icon, true);
        // Fixes the icon button to a 28×28 square, including its minimums, so that style minimums
        // cannot stretch it.
        button.Width = button.Height = button.MinWidth = button.MinHeight = 28;
        button.Padding = new Thickness(5);
        button.BorderThickness = new Thickness(0);
        button.Background = Brushes.Transparent;
        return button;
    }

    /// <summary>
    /// Replaces the button's whole Content on every call, so re-calling it rebuilds the icon and
    /// label rather than adding to them.
    /// </summary>
    private static void SetButtonContent(Button button, string title, string icon = null, bool iconOnly = false)
    {
        // An explicit icon argument always wins, and the title lookup applies only when icon is
        // null; for example "下载" with no icon yields "download", while unknown titles get no icon.
        icon ??= title switch
        {
            "×" => "close",
            "添加图片" or "选择图片" or "重新添加" => "plus",
            "清除队列" or "删除记录" or "删除" => "trash",
            "批量下载" or "保存密码" or "下载" => "download",
            "重试" => "retry",
            "开始放大" or "放大" => "play",
            "显示" => "folder",
            "核对记录" => "history",
            "套餐购买" or "升级" => "card",
            _ => null,
        };
        string visibleTitle = L.T(title == "×" ? "关闭" : title);
        StackPanel content = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        if (icon != null)
        {
            VectorIcon graphic = new(icon, 16) { VerticalAlignment = VerticalAlignment.Center };
            // The icon and label bind to the button's own Foreground, so a primary button's
            // PrimaryText colour or a later foreground change reaches both.
            graphic.SetBinding(VectorIcon.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
            content.Children.Add(graphic);
        }
        if (!iconOnly)
        {
            // The 8-unit gap before the label is added only when an icon sits in front of it.
            TextBlock label = new() { Text = visibleTitle, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(icon == null ? 0 : 8, 0, 0, 0) };
            label.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
            content.Children.Add(label);
        }
        button.Content = content;
        // Setting null clears a tooltip left by an earlier icon-only call on the same button.
        button.ToolTip = iconOnly ? visibleTitle : null;
        AutomationProperties.SetName(button, visibleTitle);
    }

    private static StackPanel Row(params UIElement[] children)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (UIElement child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// SelectedIndex is set before the handler is attached, so the initial selection does not
    /// invoke change; the index check skips the callback when the selection is cleared to -1.
    /// </summary>
    private static ComboBox Pick(string[] items, int selected, Action<int> change, bool localize = true)
    {
        ComboBox box = new() { ItemsSource = localize ? items.Select(item => L.T(item)).ToArray() : items, SelectedIndex = selected };
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) change(box.SelectedIndex); };
        return box;
    }

    /// <summary>
    /// change returns whether to accept the new choice; on false, the previously selected segment
    /// is checked again. For example, with selected 0, the user clicks 2, change(2) returns false,
    /// buttons[0] is rechecked, and its own Checked handler exits early because restoring is true.
    /// </summary>
    private static System.Windows.Controls.Primitives.UniformGrid Segments(string[] titles, int selected, Func<int, bool> change)
    {
        System.Windows.Controls.Primitives.UniformGrid grid = new() { Rows = 1, Columns = titles.Length };
        // A fresh group name keeps each segment set mutually exclusive only within itself, even
        // when several sets share a window.
        string group = Guid.NewGuid().ToString();
        List<RadioButton> buttons = [];
        bool restoring = false;
        for (int index = 0; index < titles.Length; index++)
        {
            int choice = index;
            // The "Segment" style must exist in application resources, because FindResource throws
            // when the key is not found.
            RadioButton item = new() { Content = L.T(titles[index]), GroupName = group, IsChecked = index == selected, Style = (Style)Application.Current.FindResource("Segment") };
            item.Checked += (_, _) =>
            {
                if (restoring) return;
                // selected is a captured parameter, so it records the last accepted choice for
                // later reverts.
                if (change(choice)) selected = choice;
                else
                {
                    restoring = true;
                    buttons[selected].IsChecked = true;
                    restoring = false;
                }
            };
            buttons.Add(item);
            grid.Children.Add(item);
        }
        return grid;
    }

    private static Border Card(UIElement content, double padding = 20)
    {
        Border border = new()
        {
            Child = content,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(padding)
        };
        border.SetResourceReference(Border.BackgroundProperty, "PageBackground");
        border.SetResourceReference(Border.BorderBrushProperty, "FieldBorder");
        return border;
    }

    /// <summary>
    /// Works on a snapshot of library.Home; the empty state returns early and never shows the
    /// command bar.
    /// </summary>
    private void Home()
    {
        List<ImageTask> tasks = library.Home.ToList();
        if (tasks.Count == 0)
        {
            VectorIcon illustration = new("photos", 88) { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 24) };
            illustration.SetResourceReference(VectorIcon.ForegroundProperty, "MutedText");
            Button addEmpty = Button("添加图片", Choose, true, "plus"); // First-time users see the only useful action directly under illustration.
            AutomationProperties.SetAutomationId(addEmpty, "home.import");
            StackPanel empty = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            empty.Children.Add(illustration);
            empty.Children.Add(addEmpty);
            if (importing > 0) empty.Children.Add(ImportProgress());
            Border emptyFill = new() { Child = empty, Background = Brushes.Transparent };
            // Binding the height to the scroll viewer's viewport makes the empty state fill the
            // visible area, so its centred content sits mid-screen.
            emptyFill.SetBinding(FrameworkElement.HeightProperty, new System.Windows.Data.Binding("ViewportHeight") { Source = PageScroll });
            Body.Children.Add(emptyFill);
            return;
        }
        DockPanel commands = new() { Margin = new Thickness(0, 0, 0, 16) };
        Button add = Button("选择图片", Choose, true, "plus");
        DockPanel.SetDock(add, Dock.Right);
        commands.Children.Add(add);
        // The lambda re-reads library.Home when clicked, so it removes whatever is queued at that
        // moment rather than this snapshot.
        StackPanel leftCommands = Row(Button("清除队列", () => RemoveHomeTasks(library.Home.Select(task => task.Id).ToList()), false, "trash"));
        // Only Complete tasks are offered for batch download; with three of them, the label ends
        // in "（3 张）".
        List<ImageTask> downloadable = tasks.Where(task => task.State == TaskState.Complete).ToList();
        if (downloadable.Count > 0)
        {
            Button batch = BatchDownloadButton("home", $"{WebCopy.Get("batch_download")}（{downloadable.Count} 张）", downloadable);
            batch.SetResourceReference(ForegroundProperty, "SuccessText");
            leftCommands.Children.Add(batch);
        }
        commands.Children.Add(leftCommands);
        Body.Children.Add(commands);
        // The import indicator is placed above the task rows while importing is positive.
        if (importing > 0) Body.Children.Add(ImportProgress());
        foreach (ImageTask task in tasks) Body.Children.Add(TaskRow(task, false));
    }

    private UIElement ImportProgress()
    {
        ProgressBar bar = new() { IsIndeterminate = true, Width = 80, Height = 4, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        return Row(bar, Caption(L.T("添加图片") + "…", "MutedText"));
    }

    private string ParameterLine(ImageTask task)
    {
        OutputSettings settings = library.OutputFor(task);
        // The noise labels are indexed by Noise + 1, so Noise values -1 to 3 map to "none" through
        // "highest".
        string[] noises = [WebCopy.Get("none"), WebCopy.Get("low"), WebCopy.Get("mid"), WebCopy.Get("high"), WebCopy.Get("highest")];
        // An unrecognised format code falls back to the localized "默认".
        string format = settings.Format switch { "webp" => "WebP", "jpg" => "JPG", "png" => "PNG", _ => L.T("默认") };
        // For example, style "art", Noise 1, format "png" and Dpi300 give the art label, 降噪 with
        // "mid", "PNG" and "300 DPI", joined by " · ".
        List<string> fields = [L.T(task.Parameters.Style == "art" ? "卡通 / 插画" : "照片"), L.T("降噪 {0}", L.T(noises[task.Parameters.Noise + 1])), format];
        if (settings.Dpi300) fields.Add("300 DPI");
        return string.Join(" · ", fields);
    }

    /// <summary>
    /// Makes a single-line caption that trims with an ellipsis and puts the full localized text in
    /// the tooltip; bold captions use size 13, others 12, and color names a resource key.
    /// </summary>
    private static TextBlock Caption(string title, string color = "MutedText", bool bold = false)
    {
        TextBlock label = Text(title, bold ? 13 : 12, bold);
        label.Margin = new Thickness(0, 3, 0, 3);
        label.TextWrapping = TextWrapping.NoWrap;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.ToolTip = label.Text;
        label.SetResourceReference(TextBlock.ForegroundProperty, color);
        return label;
    }
}
