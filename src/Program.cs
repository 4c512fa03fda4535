/*
 * Entry point: runs Velopack's startup hook, creates the WPF App with an update manager whose
 * source is App.PublicTunnelUrl, runs the UI loop, and returns the App's exit code.
 */
using System;
using System.Text;
using Velopack;
using Velopack.Sources;

namespace DravoLor
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;

            // Runs before the App is created, so Velopack can handle its install and update hooks
            // first.
            VelopackApp.Build().Run();

            var updateManager = new UpdateManager(new SimpleWebSource(App.PublicTunnelUrl));
            var app = new App
            {
                ExitCode = 0,
                Updates = updateManager
            };
            app.InitializeComponent();
            app.Run();

            return app.ExitCode;
        }
    }
}
