using System.Runtime.CompilerServices;

// The test classes share one documents folder and its {vkn}-{year} databases, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EdefterGoruntuleyici.Tests;

/// <summary>
/// Points the home, documents and application-data folders at a temporary folder before the
/// first test runs, so no test touches the user's own databases or settings.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "edefter-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // The folders must exist, or GetFolderPath answers with an empty path.
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("USERPROFILE", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.Combine(Home, "Documents"));
    }
}
