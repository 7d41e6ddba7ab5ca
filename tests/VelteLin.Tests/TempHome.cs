using System.Runtime.CompilerServices;

namespace VelteLin.Tests;

/// <summary>Points HOME (and so the per-user settings, tokens and logs) at a fresh temporary
/// folder before any test runs.</summary>
internal static class TempHome
{
    public static string Path { get; } = Directory.CreateTempSubdirectory("veltelin-home-").FullName;

    [ModuleInitializer]
    internal static void Apply()
    {
        Environment.SetEnvironmentVariable("HOME", Path);
        // GetFolderPath answers "" for a config folder that does not exist yet, so it is made here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(System.IO.Path.Combine(Path, ".config")).FullName);
    }
}
