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


namespace DravoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Tools exits via BackToMain.
        /// </summary>
        private void ToolsBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();
    }
}
