/*
 * Mutable, JSON-serialized record of one image job: its source, size, parameters, output settings,
 * lifecycle state, error and result locations. Two computed views, Active and Title, are excluded
 * from serialization.
 */
using System.Text.Json.Serialization;

namespace Brivizo;

public class ImageTask {
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public int Width { get; set; } public int Height { get; set; }
    public long Bytes { get; set; }
    public Parameters Parameters { get; set; } = new Parameters(2, "photo", 0);
    public OutputSettings? Output { get; set; }
    public bool Local { get; set; } = true;
    public TaskState State { get; set; }
    public string? ServerId { get; set; }
    public string? Result { get; set; }
    public string? RemoteResult { get; set; }
    public string? Saved { get; set; }
    public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;
    public bool InHome { get; set; } = true;
    public bool Hidden { get; set; }
    /// <summary>
    /// Nullable so that only an explicit false keeps a task out of Library.PendingAutosaves; null
    /// counts as eligible.
    /// </summary>
    public bool? AutosaveEligible { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Active covers the five in-flight states. Library.Open uses it to find tasks left mid-run by
    /// a previous session.
    /// </summary>
    [JsonIgnore] public bool Active => State is TaskState.Submitting or TaskState.Uncertain or TaskState.Processing or TaskState.Uploading or TaskState.Waiting;
    /// <summary>
    /// Maps each state to a display label; any state not listed falls through to the default label.
    /// </summary>
    [JsonIgnore] public string Title => State switch {
        TaskState.Ready => "待处理",
        TaskState.Waiting => "等待中",
        TaskState.Uploading => "正在上传",
        TaskState.Submitting => "正在创建任务",
        TaskState.Uncertain => "待确认任务状态",
        TaskState.Processing => "正在放大",
        TaskState.Complete => "已完成",
        TaskState.Failed => "失败",
        TaskState.Interrupted => "已中断",
        _ => "已取消"
    };
}
