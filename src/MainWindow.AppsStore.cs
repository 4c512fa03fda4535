using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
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
        /// The app store exits via BackToMain.
        /// </summary>
        private void AppsBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();
    }

    /// <summary>
    /// Ett installerat program, läst från registrets avinstallationsnycklar.
    /// </summary>
    internal sealed class InstalledApp
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string InstallLocation { get; set; } = "";
        public string UninstallString { get; set; } = "";
        public string QuietUninstallString { get; set; } = "";
        public string DisplayIcon { get; set; } = "";
        public long Size { get; set; }
    }
}
