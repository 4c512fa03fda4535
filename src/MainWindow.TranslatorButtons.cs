using System;
using System.Collections.Generic;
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
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DravoLor
{
    public partial class MainWindow
    {
        /// <summary>Skottbubblan som ritas på spelplanen.</summary>
        private System.Windows.Shapes.Ellipse? _flyingBubble;

        private void TranslatorBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }

        /// <summary>
        /// These handlers request only the neighbouring page or a 0.1 zoom step. The tasks are not
        /// awaited, so a second click can start before the first completes.
        /// </summary>
        private void PdfOpenButton_Click(object sender, RoutedEventArgs e) => _ = OpenPdfFileAsync();
        private void PdfPrevButton_Click(object sender, RoutedEventArgs e) => _ = ChangePdfPageAsync(_pdfPageIndex - 1);
        private void PdfNextButton_Click(object sender, RoutedEventArgs e) => _ = ChangePdfPageAsync(_pdfPageIndex + 1);

        private void WebUrlInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the Go handler with null arguments; WebGoButton_Click reads neither.
            if (e.Key == Key.Enter) WebGoButton_Click(null!, null!);
        }

        private void WebGoButton_Click(object sender, RoutedEventArgs e)
        {
            var url = WebUrlInput?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(url)) return;
            NavigateBrowser(url);
        }

        /// <summary>
        /// The summarise and translate tasks are started and not awaited.
        /// </summary>
        private void WebSummarizeButton_Click(object sender, RoutedEventArgs e)
        {
            _ = SummarizeTranslatorWebPageAsync();
        }

        /// <summary>
        /// Every game back button returns through the same BackToMain path.
        /// </summary>
        private void GamesBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }

        private void ChessBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }

        private void MonopolBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }

        private void BubbleBackButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }
    }
}
