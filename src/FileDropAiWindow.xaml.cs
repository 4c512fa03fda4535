/*
 * Shows a window about one dropped file and lets the user ask an AI about its contents. The file
 * is read once in the constructor into text capped at MaxContentChars, and that same text is
 * attached to every prompt. The free-text question and the four quick buttons all go through
 * RunPromptAsync. It streams the answer from the shared provider chain into the output box, and a
 * newer prompt or closing the window cancels any stream still running.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using UglyToad.PdfPig;
using DravoLor.Services;

namespace DravoLor;

public partial class FileDropAiWindow : Window
{
    private readonly string _filePath;
    private readonly string _fileContent;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Limit on the extracted characters sent to the AI; longer text is cut and marked as
    /// truncated.
    /// </summary>
    private const int MaxContentChars = 80_000;

    public FileDropAiWindow(string filePath)
    {
        InitializeComponent();
        _filePath = filePath;
        _fileContent = LoadFileContent(filePath);
        var info = new FileInfo(filePath);
        FileNameLabel.Text = info.Name;
        // An empty extraction is shown as empty or binary, whatever its actual cause was.
        FileMetaLabel.Text = $"{FormatBytes(info.Length)} • {info.LastWriteTime:yyyy-MM-dd HH:mm} • {(_fileContent.Length > 0 ? _fileContent.Length + " tecken extraherade" : "tom eller binär")}";
        if (_fileContent.Length == 0)
            OutputText.Text = "Innehållet kunde inte extraheras (binär eller tom fil). Endast vissa filtyper stöds: text, kod, PDF.";
    }

    private static string LoadFileContent(string path)
    {
        try
        {
            var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? "";
            string text;
            if (ext == ".pdf")
            {
                var sb = new StringBuilder();
                using (var doc = PdfDocument.Open(path))
                {
                    foreach (var page in doc.GetPages())
                    {
                        sb.AppendLine(page.Text);
                        // Reading stops after the page that pushes the text over the limit, so a
                        // large PDF is not read to the end; the exact cut happens further down.
                        if (sb.Length > MaxContentChars) break;
                    }
                }
                text = sb.ToString();
            }
            else
            {
                text = File.ReadAllText(path);
                // A NUL character marks a binary file (an image, archive or office document),
                // which has no text to send.
                if (text.Contains('\0')) return "";
            }
            // For example, a text of 100,000 characters keeps its first 80,000 characters plus the
            // truncation marker.
            if (text.Length > MaxContentChars) text = text[..MaxContentChars] + "\n\n[...avkortat...]";
            return text;
        }
        catch
        {
            // Any read or parse failure, such as a missing file or a damaged PDF, yields an empty
            // string, which the rest of the window treats as nothing to send.
            return "";
        }
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        // For example, 1536 bytes gives 1536 / 1024.0 = 1.5, shown as 1.5 KB with one decimal.
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    private void QuestionInput_KeyDown(object sender, KeyEventArgs e)
    {
        // The modifiers must be exactly Control, so Ctrl+Shift+Enter does not send.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            AskButton_Click(sender, new RoutedEventArgs());
        }
    }

    private async void AskButton_Click(object sender, RoutedEventArgs e)
    {
        var q = (QuestionInput.Text ?? "").Trim();
        if (string.IsNullOrEmpty(q))
        {
            OutputText.Text = "Skriv en fråga först.";
            return;
        }
        await RunPromptAsync("Användarens fråga: " + q);
    }

    private async void QuickSummarize_Click(object sender, RoutedEventArgs e)
        => await RunPromptAsync("Sammanfatta filen i 5 punkter på svenska.");

    private async void QuickExplain_Click(object sender, RoutedEventArgs e)
        => await RunPromptAsync("Förklara vad filen gör/handlar om, på svenska, så enkelt som möjligt.");

    private async void QuickBugs_Click(object sender, RoutedEventArgs e)
        => await RunPromptAsync("Granska filen och peka ut potentiella buggar, säkerhetsproblem eller dåliga mönster. Svara på svenska med konkreta exempel.");

    private async void QuickTranslate_Click(object sender, RoutedEventArgs e)
        => await RunPromptAsync("Översätt hela innehållet till svenska. Behåll formatering så långt det går.");

    private async System.Threading.Tasks.Task RunPromptAsync(string instruction)
    {
        if (string.IsNullOrEmpty(_fileContent))
        {
            OutputText.Text = "Inget extraherat innehåll att skicka.";
            return;
        }
        // Använd LLM-provider-kedjan (samma som AI-panelen)
        var providers = DravoLor.MainWindow.BuildProviderChainStatic();
        if (providers.Count == 0)
        {
            OutputText.Text = "Lägg till en AI-nyckel i KODHJÄLP först.";
            return;
        }
        AskButton.IsEnabled = false;
        var prompt = instruction + "\n\n--- Filinnehåll (" + Path.GetFileName(_filePath) + ") ---\n" + _fileContent;
        OutputText.Text = "Skickar till AI...\n\n";

        // Cancels any stream still running from an earlier prompt before this one starts with its
        // own token.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var sb = new StringBuilder();
        try
        {
            using var client = new MultiProviderClient(providers);
            // ConfigureAwait(true) keeps each iteration on the UI thread, which the loop needs
            // because it writes to OutputText; the whole accumulated answer is reassigned each
            // time, replacing the sending notice.
            await foreach (var piece in client.StreamAsync(prompt, ct).ConfigureAwait(true))
            {
                sb.Append(piece);
                OutputText.Text = sb.ToString();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            OutputText.AppendText("\n\n[Fel] " + ex.Message);
        }
        finally
        {
            // Runs after success, error and cancellation alike; a stream that a newer prompt
            // cancelled leaves the button to the newer one.
            if (ct == _cts.Token) AskButton.IsEnabled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops an answer that is still streaming, so nothing keeps writing to the closed window.
        _cts?.Cancel();
        base.OnClosed(e);
    }
}
