/*
 * Factory helpers that build the window's controls in code: text blocks, buttons with optional
 * vector icons, horizontal rows, grid rows, combo boxes, segmented radio groups and cards. Labels
 * go through L.T, and colours are set by dynamic resource key, so a theme switch also reaches
 * controls that already exist. Button hands its content to SetButtonContent. That method picks an
 * icon for known titles and binds the icon and text colour to the button's Foreground, so
 * recolouring the button later recolours both. Segments tracks its own selected index, so it can
 * undo a choice the callback rejects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Brivizo;

public partial class MainWindow
{
    static TextBlock Text(string text, int size = 13, bool bold = false)
    {
        // The font size is clamped to at least 12. The text is localized here, so callers pass
        // untranslated keys.
        TextBlock block = new() { Text = L.T(text), FontSize = Math.Max(12, size), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 6, 0, 6), TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        return block;
    }

    static Button Button(string title, Action action, bool primary = false, string? icon = null, bool iconOnly = false)
    {
        Button button = new();
        // A title of "×" always renders icon-only, using the close label as its tooltip and
        // automation name.
        SetButtonContent(button, title, icon, iconOnly || title == "×");
        if (primary)
        {
            button.SetResourceReference(Control.BackgroundProperty, "Accent");
            button.SetResourceReference(Control.ForegroundProperty, "PrimaryText");
        }
        button.Click += (_, _) => action();
        return button;
    }

    static Button IconButton(string title, string icon, Action action)
    {
        Button button = Button(title, action, icon: icon, iconOnly: true);
        button.Width = button.Height = button.MinWidth = button.MinHeight = 28;
        button.Padding = new Thickness(5);
        button.BorderThickness = new Thickness(0);
        button.Background = Brushes.Transparent;
        return button;
    }

    static void SetButtonContent(Button button, string title, string? icon = null, bool iconOnly = false)
    {
        // An explicit icon wins. Otherwise the untranslated title chooses one, and unknown titles
        // get no icon.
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
            _ => null
        };
        string label = L.T(title == "×" ? "关闭" : title);
        StackPanel content = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        if (icon is not null)
        {
            VectorIcon glyph = new(icon, 16) { VerticalAlignment = VerticalAlignment.Center };
            // The binding makes the icon follow the button's Foreground, including a primary
            // button's resource colour or a colour set later.
            glyph.SetBinding(VectorIcon.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
            content.Children.Add(glyph);
        }
        if (!iconOnly)
        {
            var text = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(icon is null ? 0 : 8, 0, 0, 0)
            };
            text.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
            content.Children.Add(text);
        }
        button.Content = content;
        // Icon-only buttons get the label as a tooltip because no text is visible; the automation
        // name is set in both cases.
        button.ToolTip = iconOnly ? label : null;
        AutomationProperties.SetName(button, label);
    }

    static StackPanel Row(params UIElement[] children)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>Adds one row to a grid and fills its columns left to right.</summary>
    static void Row(Grid grid, UIElement[] cells)
    {
        // Each call appends an Auto-height row, and cell i goes into column i of that new last
        // row.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int column = 0; column < cells.Length; column++)
        {
            Grid.SetRow(cells[column], grid.RowDefinitions.Count - 1);
            Grid.SetColumn(cells[column], column);
            grid.Children.Add(cells[column]);
        }
    }

    static ComboBox Pick(string[] items, int selected, Action<int> change, bool localize = true)
    {
        // With localize false the items are shown unchanged.
        ComboBox box = new() { ItemsSource = localize ? items.Select(item => L.T(item)).ToArray() : items, SelectedIndex = selected };
        // The handler is attached after the initial SelectedIndex is set, so building the box does
        // not call change. An index of -1 is ignored.
        box.SelectionChanged += delegate { if (box.SelectedIndex >= 0) change(box.SelectedIndex); };
        return box;
    }

    static UniformGrid Segments(string[] titles, int selected, Func<int, bool> change)
    {
        UniformGrid grid = new() { Rows = 1, Columns = titles.Length };
        // A fresh group name for each call keeps these radio buttons from unchecking buttons in
        // any other segment group.
        string group = Guid.NewGuid().ToString();
        // Checked 处理器自身可能触发重绘并重建这些按钮；通过按钮捕获的选项下标判断来源。
        List<RadioButton> buttons = [];
        // This flag keeps the handler from reacting to the Checked event that its own revert
        // raises.
        bool restoring = false;
        for (int index = 0; index < titles.Length; index++)
        {
            // The copy gives each handler its own index, because all iterations share the one loop
            // variable.
            int choice = index;
            RadioButton button = new()
            {
                Content = L.T(titles[index]),
                GroupName = group,
                IsChecked = index == selected,
                Style = (Style)Application.Current.FindResource("Segment")
            };
            button.Checked += delegate
            {
                if (restoring) return;
                // change decides whether to accept. Accepting moves the captured selected index,
                // so a later revert returns to this choice.
                if (change(choice)) selected = choice;
                else
                {
                    restoring = true;
                    // Checking the previous button unchecks the rejected one through the shared
                    // group. For example, with 0 selected, picking 2 when change(2) returns false
                    // checks button 0 again.
                    buttons[selected].IsChecked = true;
                    restoring = false;
                }
            };
            buttons.Add(button);
            grid.Children.Add(button);
        }
        return grid;
    }

    static Border Card(UIElement content, double padding = 20)
    {
        Border border = new()
        {
            Child = content,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(padding)
        };
        // The card's background and border colours come from the theme resources.
        border.SetResourceReference(Border.BackgroundProperty, "PageBackground");
        border.SetResourceReference(Border.BorderBrushProperty, "FieldBorder");
        return border;
    }
}
