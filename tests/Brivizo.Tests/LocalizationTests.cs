using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brivizo.Tests;

// The language is process-wide, so these tests run alone and put it back afterwards.
[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
public class LocalizationCollection { }

[Collection(nameof(LocalizationTests))]
public class LocalizationTests : IDisposable
{
    readonly string language = Localization.Current;

    public void Dispose() => Localization.SetLanguage(language);

    [Fact]
    public void EnglishComesFromTheCatalogBesideTheProgram()
    {
        Localization.SetLanguage("en");
        Assert.Equal("Settings", L.T("设置"));
        Assert.Equal("1,234 images", L.T("{0} 张图片", "1,234"));
        // Text formatted before translation is matched against the templates, longest first.
        Assert.Equal("5 images left this period", L.T("当前周期剩余 5 张"));
        Assert.Equal("Download (3)", L.T("下载：3 张"));
        // A captured part is looked up as a whole string, then matched against the templates again.
        Assert.Equal("Saving failed: The image isn't finished yet.", L.T("保存失败：图片尚未完成"));
        Assert.Equal("Sync didn't complete: The operation didn't complete: quota", L.T("同步未完成：" + "操作未完成：quota"));
        // Unknown text and text with no Chinese come back unchanged.
        Assert.Equal("未知的文字", L.T("未知的文字"));
        Assert.Equal("3 × 2", L.T("3 × 2"));
        // A language with no entry of its own falls back to English.
        Localization.SetLanguage("de");
        Assert.Equal("Offline engine", L.T("本机引擎"));
    }

    [Fact]
    public void ChineseReturnsTheSourceWithItsPlaceholdersFilled()
    {
        Localization.SetLanguage("zh");
        Assert.Equal("设置", L.T("设置"));
        Assert.Equal("3 张图片", Localization.T("{0} 张图片", 3));
    }

    [Fact]
    public void CodesAreNormalized()
    {
        Assert.Equal("jp", Localization.Normalize(" JA "));
        Assert.Equal("tw", Localization.Normalize("TW"));
        Assert.Equal(Localization.DefaultLanguage, Localization.Normalize("xx"));
        Localization.SetLanguage("ja");
        Assert.Equal("jp", Localization.Current);
        Assert.False(Localization.IsRightToLeft());
        Assert.True(Localization.IsRightToLeft("ar"));
    }

    [Fact]
    public void EveryEntryHasEnglishWithTheSourcePlaceholders()
    {
        using var catalog = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "i18n", "strings.json")));
        var strings = catalog.RootElement.GetProperty("strings").EnumerateObject().ToList();
        Assert.NotEmpty(strings);
        static string[] holes(string text) => Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order().ToArray();
        Assert.All(strings, entry =>
        {
            var english = entry.Value.GetProperty("en").GetString();
            Assert.False(string.IsNullOrWhiteSpace(english), entry.Name);
            Assert.Equal(holes(entry.Name), holes(english!));
        });
    }
}
