using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DravoLor
{
    public partial class MainWindow : Window
    {
        #region snippet_MxLearning
        /// <summary>
        /// Background priority lets pending render and input work run before WebView2 starts.
        /// InitChessAsync is not awaited.
        /// </summary>
        private void InitializeChessWebView()
        {
            // Load Chess after a short delay so UI renders first
            Dispatcher.InvokeAsync(() => { _ = InitChessAsync(); },
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Each game gets its own WebView2 user-data folder. Startup failures show a message box
        /// instead of propagating.
        /// </summary>
        private async Task InitChessAsync()
        {
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null,
                    DravoLorDataDir("ChessWebView"));
                await ChessWebView.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Chess failed to start: " + ex.Message,
                    "Chess Error", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Monopol uses the same deferred pattern as Chess, with a separate data folder.
        /// </summary>
        private void InitializeMonopolWebView()
        {
            Dispatcher.InvokeAsync(() => { _ = InitMonopolAsync(); },
                DispatcherPriority.Background);
        }

        private async Task InitMonopolAsync()
        {
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null,
                    DravoLorDataDir("MonopolWebView"));
                await MonopolWebView.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Monopol failed to start: " + ex.Message,
                    "Monopol Error", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
        #endregion
    }

    /// <summary>
    /// En träff i funktionssökningen: rubrik, undertext, sökord och vad som öppnas.
    /// </summary>
    internal sealed record SearchEntry(string Title, string Subtitle, string[] Keywords, Action Activate);
}
