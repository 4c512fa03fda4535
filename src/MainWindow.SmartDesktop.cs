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
        /// <summary>
        /// The smart terminal leaves through the shared BackToMain.
        /// </summary>
        private void SmartTerminalBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();

        /// <summary>
        /// Has an empty body; calling it changes nothing.
        /// </summary>
        private void ReloadSmartTerminalWebView() { }

        private void SmartTerminalHelpButton_Click(object sender, RoutedEventArgs e)
        {
            ShowDesktopTerminalHelpDialog();
        }
    }
}
