using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DravoLor
{
    public partial class MainWindow
    {
        private Window? _themePopup;
        private ConPtyHost? _conpty;
        private bool _terminalHtmlLoaded;
        private bool _terminalWvInitialized;

        private static readonly string TerminalCmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        private static readonly string TerminalPwsh = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        /// <summary>Filen som håller terminalens standardtema (ett tema-id).</summary>
        private static string TerminalThemeFile => Path.Combine(DravoLorDataDir("Terminal"), "theme.txt");

        /// <summary>
        /// Visar terminalvyn. Första gången läses det sparade standardtemat innan sidan och skalet startas.
        /// </summary>
        private void OpenTerminal()
        {
            if (!_terminalWvInitialized)
            {
                try
                {
                    if (File.Exists(TerminalThemeFile))
                        _currentThemeId = File.ReadAllText(TerminalThemeFile).Trim();
                }
                catch { }
            }
            ShowFeatureView(TerminalView);
            _ = EnsureTerminalReadyAsync();
        }

        /// <summary>
        /// Byter terminalens färgtema (ett av de fem i temapanelen); okänt id ger Normal Black.
        /// Innan sidan laddats sparas bara valet, som NavigationCompleted sedan applicerar.
        /// </summary>
        private void ApplyTheme(string id)
        {
            _currentThemeId = id;
            if (!_terminalHtmlLoaded) return;
            var (background, foreground) = id switch
            {
                "hacker_green" => ("#000000", "#00FF41"),
                "hacker_orange" => ("#000000", "#FF8C00"),
                "hacker_blue" => ("#000000", "#00BFFF"),
                "grey" => ("#2B2B2B", "#D4D4D4"),
                _ => ("#000000", "#F2F2F2"),
            };
            var msg = JsonSerializer.Serialize(new
            {
                type = "setTheme",
                theme = new { background, foreground, cursor = foreground, selectionBackground = "#3A4A6A" }
            });
            try { TerminalWebView.CoreWebView2?.PostWebMessageAsJson(msg); } catch { }
        }

        /// <summary>Sparar aktuellt tema så att terminalen startar med det nästa gång.</summary>
        private void SaveDefaultTheme()
        {
            try { File.WriteAllText(TerminalThemeFile, _currentThemeId); } catch { }
        }

        /// <summary>
        /// Opens the desktop terminal's shell settings.
        /// </summary>
        private void TerminalSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenDesktopTerminalShellSettings();
        }
    }
}
