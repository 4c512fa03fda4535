using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using DravoLor.ClipboardHistory;
using DravoLor.TerminalService;
using DravoLor.TerminalUI;

namespace DravoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Needs an active slide. Only the image path is stored, and the editor is redrawn.
        /// </summary>
        private void PresInsertImageButton_Click(object sender, RoutedEventArgs e)
        {
            var s = GetActiveSlide();
            if (s == null) return;

            var dlg = new OpenFileDialog
            {
                Title  = "Insert Image",
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All Files|*.*"
            };
            if (dlg.ShowDialog() != true) return;
            s.ImagePath = dlg.FileName;
            ShowSlideEditor();
        }

        /// <summary>
        /// Does nothing when there is no slide or no image set.
        /// </summary>
        private void PresRemoveImageButton_Click(object sender, RoutedEventArgs e)
        {
            var s = GetActiveSlide();
            if (s == null || string.IsNullOrEmpty(s.ImagePath)) return;
            s.ImagePath = null;
            ShowSlideEditor();
        }
    }
}
