using System.Text.Json;

namespace Brivizo;

/// <summary>A newer release: Key is what Preferences.SkippedUpdate keeps once it was shown.</summary>
public sealed record UpdateInfo(string Key, string Version, int Build, string[] Downloads);

/// <summary>Asks the service for the newest release of a platform.</summary>
public static class UpdateChecker
{
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>The service's main origin, as API.Base.</summary>
    static readonly Uri Service = new("https://brivizo.com/");

    /// <summary>
    /// GET update?platform=…&amp;build=…, answered with {"key","version","build","downloads":[…]}.
    /// Null when the newest build is not above the running one. A handler replaces the network.
    /// </summary>
    public static async Task<UpdateInfo?> FindAsync(string platform, int build, CancellationToken cancellation, HttpMessageHandler? handler = null)
    {
        var client = handler is null ? Client : new HttpClient(handler, false);
        var uri = new Uri(Service, $"update?platform={Uri.EscapeDataString(platform)}&build={build}");
        using var response = await client.GetAsync(uri, cancellation);
        response.EnsureSuccessStatusCode();
        var info = JsonSerializer.Deserialize<UpdateInfo>(await response.Content.ReadAsStringAsync(cancellation),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("服务器响应格式无效");
        if (info.Build <= build) return null;
        // Downloads are opened by the shell, so each one must be an HTTPS address.
        if (string.IsNullOrEmpty(info.Key) || info.Downloads is not { Length: > 0 }) throw new InvalidDataException("服务器响应格式无效");
        foreach (var download in info.Downloads) API.Safe(download);
        return info;
    }
}
