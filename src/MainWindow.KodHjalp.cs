using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DravoLor
{
    public partial class MainWindow
    {
        /// <summary>Sant medan nyckelformuläret visas fast en nyckel finns (se UpdateKodHjalpView).</summary>
        private bool _kodHjalpEditMode;

        /// <summary>
        /// Edit mode and the response area are reset before leaving, so the next visit opens in the
        /// response view.
        /// </summary>
        private void BackToGlobeButton_Click(object sender, RoutedEventArgs e)
        {
            _kodHjalpEditMode = false;
            ResponseScroll.Visibility  = Visibility.Visible;
            SetupStatusText.Visibility = Visibility.Collapsed;
            BackToMain();
        }

        private void SetClearKeysLinkVisibility(Visibility visibility)
        {
            if (ClearKeysLink.Parent is UIElement host) host.Visibility = visibility;
        }

        private void EditKeysButton_Click(object sender, RoutedEventArgs e)
        {
            var groqKey = ApiKeyStore.Get(ApiKeyStore.ProviderGroq) ?? "";   // "" when none stored
            var geminiKey = ApiKeyStore.Get(ApiKeyStore.ProviderGemini) ?? "";
            // Only stored keys fill the boxes, so an empty store leaves typed text in place.
            if (groqKey.Length > 0) GroqKeyInput.Password   = groqKey;
            if (geminiKey.Length > 0) GeminiKeyInput.Password = geminiKey;
            SetClearKeysLinkVisibility((groqKey.Length > 0 || geminiKey.Length > 0) ? Visibility.Visible : Visibility.Collapsed);
            SetupErrorText.Visibility  = Visibility.Collapsed;
            // The status line shows only when at least one key is stored.
            SetupStatusText.Visibility = groqKey.Length == 0 && geminiKey.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            SetupStatusText.Text       = "Keys loaded. Edit and save, or clear all.";
            _kodHjalpEditMode          = false;
            GroqKeyInput.Focus();
        }

        private void GroqLink_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo("https://console.groq.com/keys") { UseShellExecute = true }); }
            catch { /* no browser available */ }
        }

        private void GeminiLink_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo("https://aistudio.google.com/app/apikey") { UseShellExecute = true }); }
            catch { /* no browser available */ }
        }

        private void ApiKeyInput_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyEventArgs derives from RoutedEventArgs, so it can be passed to the click handler.
            if (e.Key == Key.Enter) SaveApiKeyButton_Click(sender, e);
        }

        /// <summary>
        /// Empty keys leave their stored values untouched. When a Groq key is given, only Groq is
        /// verified; Gemini is verified only when Groq is empty.
        /// </summary>
        private async void SaveApiKeyButton_Click(object sender, RoutedEventArgs e)
        {
            var groqKey   = (GroqKeyInput.Password   ?? "").Trim();
            var geminiKey = (GeminiKeyInput.Password ?? "").Trim();

            if (groqKey.Length == 0 && geminiKey.Length == 0)
            {
                SetupErrorText.Visibility = Visibility.Visible;
                SetupErrorText.Text       = "Enter at least one key.";
                return;
            }

            if (groqKey.Length > 0)   ApiKeyStore.Save(ApiKeyStore.ProviderGroq,   groqKey);
            if (geminiKey.Length > 0) ApiKeyStore.Save(ApiKeyStore.ProviderGemini, geminiKey);

            SetClearKeysLinkVisibility(Visibility.Visible);
            SetupErrorText.Visibility = Visibility.Collapsed;

            // Verify stored Groq key if present
            if (groqKey.Length > 0)
            {
                SetupStatusText.Visibility = Visibility.Visible;
                SetupStatusText.Text       = "Verifying Groq…";
                try
                {
                    using var hc = new HttpClient();
                    hc.DefaultRequestHeaders.Add("Authorization", $"Bearer {groqKey}");
                    var groqBase = (Environment.GetEnvironmentVariable("DRAVOLOR_GROQ_URL") ?? "https://api.groq.com").TrimEnd('/');
                    var resp = await hc.PostAsync($"{groqBase}/openai/v1/chat/completions",
                        new StringContent("{\"model\":\"llama-3.1-8b-instant\",\"messages\":[{\"role\":\"user\",\"content\":\"Say exactly: OK\"}],\"max_tokens\":5}",
                        System.Text.Encoding.UTF8, "application/json"));
                    var text = await resp.Content.ReadAsStringAsync();
                    // ANSI escape sequences are stripped before the reply is searched.
                    text = System.Text.RegularExpressions.Regex.Replace(text, "\u001b\\[[0-9;]*[a-zA-Z]", "");
                    // Success means the body contains "OK" in any letter case.
                    bool ok  = text.Contains("OK", StringComparison.OrdinalIgnoreCase);
                    // A JSON "message" of more than 5 characters is shown as the error; otherwise
                    // the status code is used, e.g. "Error 401.".
                    string msg = ok ? "Groq verified."
                        : text.TrimStart().StartsWith("{")
                            ? System.Net.WebUtility.HtmlDecode(
                                System.Text.RegularExpressions.Regex.Match(text,
                                    "\"message\"\\s*:\\s*\"([^\"]{5,})\"").Groups[1].Value) is { Length: > 5 } d ? $"Error: {d}" : $"Error {(int)resp.StatusCode}."
                            : $"Error {(int)resp.StatusCode}.";
                    if (!ok) { SetupErrorText.Visibility = Visibility.Visible; SetupErrorText.Text = msg; }
                    SetupStatusText.Visibility = Visibility.Collapsed;
                    // On failure the input form stays open so the key can be corrected.
                    if (ok) UpdateKodHjalpView();  // success → response; not ok → input form retained
                }
                catch (Exception ex)
                {
                    SetupErrorText.Visibility  = Visibility.Visible;
                    SetupErrorText.Text        = $"Network error: {ex.Message}";
                    SetupStatusText.Visibility = Visibility.Collapsed;
                }
                return;
            }

            // Gemini only — verify quickly
            SetupStatusText.Visibility = Visibility.Visible;
            SetupStatusText.Text       = "Verifying Gemini…";
            try
            {
                // Each request has a 10 s timeout. A 429 reply is retried every 300 ms until 5 s
                // have passed since the first reply.
                string model = await ResolveGeminiModelAsync(geminiKey);
                var geminiBase = (Environment.GetEnvironmentVariable("DRAVOLOR_GEMINI_URL") ?? "https://generativelanguage.googleapis.com").TrimEnd('/');
                using var hc = new HttpClient();
                hc.Timeout = TimeSpan.FromSeconds(10);
                var body = new { contents = new[] { new { role = "user", parts = new[] { new { text = "Say exactly: OK" } } } }, generationConfig = new { maxOutputTokens = 5 } };
                var resp = await hc.PostAsJsonAsync(
                    $"{geminiBase}/v1/models/{model}:generateContent?key={geminiKey}", body);
                var end  = DateTime.UtcNow.AddSeconds(5);
                while (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests && DateTime.UtcNow < end)
                {
                    await Task.Delay(300);
                    resp = await hc.PostAsJsonAsync(
                        $"{geminiBase}/v1/models/{model}:generateContent?key={geminiKey}", body);
                }
                if (resp.IsSuccessStatusCode) UpdateKodHjalpView();   // verified → response
                else
                {
                    SetupErrorText.Visibility  = Visibility.Visible;
                    SetupErrorText.Text        = $"Error {(int)resp.StatusCode}.";
                }
            }
            catch (Exception ex)
            {
                SetupErrorText.Visibility  = Visibility.Visible;
                SetupErrorText.Text        = $"Network error: {ex.Message}";
            }
            finally
            {
                SetupStatusText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Removes both stored keys and refreshes the view, which then has no keys.
        /// </summary>
        private void ClearKeysLink_Click(object sender, RoutedEventArgs e)
        {
            ApiKeyStore.Clear(ApiKeyStore.ProviderGroq);
            ApiKeyStore.Clear(ApiKeyStore.ProviderGemini);
            GroqKeyInput.Clear();
            GeminiKeyInput.Clear();
            SetClearKeysLinkVisibility(Visibility.Collapsed);
            SetupStatusText.Visibility = Visibility.Collapsed;
            SetupErrorText.Visibility  = Visibility.Collapsed;
            UpdateKodHjalpView();
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Title  = "Select Code File",
                Filter = "Source Files|*.c;*.cpp;*.cc;*.h;*.hpp;*.cs;*.py;*.js;*.ts;*.jsx;*.tsx;*.java;*.kt;*.rs;*.go;*.rb;*.php|All Files|*.*"
            };
            if (ofd.ShowDialog() != true) return;
            // The whole file is read as text. Cancelling the dialog keeps the current code, and so
            // does a file that is locked or not readable.
            try { CodeBox.Text = File.ReadAllText(ofd.FileName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, "Kunde inte läsa filen: " + ex.Message, "Select Code File", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PromptBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl+Enter sends. Plain Enter is not handled here.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                e.Handled = true;
                SendCodeForAnalysis();
            }
        }

        private void SendButton_Click(object sender, RoutedEventArgs e) => SendCodeForAnalysis();

        private void InitializeWebView() { }

        /// <summary>Visar KodHjälp med nyckelformuläret eller samtalet och den sparade historiken.</summary>
        private void OpenKodHjalp()
        {
            ShowFeatureView(KodHjalpView);
            UpdateKodHjalpView();
            LoadHistoryIntoPanel();
        }

        /// <summary>
        /// Nyckelformuläret visas så länge ingen nyckel är sparad eller i redigeringsläge, annars
        /// fråge- och svarsytan.
        /// </summary>
        private void UpdateKodHjalpView()
        {
            bool form = _kodHjalpEditMode || !ApiKeyStore.HasAnyKey();
            KodHjalpSetupPanel.Visibility = form ? Visibility.Visible : Visibility.Collapsed;
            KodHjalpChatPanel.Visibility  = form ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// "Ändra nycklar": formuläret visas i redigeringsläge, sedan fyller EditKeysButton_Click det.
        /// Den nollställer läget igen, så att en godkänd sparning går tillbaka till samtalet.
        /// </summary>
        private void KodHjalpEditKeys_Click(object sender, RoutedEventArgs e)
        {
            _kodHjalpEditMode = true;
            UpdateKodHjalpView();
            EditKeysButton_Click(sender, e);
        }

        /// <summary>
        /// Frågan i PromptBox och koden i CodeBox går som en prompt till leverantörskedjan. Svaret
        /// strömmar in i en egen bubbla i samtalet och sparas när det är klart.
        /// </summary>
        private async void SendCodeForAnalysis()
        {
            var question = PromptBox.Text.Trim();
            var code     = CodeBox.Text.Trim();
            if (question.Length == 0 && code.Length == 0) return;
            var providers = BuildProviderChain();
            // Without a stored key the key form shows instead.
            if (providers.Count == 0) { UpdateKodHjalpView(); return; }

            PromptBox.Clear();
            AddMessageToPanel("Du", $"{question}\n\n{code}".Trim());
            var prompt = "Du är en kodassistent. Svara på svenska och visa kod i kodblock.\n\nFråga: "
                + (question.Length > 0 ? question : "Förklara och granska koden.")
                + (code.Length > 0 ? $"\n\nKod:\n```\n{code}\n```" : "");

            AddMessageToPanel("KodHjälp", "…");
            var answer = GetAiConversation().Messages[^1];
            int slot   = ResponsePanel.Children.Count - 1;
            var sb     = new StringBuilder();
            try
            {
                using var client = new MultiProviderClient(providers);
                // ConfigureAwait(true) keeps each chunk on the UI thread, which the bubble needs.
                await foreach (var chunk in client.StreamAsync(prompt).ConfigureAwait(true))
                {
                    sb.Append(chunk);
                    answer.Text = sb.ToString();
                    ResponsePanel.Children[slot] = RenderMessageBubble(answer);
                    ResponseScroll.ScrollToEnd();
                }
            }
            catch (Exception ex)
            {
                answer.Text = sb + "\n\n[Fel] " + ex.Message;
                ResponsePanel.Children[slot] = RenderMessageBubble(answer);
            }
            SaveHistory();
        }

        /// <summary>
        /// Frågar modellistan vilken flash-modell nyckeln kan använda. gemini-2.5-flash när den finns
        /// eller när listan inte går att läsa.
        /// </summary>
        private static async Task<string> ResolveGeminiModelAsync(string key)
        {
            const string fallback = "gemini-2.5-flash";
            try
            {
                var baseUrl = (Environment.GetEnvironmentVariable("DRAVOLOR_GEMINI_URL") ?? "https://generativelanguage.googleapis.com").TrimEnd('/');
                using var hc = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                hc.DefaultRequestHeaders.Add("x-goog-api-key", key);
                using var doc = JsonDocument.Parse(await hc.GetStringAsync($"{baseUrl}/v1/models"));
                var names = doc.RootElement.GetProperty("models").EnumerateArray()
                    .Where(m => m.TryGetProperty("supportedGenerationMethods", out var g)
                                && g.EnumerateArray().Any(x => x.GetString() == "generateContent"))
                    .Select(m => (m.GetProperty("name").GetString() ?? "").Replace("models/", ""))
                    .Where(n => n.Contains("flash")).ToList();
                return names.Count == 0 || names.Contains(fallback) ? fallback : names[0];
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Init-only references to the UI controls of one key row. The null! defaults must be
        /// replaced by an object initializer.
        /// </summary>
        private sealed class AiKeySlot
        {
            public string       Name     { get; init; } = "";
            public TextBlock    Status   { get; init; } = null!;
            public PasswordBox  Input    { get; init; } = null!;
            public System.Windows.Documents.Hyperlink Link     { get; init; } = null!;
            public BorderBox    SaveBtn  { get; init; } = null!;
            public string?      Key      { get; set; }
            public Border? HoverBg { get; set; }
        }

        private sealed class BorderBox
        {
            public Border Border { get; init; } = null!;
            public Border? HoverBg { get; set; }
        }
    }
}
