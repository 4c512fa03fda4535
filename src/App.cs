using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Velopack;
using Velopack.Sources;

namespace DravoLor
{
    public partial class App : Application
    {
        internal const string PublicTunnelUrl = "https://updates.example/";
        const string InternalNasUrl  = "http://100.127.30.34:8080/";
        private static Mutex? _singleInstanceMutex;

        /// <summary>
        /// Processens slutkod, som Program.Main returnerar när appen stängs.
        /// </summary>
        public int ExitCode { get; set; }

        /// <summary>
        /// Velopack-uppdateraren som Program skapar för den stabila kanalen.
        /// </summary>
        public UpdateManager? Updates { get; set; }

        /// <summary>
        /// Prod and beta both look in the same "DravoLor" folder, so one flag file switches both to
        /// the internal server.
        /// </summary>
        static string InternalFlagPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DravoLor", "internal-updates.flag");

        /// <summary>
        /// Detekterar om appen körs från en beta-installation (beräknas dynamiskt per anrop).
        /// Styr bl.a. vilken uppdateringskanal som används.
        /// </summary>
        public static bool IsBetaBuild =>
            System.AppDomain.CurrentDomain.BaseDirectory
                .Contains("CynenoBeta", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True när appen startades med argumentet <c>--background</c>.
        /// </summary>
        public static bool StartedInBackground { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // VelopackApp körs först — den hanterar install/update/uninstall-hookar.
            VelopackApp.Build().Run();

            // Stoppa andra instanser av SAMMA appvariant (prod: "DravoLor", beta: "CYNENO
            // BETA") — prod och beta kan köras samtidigt.
            bool firstInstance;
            var mutexName = IsBetaBuild ? "CYNENO BETA.SingleInstance.Mutex" : "DravoLor.SingleInstance.Mutex";
            _singleInstanceMutex = new Mutex(true, mutexName, out firstInstance);
            // Returning before base.OnStartup keeps the Startup event from being raised in a
            // second instance.
            if (!firstInstance) { Shutdown(); return; }

            // Null args count as not background, and the argument is matched case-insensitively.
            StartedInBackground = e.Args?.Contains(BackgroundNotifierService.BackgroundArg, StringComparer.OrdinalIgnoreCase) == true;
            base.OnStartup(e);
            // Fire-and-forget on a pool thread so startup never waits on the network. Failures are
            // swallowed inside the method.
            _ = Task.Run(CheckForUpdatesAsync);
        }

        static async Task CheckForUpdatesAsync()
        {
            try
            {
                // Only the existence of the flag file matters, and its content is never read. Beta
                // builds trim any trailing slash before appending "beta/", so both bases end up
                // with exactly one slash before it.
                var baseUrl = File.Exists(InternalFlagPath) ? InternalNasUrl : PublicTunnelUrl;
                if (IsBetaBuild) baseUrl = baseUrl.TrimEnd('/') + "/beta/";
                var source = new SimpleWebSource(baseUrl, null, 30);
                var mgr = new UpdateManager(source);
                // A copy not installed through Velopack has nothing to update, so the check ends
                // quietly.
                if (!mgr.IsInstalled) return;
                var update = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
                if (update is null) return;
                await mgr.DownloadUpdatesAsync(update).ConfigureAwait(false);
                mgr.ApplyUpdatesAndRestart(update);
                // Om processen fortfarande lever — stäng ner appen.
                Current?.Dispatcher.Invoke(() => Current.Shutdown());
            }
            catch { /* oinstallerad/otillgänglig server — starta tyst vidare */ }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // ReleaseMutex throws when this thread does not own the mutex, as in an instance that
            // was not first. The catch lets exit continue.
            try { _singleInstanceMutex?.ReleaseMutex(); _singleInstanceMutex?.Dispose(); } catch { }
            base.OnExit(e);
        }
    }
}
