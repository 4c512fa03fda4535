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
}
