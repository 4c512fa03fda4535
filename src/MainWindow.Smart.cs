using System.Diagnostics.CodeAnalysis;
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

        /// <summary>
        /// Opens the desktop terminal's shell settings.
        /// </summary>
        private void TerminalSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenDesktopTerminalShellSettings();
        }
    }
}
