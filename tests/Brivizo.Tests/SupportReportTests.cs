using System.Runtime.CompilerServices;

namespace Brivizo.Tests;

/// <summary>
/// BuildInfo.Root is fixed the first time it is read. This runs before any test, so every test
/// keeps its logs and scratch folders under a temporary data folder instead of the user's.
/// </summary>
static class DataRoot
{
    public static string Folder { get; private set; } = "";

    [ModuleInitializer]
    internal static void Redirect()
    {
        Folder = Directory.CreateTempSubdirectory("brivizo-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Folder, true); } catch (IOException) { } };
    }
}

public class SupportReportTests
{
    [Fact]
    public void TheReportHidesUserPathsAddressesSecretsAndEngineNames()
    {
        var marker = Guid.NewGuid().ToString("N");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var temp = Path.TrimEndingDirectorySeparator(Path.GetTempPath());
        SupportReport.Record("long", marker + new string('x', 5000));
        SupportReport.Record("test", $"{marker} {Path.Combine(temp, "in.png")} {Path.Combine(home, "doc.png")} https://brivizo.com/api?fid=1 " +
            $"password=hunter2, token: abc; me@example.com waifu2x-ncnn-vulkan.exe Real-ESRGAN.exe\nCookie: brivizo_sid=s3cret; x=1");
        var report = SupportReport.Collect([
            new ImageTask { Error = $"username=someone {marker}", ServerId = "f9" },
            new ImageTask { Error = $"hidden {marker}", Hidden = true }]);

        var lines = report.Split('\n');
        var line = lines.Single(l => l.Contains($"[test] {marker}"));
        Assert.EndsWith("[URL] password=[redacted], token=[redacted]; [email] engine-photo engine-art", line);
        Assert.Contains($"%TEMP%{Path.DirectorySeparatorChar}in.png", line);
        if (!home.StartsWith(temp)) Assert.Contains($"%USERPROFILE%{Path.DirectorySeparatorChar}doc.png", line);
        Assert.Equal("Cookie: [redacted]", lines[Array.IndexOf(lines, line) + 1].TrimEnd());
        Assert.DoesNotContain("s3cret", report);
        // A long message is cut at 4000 characters.
        Assert.EndsWith($"[long] {marker}{new string('x', 4000 - marker.Length)}…", lines.Single(l => l.Contains($"[long] {marker}")).TrimEnd());
        // Task errors are redacted too, and hidden tasks are left out.
        Assert.Contains($"fid=f9 username=[redacted] {marker}", report);
        Assert.DoesNotContain($"hidden {marker}", report);
    }
}
