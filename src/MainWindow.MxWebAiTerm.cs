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

        /// <summary>
        /// The terminal runner is kept running while the view is left.
        /// </summary>
        private void TerminalBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }
    }
}
