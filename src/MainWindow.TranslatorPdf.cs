using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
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
        private CancellationTokenSource? _translatorCts;
        /// <summary>Den öppna PDF-filen; null innan någon laddats.</summary>
        private string? _pdfPath;
        private int _pdfPageIndex;
        /// <summary>Sidans höjd i PDF-punkter, för att räkna om bildkoordinater.</summary>
        private double _pdfPageHeightPts;
        private bool _pdfExtractMode;
        private Point? _pdfExtractStart;

        /// <summary>
        /// The filter accepts only .pdf. Cancelling the dialog loads nothing.
        /// </summary>
        private async Task OpenPdfFileAsync()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf" };
            if (dlg.ShowDialog() == true)
                await LoadPdfFromFileAsync(dlg.FileName);
        }
    }
}
