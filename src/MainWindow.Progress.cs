/*
 * Estimates and shows progress for image tasks. Cloud tasks keep a counter that goes up by one
 * each time ObserveCloudProgress sees them waiting or processing, capped at MaxEstimatedProgress.
 * Local runs derive a percentage from the time elapsed since they started. TaskProgressTrack
 * builds a thin bar with a two-part template and fills it once. It registers active tasks in
 * taskProgressRows, and RefreshTaskProgress later re-applies TaskPercent to every registered bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;

namespace Brivizo;

public partial class MainWindow : Window
{
    void ObserveCloudProgress(string id, TaskState state)
    {
        // On first sighting the counter starts from InitialTaskProgress, so it stores
        // InitialTaskProgress + 1; any other state removes the entry, so a later run counts from
        // the start again.
        if (state is TaskState.Waiting or TaskState.Processing)
                cloudTaskProgress[id] = Math.Min(MaxEstimatedProgress, cloudTaskProgress.GetValueOrDefault(id, InitialTaskProgress) + 1);
        else cloudTaskProgress.Remove(id);
    }
    int? TaskPercent(ImageTask task, bool includeComplete)
    {
        // 100 is returned only when the caller asks for it; otherwise a completed task falls
        // through to null.
        if (task.State == TaskState.Complete && includeComplete) return 100;
        // A cloud task without a ServerId is skipped here and ends with null.
        if (!task.Local && task.ServerId is not null && task.State is TaskState.Waiting or TaskState.Processing) return cloudTaskProgress.GetValueOrDefault(task.Id, InitialTaskProgress);
        if (task.Local && task.State == TaskState.Processing && localRuns.TryGetValue(task.Id, out var run))
        {
            double seconds = (Environment.TickCount64 - run.Started) / 1000.0;
            // The curve 92·s/(s+45) rises fast, then flattens and never reaches 92. For example,
            // after 45 s it adds 46 and after 135 s it adds 69.
            return InitialTaskProgress + (int)(92 * seconds / (seconds + 45));
        }
        return null;
    }
    static ControlTemplate CreateTaskProgressTemplate()
    {
        FrameworkElementFactory root = new(typeof(Grid));
        // ProgressBar looks up the parts PART_Track and PART_Indicator and sets the indicator's
        // width from Value; the left alignment makes it grow from the left edge.
        FrameworkElementFactory track = new(typeof(Border), "PART_Track");
        track.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        FrameworkElementFactory indicator = new(typeof(Border), "PART_Indicator");
        indicator.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        indicator.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        root.AppendChild(track); root.AppendChild(indicator);
        return new ControlTemplate(typeof(ProgressBar)) { VisualTree = root };
    }
    /// <summary>
    /// The default state gives no overlay text. A queued or running task with an estimated ready
    /// time shows the minutes left, rounded up and never below 1; for example, 90 seconds left
    /// reads as 2 minutes. Any other case shows the localized title.
    /// </summary>
    static string TaskOverlayText(ImageTask task)
        => task.State == default ? null :
            task.State is TaskState.Waiting or TaskState.Processing && task.EstimatedReadyAt is { } ready ? L.T("约 {0} 分钟", Math.Max(1, Math.Ceiling((ready - DateTimeOffset.UtcNow).TotalMinutes)).ToString("N0", Localization.Culture)) : L.T(task.Title);
    void UpdateTaskProgress(ImageTask task, ProgressBar bar, TextBlock overlay)
    {
        // A task with no estimate shows an empty bar.
        int value = TaskPercent(task, true) ?? 0;
        bar.Value = value;
        // Values from 1 to 99 are marked as approximate, and 0 gets no tooltip.
        bar.ToolTip = value == 100 ? "100%" : value > 0 ? $"≈{value}%" : null;
        AutomationProperties.SetName(bar, L.T(value == 100 ? "已完成" : "预估进度"));
        // The text is written only when it differs; a null overlay text leaves the previous text
        // in place.
        if (overlay is not null && TaskOverlayText(task) is { } overlayText && overlay.Text != overlayText) overlay.Text = overlayText;
    }
    ProgressBar TaskProgressTrack(ImageTask task, TextBlock overlay)
    {
        ProgressBar bar = new() { Maximum = 100, Height = 5, Template = taskProgressTemplate };
        bar.SetResourceReference(Control.ForegroundProperty, "UpgradeFill");
        bar.SetResourceReference(Control.BackgroundProperty, "FieldBorder");
        UpdateTaskProgress(task, bar, overlay);
        // Only tasks active when the bar is built are registered, so inactive ones keep the value
        // set above.
        if (task.Active) taskProgressRows.Add((task, bar, overlay));
        return bar;
    }
    void RefreshTaskProgress()
    {
        foreach (var (task, bar, overlay) in taskProgressRows) UpdateTaskProgress(task, bar, overlay);
    }
    static string FileSizeText(long bytes)
    {
        // Picks the largest binary unit that does not exceed the size. For example, 1,572,864
        // bytes reaches 1 MiB and shows as 1.5 MB, while 1023 bytes stays in B.
        var unit = bytes >= 1L << 40 ? (1L << 40, "TB") : bytes >= 1L << 30 ? (1L << 30, "GB") :
            bytes >= 1L << 20 ? (1L << 20, "MB") : bytes >= 1L << 10 ? (1L << 10, "KB") : (1L, "B");
        // The "0.##" format keeps at most two decimals and drops trailing zeros.
        return (bytes / (double)unit.Item1).ToString("0.##", Localization.Culture) + " " + unit.Item2;
    }
    /// <summary>
    /// The size is shown only when the remote result size is known.
    /// </summary>
    static string TaskDownloadCaption(ImageTask task) => task.RemoteResultBytes is { } size ? $"{L.T("下载")} ({FileSizeText(size)})" : L.T("下载");
}
