/*
 * Persisted user preferences with defaults applied on construction. Some values pass through
 * JSON-ignored accessors: EffectiveHomeOrder resolves a nullable order against a boolean fallback,
 * and OfflineParallelismValue bounds the stored parallelism.
 */
using System.Text.Json.Serialization;

namespace Brivizo;

/// <summary>持久化的用户偏好。</summary>
public class Preferences
{
    /// <summary>
    /// Null means no explicit order has been chosen, which lets SortHomeBySize decide.
    /// </summary>
    public HomeQueueOrder? HomeOrder { get; set; }
    public bool SortHomeBySize { get; set; }
    /// <summary>未显式设置排序时，按旧的“按大小排序”开关推断。</summary>
    [JsonIgnore] public HomeQueueOrder EffectiveHomeOrder =>
        HomeOrder ?? (SortHomeBySize ? HomeQueueOrder.FileSize : HomeQueueOrder.Imported);
    /// <summary>
    /// Stored values are clamped to the range 1 to 10, so 0 reads as 1 and 15 reads as 10.
    /// </summary>
    [JsonIgnore] public int OfflineParallelismValue => Math.Clamp(OfflineParallelism, 1, 10);
    public FileCollisionPolicy CollisionPolicy { get; set; }
    public bool PreserveOriginalFilename { get; set; }
    public OutputSettings? LastOutput { get; set; }
    public bool Autosave { get; set; }
    public string? Output { get; set; }
    public bool US { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public string? SkippedUpdate { get; set; }
    public double? LastUpdateCheck { get; set; }
    /// <summary>
    /// Defaults to 2, which the clamp in OfflineParallelismValue leaves unchanged.
    /// </summary>
    public int OfflineParallelism { get; set; } = 2;
    public string Appearance { get; set; } = "system";
    public string Language { get; set; } = Localization.DefaultLanguage;
    public string Mode { get; set; } = "online";
    public string Format { get; set; } = "original";
    public int Quality { get; set; } = 90;
    public Parameters Last { get; set; } = new Parameters(2, "photo", 0);
}
