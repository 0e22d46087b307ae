/*
 * Saves the last-used task settings as last-task-settings.json and validates both parts on load
 * and before each save.
 */
using System.IO;
using System.Text.Json;

namespace Brivizo;

/// <summary>每张图和共享的上次放大参数。/> Per-image and shared last-used process settings.</summary>
public record TaskSettings(Parameters Parameters, OutputSettings Output) {
    public static TaskSettings Load(string root, TaskSettings fallback) {
        var path = Path.Combine(root, "last-task-settings.json");
        // A missing file returns the fallback, but a file holding JSON null throws instead.
        if (!File.Exists(path)) return fallback;
        var loaded = JsonSerializer.Deserialize<TaskSettings>(File.ReadAllText(path))
                     ?? throw new InvalidDataException("上次设置无效");
        loaded.Parameters.Validate(); loaded.Output.Validate();
        return loaded;
    }
    public static void Migrate(string root, TaskSettings legacy) {
        // Writes the legacy settings only when no saved file exists.
        if (!File.Exists(Path.Combine(root, "last-task-settings.json"))) legacy.Save(root);
    }
    public void Save(string root) {
        Parameters.Validate(); Output.Validate(); Directory.CreateDirectory(root);
        var path = Path.Combine(root, "last-task-settings.json");
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this));
        // Writing to .tmp first and then moving it over the target keeps a failed write from
        // truncating the saved file.
        File.Move(temporary, path, true);
    }

    /// <summary>免费账户的放大倍数上限。/> Caps the scale for free accounts.</summary>
    public TaskSettings Allowed(bool paid) => !paid && Parameters.Scale is 8 or 16 ? this with { Parameters = Parameters with { Scale = 4 } } : this;
}
