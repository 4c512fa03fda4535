using System.Runtime.CompilerServices;

namespace DravoLor.Tests;

/// <summary>
/// Keeps the test run's LocalApplicationData and ApplicationData (XDG_DATA_HOME, XDG_CONFIG_HOME on
/// Linux) in a fresh temporary folder, before any store reads its path.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Directory.CreateTempSubdirectory("dravolor-tests-").FullName;
        // GetFolderPath returns "" for a folder that does not exist, so both are created here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
    }
}
