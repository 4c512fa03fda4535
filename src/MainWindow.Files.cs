using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DravoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Double-click toggles the pin. With nothing selected, or a non-clipboard item, nothing
        /// happens.
        /// </summary>
        private void ClipboardList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ClipboardList.SelectedItem is ClipboardEntry item)
            {
                ToggleClipboardPin(item);
            }
        }

        /// <summary>
        /// Files leaves through BackToMain.
        /// </summary>
        private void FilesBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();
    }
}
