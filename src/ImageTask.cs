/*
 * A mutable class describes one queued image. It holds source metadata, a per-task output
 * snapshot, online identifiers and result paths, and it starts with defaults at construction.
 * JSON-ignored computed properties derive from State, Local and Error whether the task is busy,
 * its status label, and whether a failure warrants an upgrade prompt.
 */
using System.Text.Json.Serialization;

namespace Brivizo;

/// <summary>桌面队列中一张图片的唯一真相来源。</summary>
public class ImageTask
{
    /// <summary>
    /// Each new instance gets a fresh GUID string; deserialization replaces it when the JSON
    /// carries an Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>显示名与输出名片段来源。</summary>
    public string Name { get; set; } = "";
    /// <summary>本机文件绝对路径；在线任务为空字符串。</summary>
    public string Source { get; set; } = "";
    /// <summary>
    /// Matches the default of Preferences.Last, so a fresh task and fresh preferences start from
    /// the same parameters.
    /// </summary>
    public Parameters Parameters { get; set; } = new Parameters(2, "photo", 0);
    public bool Local { get; set; } = true;
    public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;
    public bool InHome { get; set; } = true;
    public int Width { get; set; }
    public int Height { get; set; }
    public long Bytes { get; set; }
    /// <summary>压缩包等来源的原始条目大小；图片尺寸变化不会改写它。</summary>
    public long? ImportBytes { get; set; }
    /// <summary>本机输入首帧格式名。</summary>
    public string? SourceFormat { get; set; }
    /// <summary>任务创建时保存的输出偏好快照。</summary>
    public OutputSettings? Output { get; set; }
    /// <summary>
    /// With no initializer, a new task starts in the enum member whose value is zero.
    /// </summary>
    public TaskState State { get; set; }
    /// <summary>在线服务返回的任务查询 ID。</summary>
    public string? ServerId { get; set; }
    /// <summary>本机已下载或已保存的结果文件路径。</summary>
    public string? Result { get; set; }
    /// <summary>服务器上的结果 URL。</summary>
    public string? RemoteResult { get; set; }
    /// <summary>已保存的输出文件路径。</summary>
    public string? Saved { get; set; }
    public bool Hidden { get; set; }
    /// <summary>
    /// Nullable, so null remains distinct from an explicit false.
    /// </summary>
    public bool? AutosaveEligible { get; set; }
    /// <summary>失败时面向用户的错误文本。</summary>
    public string? Error { get; set; }
    /// <summary>在线结果的字节数。</summary>
    public long? RemoteResultBytes { get; set; }
    /// <summary>单张图自选的倍数；批量放大沿用所选配置时清空。</summary>
    public int? ChildScale { get; set; }
    /// <summary>预计完成时间。</summary>
    public DateTimeOffset? EstimatedReadyAt { get; set; }
    /// <summary>
    /// Error is compared by exact string equality with three WebCopy texts, so only an Error set to
    /// one of those strings on a failed online task shows the prompt; other failures, and all local
    /// tasks, return false.
    /// </summary>
    [JsonIgnore] public bool ShowsOnlineLimitUpgrade =>
        !Local &&
        State == TaskState.Failed &&
        (Error == WebCopy.Get("size_limit")
        || Error == WebCopy.Get("num_limit")
        || Error == WebCopy.Get("month_limit"));

    /// <summary>任一短暂步骤是队列中的 Active 状态。</summary>
    [JsonIgnore] public bool Active => State is TaskState.Uploading or TaskState.Submitting
        or TaskState.Uncertain or TaskState.Processing or TaskState.Waiting;
    /// <summary>给状态文字使用的中文标签；覆盖全部 TaskState 枚举成员。</summary>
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
