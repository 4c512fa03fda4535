/*
 * Shows a captured screenshot and offers four actions on its PNG bytes: save to disk, local
 * Windows OCR, AI translation of the OCR text and a free-text question to Gemini Vision. OCR
 * stores its text in _extractedText, which the translate action needs. Translate and ask share one
 * CancellationTokenSource, so starting either one cancels a stream that is still running. Closing
 * the window cancels it as well. Each handler reports progress, results and errors in OutputText
 * rather than throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DravoLor.Services;
using WpfClipboard = System.Windows.Clipboard;

namespace DravoLor;

public partial class ScreenshotResultWindow : Window
{
    /// <summary>
    /// These bytes are the single source for saving, OCR and the vision request. The preview bitmap
    /// is only displayed.
    /// </summary>
    private readonly byte[] _pngBytes;
    private string _extractedText = "";
    /// <summary>
    /// This source is replaced on every translate or ask, and the previous one is cancelled first.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ScreenshotResultWindow(byte[] pngBytes, BitmapSource preview)
    {
        InitializeComponent();
        _pngBytes = pngBytes;
        CapturedImage.Source = preview;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png",
            Title = "Spara skärmklipp",
            FileName = $"skarmklipp_{DateTime.Now:yyyyMMdd_HHmmss}.png"
        };
        // ShowDialog returns bool?, so both false and null count as cancelled.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllBytes(dlg.FileName, _pngBytes);
            OutputText.Text = "Sparat: " + dlg.FileName;
        }
        catch (Exception ex) { OutputText.Text = "Kunde inte spara: " + ex.Message; }
    }

    private async void ExtractButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while OCR runs, so a second click cannot start an overlapping
        // run. The finally block always enables it again.
        ExtractButton.IsEnabled = false;
        OutputText.Text = "Extraherar text via Windows OCR...";

        try
        {
            // Prova svenska först, falla tillbaka på engelska
            string text = await LocalOcrService.RecognizeAsync(_pngBytes, "sv-SE");
            // English is tried only when the Swedish result is empty or whitespace. An exception
            // from the first call skips the fallback and goes to the catch.
            if (string.IsNullOrWhiteSpace(text))
                text = await LocalOcrService.RecognizeAsync(_pngBytes, "en-US");

            if (!string.IsNullOrWhiteSpace(text))
            {
                // When OCR finds no text, any earlier _extractedText is kept.
                _extractedText = text;
                OutputText.Text = text;
                TranslateButton.IsEnabled = true;
            }
            else
            {
                OutputText.Text = "Lokal OCR hittade ingen text. Prova 'Fråga om bilden' med en specifik fråga istället.";
            }
        }
        catch (Exception ex)
        {
            OutputText.Text = "OCR-fel: " + ex.Message;
        }
        finally
        {
            ExtractButton.IsEnabled = true;
        }
    }

    private async void TranslateButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_extractedText))
        {
            OutputText.Text = "Ingen text att översätta. Klicka 'Extrahera text' först.";
            return;
        }

        var chain = MainWindow.BuildProviderChainStatic();
        // An empty chain means no provider key is configured, so nothing is sent.
        if (chain.Count == 0) { OutputText.Text = "Lägg till en AI-nyckel i KODHJÄLP först."; return; }

        TranslateButton.IsEnabled = false;
        string prompt = $"""
            Översätt följande text till svenska. Behåll strukturen.

            --- Original ---
            {_extractedText.Trim()}

            Svara EXAKT i format:
            ORIGINAL:
            <originaltexten>

            SVENSKA:
            <översättning>
            """;

        OutputText.Text = "Översätter...\n\n";
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var sb = new StringBuilder();

        try
        {
            using var client = new MultiProviderClient(chain);
            await foreach (var delta in client.StreamAsync(prompt, ct))
            {
                sb.Append(delta);
                // The whole accumulated text is written on every delta, so the box always shows
                // the complete partial answer.
                OutputText.Text = sb.ToString();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { OutputText.AppendText("\n\n[Fel] " + ex.Message); }
        finally { TranslateButton.IsEnabled = true; }
    }

    private void QuestionInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter sends the question directly. Handled stops the key from being processed
            // further.
            AskButton_Click(sender, new RoutedEventArgs());
        }
    }

    private async void AskButton_Click(object sender, RoutedEventArgs e)
    {
        var question = (QuestionInput.Text ?? "").Trim();
        if (string.IsNullOrEmpty(question))
        {
            OutputText.Text = "Skriv en fråga först.";
            return;
        }

        // Vision always goes to Gemini, whatever other providers are configured.
        string? apiKey = ApiKeyStore.Get(ApiKeyStore.ProviderGemini);
        if (string.IsNullOrEmpty(apiKey))
        {
            OutputText.Text = "Bild-Q&A kräver en Gemini-nyckel — lägg till i KODHJÄLP.";
            return;
        }

        AskButton.IsEnabled = false;
        OutputText.Text = "Skickar bild + fråga till Gemini Vision...\n\n";
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var sb = new StringBuilder();

        try
        {
            await foreach (var delta in GeminiVisionClient.AskImageAsync(apiKey!, _pngBytes, "image/png", question, ct))
            {
                sb.Append(delta);
                OutputText.Text = sb.ToString();
            }
            // A stream that ends with no deltas and no error shows a fixed message instead of the
            // status line.
            if (sb.Length == 0) OutputText.Text = "Inget svar.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { OutputText.AppendText("\n\n[Fel] " + ex.Message); }
        finally { AskButton.IsEnabled = true; }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancelling here stops any stream that is still writing to this window's controls.
        _cts?.Cancel();
        base.OnClosed(e);
    }
}
