using System.Runtime.CompilerServices;

namespace DravoLor.Tests;

/// <summary>
/// Points LocalApplicationData and ApplicationData (XDG_DATA_HOME and XDG_CONFIG_HOME on Linux)
/// at a fresh temp folder before any test runs, so the app's stores never touch the real profile.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), "DravoLor.Tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }
}
