/*
 * Checks TaskSettings persistence in a per-test temp folder. Load falls back when nothing is
 * saved, Migrate writes legacy settings only when none exist, Save and Load refuse invalid values,
 * and Allowed caps the scale for unpaid use.
 */
namespace Brivizo.Tests;

public sealed class TaskSettingsTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("brivizo-settings-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void SaveLoadAndMigrateKeepTheNewestSettings()
    {
        var fallback = new TaskSettings(new Parameters(), new OutputSettings());
        // With no saved file, Load hands back the very fallback instance.
        Assert.Same(fallback, TaskSettings.Load(root, fallback));

        var legacy = new TaskSettings(new Parameters(4, "art", 1), new OutputSettings("jpg", 80, true));
        TaskSettings.Migrate(root, legacy);
        Assert.Equal(legacy, TaskSettings.Load(root, fallback));

        var newer = new TaskSettings(new Parameters(16, "photo", -1), new OutputSettings("webp", 50));
        newer.Save(root);
        // Saved settings already exist here, so this Migrate leaves them untouched.
        TaskSettings.Migrate(root, legacy);
        Assert.Equal(newer, TaskSettings.Load(root, fallback));

        // Invalid settings are refused and leave the saved ones in place.
        Assert.Throws<InvalidDataException>(() => (newer with { Parameters = new Parameters(3) }).Save(root));
        Assert.Equal(newer, TaskSettings.Load(root, fallback));
    }

    [Theory]
    [InlineData("null")]
    [InlineData("""{"Parameters":{"Scale":2,"Style":"oil","Noise":0},"Output":{"Format":"png","Quality":90,"Dpi300":false}}""")]
    [InlineData("""{"Parameters":{"Scale":2,"Style":"photo","Noise":0},"Output":{"Format":"png","Quality":101,"Dpi300":false}}""")]
    public void LoadRefusesInvalidSettings(string json)
    {
        // The cases are JSON null, a Style of "oil" and a Quality of 101, each written to the file
        // Load reads.
        File.WriteAllText(Path.Combine(root, "last-task-settings.json"), json);
        Assert.Throws<InvalidDataException>(() => TaskSettings.Load(root, new TaskSettings(new Parameters(), new OutputSettings())));
    }

    [Theory]
    [InlineData(8, false, 4)]
    [InlineData(4, false, 4)]
    [InlineData(8, true, 8)]
    public void AllowedCapsHighScalesToFourWhenUnpaid(int scale, bool paid, int expected)
    {
        // For unpaid use, Scale 8 falls to 4 while 4 stays. Paid use keeps 8, and the other values
        // never change.
        var settings = new TaskSettings(new Parameters(scale, "art", 3), new OutputSettings("jpg", 60));
        var allowed = settings.Allowed(paid);
        Assert.Equal(settings with { Parameters = new Parameters(expected, "art", 3) }, allowed);
        // When no cap applies, Allowed returns the same instance rather than a copy.
        if (expected == scale) Assert.Same(settings, allowed);
    }
}
