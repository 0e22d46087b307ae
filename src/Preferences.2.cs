/*
 * User settings serialized inside Library. The initializers here apply to new libraries and to any
 * property missing from a loaded file.
 */
using System.Text.Json.Serialization;

namespace Brivizo;

public class Preferences {
    public string Appearance { get; set; } = "system";
    public string Language { get; set; } = Localization.DefaultLanguage;
    public string Mode { get; set; } = "online";
    public string Format { get; set; } = "original";
    public int Quality { get; set; } = 90;
    public int OfflineParallelism { get; set; } = 2;
    /// <summary>
    /// Clamps the stored value to 1..10, so 0 reads as 1 and 16 reads as 10.
    /// </summary>
    [JsonIgnore] public int OfflineParallelismValue => Math.Clamp(OfflineParallelism, 1, 10);
    public Parameters Last { get; set; } = new Parameters(2, "photo", 0);
    public FileCollisionPolicy CollisionPolicy { get; set; }
    public bool PreserveOriginalFilename { get; set; }
    /// <summary>
    /// When set, Library uses it in place of Format and Quality as the default output settings.
    /// </summary>
    public OutputSettings? LastOutput { get; set; }
    /// <summary>
    /// Library.Open turns this off when Output is blank.
    /// </summary>
    public bool Autosave { get; set; }
    public string? Output { get; set; }
    public bool US { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public string? SkippedUpdate { get; set; }
    public double? LastUpdateCheck { get; set; }
}
