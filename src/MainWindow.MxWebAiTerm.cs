using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using Microsoft.Win32;

using UglyToad.PdfPig;

namespace DravoLor
{
    public partial class MainWindow
    {
        private System.Windows.Controls.Button? _summaryTranslateBtn;

        private void InitializeTerminalWebView()
        {
            SwitchDesktopTerminalModeDirect();
        }

        /// <summary>
        /// The terminal runner is kept running while the view is left.
        /// </summary>
        private void TerminalBackButton_Click(object sender, RoutedEventArgs e)
        {
            TerminalRunner.EnsureRunning();
            BackToMain();
        }

        private void TerminalShellCmdButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchDesktopTerminalModeDirect();
        }

        /// <summary>
        /// Stop, wait 300 ms, switch to PowerShell, wait 500 ms, reload. StopAsync is not awaited,
        /// so these delays are the only spacing.
        /// </summary>
        private void TerminalShellPwshButton_Click(object sender, RoutedEventArgs e)
        {
            _ = TerminalRunner.StopAsync();
            // Continuations run on the thread pool and need Dispatcher.Invoke.
            _ = Task.Delay(300).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    TerminalRunner.SwitchToPowerShell();
                    _ = Task.Delay(500).ContinueWith(__ => Dispatcher.Invoke(() => ReloadTerminalWebView()));
                });
            });
        }

        /// <summary>
        /// The stop is not awaited before the reload.
        /// </summary>
        private void TerminalRestartButton_Click(object sender, RoutedEventArgs e)
        {
            StopDesktopTerminalAsync();
            ReloadTerminalWebView();
        }
    }
}
