using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

using UglyToad.PdfPig;

namespace DravoLor
{
    public partial class MainWindow
    {

        /// <summary>
        /// Shows the built-in welcome page. Any WebView2 error is ignored.
        /// </summary>
        private void InitializeTranslatorWebView()
        {
            // Attributes use single quotes so this verbatim string needs no doubled double quotes.
            var welcomeHtml = @"<html><body style='background-color:#0A1426;color:#CCCCDD;font-family:Segoe UI, sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;margin:0;'>
                <div style='text-align:center;'>
                    <h1 style='color:#FFFFFF;'>🚀 DravoLor Browser</h1>
                    <p>Enter a URL in the top box to surf the web.</p>
                </div>
            </body></html>";
            try
            {
                // The page is inline HTML, so nothing is fetched. A failure leaves the view blank
                // without any message.
                TranslatorWebView.NavigateToString(welcomeHtml);
            }
            catch
            {
            }
        }
    }
}
