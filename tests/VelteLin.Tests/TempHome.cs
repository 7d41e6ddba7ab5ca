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
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(Path, ".config"));
    }
}
