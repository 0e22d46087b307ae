/*
 * Builds the engine folder as dataRoot\Engine\ followed by the bundled manifest version, rereading
 * engine.json on each call.
 */
namespace Brivizo;

public static class EnginePaths
{
    public static string Directory(string dataRoot) =>
        Path.Combine(dataRoot, "Engine", EngineManifest.Bundled().Version);
}
