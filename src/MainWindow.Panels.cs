/*
 * Builds small WPF pieces for the main window's panels: a message row with an upgrade button that
 * opens the price page, an indeterminate import indicator, a one-line summary of a task's output
 * settings, and pill-shaped labels. Colours are set by dynamic resource key, so the pieces follow
 * theme changes without being rebuilt. Caption is shared by the chip and the import indicator, so
 * its single-line ellipsis behaviour applies to both.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Brivizo;

public partial class MainWindow
{
    DockPanel LimitUpgrade(TextBlock message)
    {
        DockPanel row = new() { HorizontalAlignment = HorizontalAlignment.Left };
        message.VerticalAlignment = VerticalAlignment.Center;
        var upgrade = new Button
        {
            Content = L.T("升级"),
            FontSize = 12,
            MinHeight = 24,
            Padding = new Thickness(8, 1, 8, 1),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        upgrade.Click += delegate { OpenPricePage(); };
        upgrade.SetResourceReference(Control.BackgroundProperty, "UpgradeFill");
        upgrade.SetResourceReference(Control.ForegroundProperty, "UpgradeText");
        upgrade.BorderThickness = new Thickness(0);
        // The button is docked right and added before the message, so the message, added last,
        // fills what is left of the DockPanel.
        DockPanel.SetDock(upgrade, Dock.Right);
        row.Children.Add(upgrade);
        row.Children.Add(message);
        return row;
    }

    UIElement ImportProgress()
    {
        ProgressBar progress = new() { IsIndeterminate = true, Width = 80, Height = 4, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        return Row(progress, Caption(L.T("添加图片") + "…", "MutedText"));
    }
    string ParameterLine(ImageTask task)
    {
        var output = library.OutputFor(task);
        // Noise starts at -1, so adding 1 maps -1 to the first label and 3 to the fifth; for
        // example, Noise 1 picks the third label, the "mid" key.
        string[] noiseLabels = [WebCopy.Get("none"), WebCopy.Get("low"), WebCopy.Get("mid"), WebCopy.Get("high"), WebCopy.Get("highest")];
        // Any format other than the three listed, including null, shows the localized default
        // label.
        var forced = output.Format switch { "webp" => "WebP", "jpg" => "JPG", "png" => "PNG", _ => L.T("默认") };
        // Only the style "art" gets the cartoon / illustration label; every other value gets the
        // photo label.
        var parts = new List<string> { L.T(task.Parameters.Style == "art" ? "卡通 / 插画" : "照片"), L.T("降噪 {0}", L.T(noiseLabels[task.Parameters.Noise + 1])), forced };
        if (output.Dpi300) parts.Add("300 DPI");
        // For example, a photo task with Noise 0, WebP output and 300 DPI joins four parts
        // separated by middle dots.
        return string.Join(" · ", parts);
    }

    static TextBlock Caption(string title, string color = "MutedText", bool bold = false)
    {
        // Bold captions are one point larger; Text also passes the title through L.T.
        var caption = Text(title, bold ? 13 : 12, bold);
        caption.Margin = new Thickness(0, 3, 0, 3);
        caption.TextWrapping = TextWrapping.NoWrap;
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip carries the full text because NoWrap with ellipsis trimming can cut it off
        // on screen.
        caption.ToolTip = caption.Text;
        caption.SetResourceReference(TextBlock.ForegroundProperty, color);
        return caption;
    }

    static Border TaskChip(string text, double maxWidth = double.PositiveInfinity, string? tip = null)
    {
        var label = Caption(text, bold: false);
        label.Margin = new Thickness(0);
        // With the default infinite width the label never trims; a finite maxWidth lets Caption's
        // ellipsis show.
        label.MaxWidth = maxWidth;
        Border border = new()
        {
            Child = label,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 5, 4),
            ToolTip = tip ?? text
        };
        border.SetResourceReference(Border.BackgroundProperty, "Tint");
        border.SetResourceReference(Border.BorderBrushProperty, "FieldBorder");
        return border;
    }
}
