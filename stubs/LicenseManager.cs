// Stands in for the licence server that MainWindow.KodHjalpTerminal.cs (RefreshLicenseAsync) asks for
// the licence state and the used trial runs per app. It always refuses: no licence, no trials.
// Compiled into the app (src/DravoLor.csproj links it); it calls no server.
namespace DravoLor;

/// <summary>Licensläget som licensservern svarar med.</summary>
internal enum LicenseState { Unlicensed, Trial }

/// <summary>Licensservern: svarar alltid olicensierad, utan provkörningar.</summary>
internal static class LicenseManager
{
    /// <summary>Licensläget och använda provkörningar per app (här alltid olicensierad och tom).</summary>
    public static Task<(LicenseState state, Dictionary<string, int> trials)> GetLicenseMetaAsync() =>
        Task.FromResult((LicenseState.Unlicensed, new Dictionary<string, int>()));
}
