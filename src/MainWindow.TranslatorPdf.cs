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
using System.Windows.Media.Imaging;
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
        /// <summary>Antal sidor i den öppna PDF-filen.</summary>
        private int _pdfPageCount;
        /// <summary>Sant när webbläsarens WebView2 har börjat startas.</summary>
        private bool _translatorWvInitialized;

        /// <summary>Upplösningen PDF-sidan ritas i; bildens pixlar / (dpi/72) ger PDF-punkter.</summary>
        private const int PdfRenderDpi = 150;
        /// <summary>Faktorn ett klick på zoom-knapparna ändrar zoomen med.</summary>
        private const double PdfZoomStep = 1.25;

        /// <summary>
        /// Sidskript: ett klick på ett ord skickar {"type":"word","word":…} till appen, som översätter ordet.
        /// </summary>
        private const string WordClickInjectionScript = """
            (function () {
              if (window.__dravoWordClick) return;
              window.__dravoWordClick = true;
              var letter = /[\p{L}\p{N}'-]/u;
              document.addEventListener('click', function (e) {
                var r = document.caretRangeFromPoint && document.caretRangeFromPoint(e.clientX, e.clientY);
                if (!r || r.startContainer.nodeType !== 3) return;
                var text = r.startContainer.textContent, s = r.startOffset, t = r.startOffset;
                while (s > 0 && letter.test(text[s - 1])) s--;
                while (t < text.length && letter.test(text[t])) t++;
                var word = text.substring(s, t);
                if (word) window.chrome.webview.postMessage({ type: 'word', word: word });
              }, true);
            })();
            """;

        /// <summary>
        /// Visar översättarvyn. Första gången startas webbläsarens WebView2 och välkomstsidan visas.
        /// </summary>
        private async void OpenTranslator()
        {
            ShowFeatureView(TranslatorView);
            if (_translatorWvInitialized) return;
            _translatorWvInitialized = true;
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null, DravoLorDataDir("TranslatorWebView"));
                await TranslatorWebView.EnsureCoreWebView2Async(env);
                InitializeTranslatorWebView();
            }
            catch (Exception ex)
            {
                _translatorWvInitialized = false;
                WebTranslationText.Text = "WebView2-fel: " + ex.Message;
            }
        }

        /// <summary>
        /// Ritar sidan <see cref="_pdfPageIndex"/> av filen i PDF-fliken; en ny fil börjar på första sidan.
        /// Fel visas i PDF-flikens textruta.
        /// </summary>
        private async Task LoadPdfFromFileAsync(string path)
        {
            if (path != _pdfPath) _pdfPageIndex = 0;
            var index = _pdfPageIndex;
            try
            {
                var (png, heightPts, pageCount) = await Task.Run(() =>
                {
                    var bytes = File.ReadAllBytes(path);
                    using var doc = PdfDocument.Open(bytes);
                    var height = doc.GetPage(index + 1).Height;
                    using var ms = new MemoryStream();
                    PDFtoImage.Conversion.SavePng(ms, bytes, index, options: new PDFtoImage.RenderOptions(Dpi: PdfRenderDpi));
                    return (ms.ToArray(), height, doc.NumberOfPages);
                });

                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();
                image.Freeze();
                PdfPageImage.Source = image;

                _pdfPath = path;
                _pdfPageHeightPts = heightPts;
                _pdfPageCount = pageCount;
                PdfPageLabel.Text = $"Sida {index + 1} / {pageCount}";
                SetPdfExtractMode(false);
            }
            catch (Exception ex)
            {
                PdfTranslationText.Text = "Kunde inte öppna PDF: " + ex.Message;
            }
        }

        /// <summary>Byter till sidan index (från 0); utanför dokumentet händer inget.</summary>
        private async Task ChangePdfPageAsync(int index)
        {
            if (_pdfPath is null || index < 0 || index >= _pdfPageCount) return;
            _pdfPageIndex = index;
            await LoadPdfFromFileAsync(_pdfPath);
        }

        /// <summary>
        /// Som sidöversättningen, men ber AI:n sammanfatta sidans text på valt språk.
        /// </summary>
        private async Task SummarizeTranslatorWebPageAsync()
        {
            if (TranslatorWebView.CoreWebView2 == null) return;
            var providers = BuildProviderChain();
            if (providers.Count == 0)
            {
                WebTranslationText.Text = "Lägg till en AI-nyckel i AI-funktionen först (KODHJÄLP).";
                return;
            }

            _translatorCts?.Cancel();
            _translatorCts = new CancellationTokenSource();
            var ct = _translatorCts.Token;
            WebTranslationText.Text = "Hämtar sidans innehåll...";
            var sb = new System.Text.StringBuilder();
            try
            {
                var result = await TranslatorWebView.CoreWebView2.ExecuteScriptAsync(
                    "document.body ? document.body.innerText.substring(0, 12000) : ''");
                var body = JsonSerializer.Deserialize<string>(result) ?? "";
                if (string.IsNullOrWhiteSpace(body))
                {
                    WebTranslationText.Text = "Ingen text att sammanfatta hittades.";
                    return;
                }

                WebTranslationText.Text = "Sammanfattar...\n\n";
                var prompt = $"Sammanfatta följande webbsida på {_translatorLang} i några korta punkter:\n\n{body.Trim()}";
                using var client = new MultiProviderClient(providers);
                await foreach (var chunk in client.StreamAsync(prompt, ct).ConfigureAwait(true))
                {
                    sb.Append(chunk);
                    WebTranslationText.Text = sb.ToString();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                WebTranslationText.AppendText("\n\n[Fel] " + ex.Message);
            }
        }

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
