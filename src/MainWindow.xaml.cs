/*
 * Sets up the main window: fields holding state for every feature of this partial class, then the
 * startup sequence. After Loaded, watchers start and the intro bar animates; its completion calls
 * SwitchToMain, which fades to the main view after an optional beta disclaimer. The arrows and
 * dots step a wrap-around feature carousel with fades. The window also takes screen captures,
 * handles browser navigation, and streams AI translations of web pages, single clicked words and
 * PDF regions. Page and word translations share _translatorCts, so starting one cancels any
 * translation still running. PDF text extraction maps a rectangle dragged on the rendered page
 * image back to PDF points and collects the words inside it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace DravoLor;

public partial class MainWindow : Window
{
    List<InstalledApp> _allApps = new();
    string _appsFilter = "";
    /// <summary>
    /// Always the first day of a month, the month the calendar shows.
    /// </summary>
    DateTime _calMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    List<CalendarEvent> _calEvents = new();
    readonly HashSet<string> _calRemindersFired = new();
    string _clipboardLastSeen = "";
    List<ClipboardEntry> _clipboardHistory = new();
    readonly List<FileTab> _fileTabs = new();
    /// <summary>
    /// -1 means no tab exists until the files view is first opened.
    /// </summary>
    int _activeFileTabIndex = -1;
    string _filesSearchFilter = "";

    List<string> _noteFiles = new();
    string _dictationHypothesis = "";
    List<SheetWorkspace> _sheetsWorkbook = new();
    readonly ObservableCollection<SlideModel> _slides = new();
    int _activeSlideIndex = -1;
    List<SearchEntry> _searchIndex = new();
    string _currentShell = "cmd";
    string _currentThemeId = "normal_black";
    List<TodoItem> _todos = new();
    string _todoSearch = "";
    bool _todoShowDone = true;
    int _todoPrioritySelected = 1;
    List<AlarmEntry> _alarms = new();
    readonly HashSet<string> _alarmsFired = new();
    string _translatorLang = "svenska";
    double _pdfZoom = 1.0;

    /// <summary>
    /// Holds one ellipse per feature, rebuilt by BuildDots and restyled by UpdateDots.
    /// </summary>
    Ellipse[] _dots = Array.Empty<Ellipse>();
    readonly Dictionary<string, RoomState> _rooms = new();
    readonly Dictionary<string, BitmapImage> _imageCache = new();
    DravoLor.Games.BubbleShooter.GameProgress _bubbleProgress = new();

    public MainWindow()
    {
        InitializeComponent();

        if (App.IsBetaBuild)
            Title = "UNIP BETA";

        // Frozen brushes and effects are read-only and can be shared by several dots without
        // change tracking.
        DotInactiveBrush.Freeze();
        DotActiveGlow.Freeze();

        Loaded += OnLoaded;

        // A background start keeps the window minimized but still present in the taskbar.
        if (App.StartedInBackground)
        {
            WindowState = WindowState.Minimized;
            ShowInTaskbar = true;
        }
    }

    /// <summary>
    /// Fills in the carousel label and dots and builds the page-view buttons before the intro bar
    /// starts. The watchers then start while the intro still plays, since the main view only
    /// appears after the bar's animation completes.
    /// </summary>
    void OnLoaded(object sender, RoutedEventArgs e)
    {
        FeatureButton.Content = Features[_featureIndex];
        BuildDots();
        BuildPageFeatures();
        StartIntroBar();
        StartClipboardWatcher();
        StartCalendarReminderWatcher();
        StartAlarmWatcher();
        StartMatrixNotifier();
        DravoLor.Services.BackgroundNotifierService.EnsureDefaultAutoStart();
    }

    void StartMatrixNotifier()
    {
        var session = DravoLor.Services.MatrixSessionStore.Load();
        // Without a saved session no notifier is created and no message toasts appear.
        if (session == null) return;
        _bgNotifier = new DravoLor.Services.BackgroundNotifierService();
        _bgNotifier.NewMessage += OnMatrixMessage;
        _bgNotifier.Start(session);
    }

    void OnMatrixMessage(string sender, string body)
    {
        // NewMessage may be raised off the UI thread, so the toast is created through the
        // Dispatcher. A 100-character body becomes its first 80 characters plus "…".
        Dispatcher.Invoke(() =>
        {
            var preview = body.Length > 80 ? body.Substring(0, 80) + "…" : body;
            ShowToast("💬 " + sender, preview);
        });
    }

    void StartIntroBar()
    {
        // The bar's width grows from 0 to BarFullWidth, and its completion is the only path into
        // SwitchToMain.
        var fill = new DoubleAnimation
        {
            From = 0,
            To = BarFullWidth,
            Duration = FillDuration,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        fill.Completed += (_, _) => SwitchToMain();

        BarFill.BeginAnimation(WidthProperty, fill);
    }

    void SwitchToMain()
    {
        var fadeOut = new DoubleAnimation
        {
            From = 1,
            To = 0,
            Duration = IntroFadeDuration
        };
        fadeOut.Completed += (_, _) =>
        {
            // The disclaimer is modal. Any result other than true shuts the application down, and
            // the return stops the main view from being shown during shutdown.
            IntroView.Visibility = Visibility.Collapsed;

            // Beta-varning visas bara om fönstret ska visas — ej vid minimerad tray-start.
            if (App.IsBetaBuild && !App.StartedInBackground)
            {
                var disclaimer = new BetaDisclaimerWindow { Owner = this };
                if (disclaimer.ShowDialog() != true)
                {
                    Application.Current.Shutdown();
                    return;
                }
            }

            MainView.Visibility = Visibility.Visible;
            MainView.Opacity = 0;
            // The earth drift only starts once the main view is visible.
            StartEarthRotation();

            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = IntroFadeDuration
            };
            MainView.BeginAnimation(OpacityProperty, fadeIn);
        };
        IntroView.BeginAnimation(OpacityProperty, fadeOut);
    }

    void StartEarthRotation()
    {
        // Moves the earth image's X offset from start to end and jumps back to the start,
        // repeating forever.
        var drift = new DoubleAnimation
        {
            From = EarthPanStart,
            To = EarthPanEnd,
            Duration = EarthRotationPeriod,
            RepeatBehavior = RepeatBehavior.Forever
        };
        EarthPan.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, drift);
    }

    void BuildDots()
    {
        // Creates one 9-pixel dot per feature in the same order as Features, so dot i stands for
        // feature i.
        DotsPanel.Children.Clear();
        _dots = new Ellipse[Features.Length];
        for (var i = 0; i < Features.Length; i++)
        {
            var dot = new Ellipse
            {
                Width = 9,
                Height = 9,
                Margin = new Thickness(6, 0, 6, 0)
            };
            _dots[i] = dot;
            DotsPanel.Children.Add(dot);
        }
        UpdateDots();
    }

    void UpdateDots()
    {
        for (var i = 0; i < _dots.Length; i++)
        {
            // Only the dot at _featureIndex gets the active brush and glow; all others get the
            // inactive brush and no effect.
            var active = i == _featureIndex;
            _dots[i].Fill = active ? DotActiveBrush : DotInactiveBrush;
            _dots[i].Effect = active ? DotActiveGlow : null;
        }
    }

    void LeftArrow_Click(object sender, RoutedEventArgs e) => Step(-1);
    void RightArrow_Click(object sender, RoutedEventArgs e) => Step(+1);

    void Step(int direction)
    {
        // Adding Length keeps the left side non-negative, since C#'s % keeps the sign of the
        // dividend. Example with 14 features: index 0 stepping −1 gives (0 − 1 + 14) % 14 = 13,
        // and 13 stepping +1 gives 0. The indices can only be equal when there is one feature.
        var newIndex = (_featureIndex + direction + Features.Length) % Features.Length;
        if (newIndex == _featureIndex) return;

        var fadeOut = new DoubleAnimation
        {
            From = 1,
            To = 0,
            Duration = FeatureFadeDuration
        };
        // The index changes only when the fade-out completes. A second click during the fade
        // therefore computes from the old index.
        fadeOut.Completed += (_, _) =>
        {
            _featureIndex = newIndex;
            FeatureButton.Content = Features[_featureIndex];
            UpdateDots();

            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = FeatureFadeDuration
            };
            FeatureButton.BeginAnimation(OpacityProperty, fadeIn);
        };
        FeatureButton.BeginAnimation(OpacityProperty, fadeOut);
    }

    void FeatureButton_Click(object sender, RoutedEventArgs e) => OpenFeature(_featureIndex);

    // --- Page view helpers ---

    void BuildPageFeatures()
    {
        // Makes one styled button per feature. index is a per-iteration copy so each button opens
        // its own feature.
        PageFeaturesPanel.Children.Clear();
        var bubbleStyle = (Style)FindResource("FeatureBubbleStyle");
        for (var i = 0; i < Features.Length; i++)
        {
            var index = i;
            var b = new Button
            {
                Content = Features[i],
                Style = bubbleStyle,
                Margin = new Thickness(10),
            };
            b.Click += (_, _) => SelectFromPageView(index);
            PageFeaturesPanel.Children.Add(b);
        }
    }

    void SelectFromPageView(int index)
    {
        // Ignored while a view switch is running. Otherwise the carousel jumps to the chosen
        // feature, without its fade, and the view toggles.
        if (_isViewSwitching) return;
        _featureIndex = index;
        FeatureButton.Content = Features[_featureIndex];
        UpdateDots();
        ToggleView();
    }

    void ViewToggleButton_Click(object sender, RoutedEventArgs e) => ToggleView();

    async void ScreenCaptureButton_Click(object sender, RoutedEventArgs e)
    {
        // DPI is read while the window is still shown. Hiding it and waiting keeps the main window
        // out of the capture. Cancelling or making no selection restores the previous window
        // state.
        var dpi = VisualTreeHelper.GetDpi(this);
        var prevState = WindowState;
        Hide();
        await Task.Delay(250);
        var window = new ScreenCaptureWindow();
        if (window.ShowDialog() != true || !window.SelectedRect.HasValue)
        {
            Show(); WindowState = prevState; Activate();
            return;
        }

        var rect = window.SelectedRect.Value;
        await Task.Delay(250); // vänta på att overlay-fadeouten ska försvinna

        byte[]? imageBytes = null;
        BitmapSource? captureImage = null;
        try
        {
            // The selection is in device-independent units, and CopyFromScreen needs pixels.
            // Example at 150% scaling: a 100×50 selection at (20, 10) becomes 150×75 pixels at
            // (30, 15).
            var px = (int)Math.Round(rect.X * dpi.DpiScaleX);
            var py = (int)Math.Round(rect.Y * dpi.DpiScaleY);
            var width = (int)Math.Round(rect.Width * dpi.DpiScaleX);
            var height = (int)Math.Round(rect.Height * dpi.DpiScaleY);
            // Selections under 4 pixels in either direction are dropped without a message.
            if (width < 4 || height < 4)
            {
                Show(); WindowState = prevState; Activate();
                return;
            }

            using var bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.CopyFromScreen(px, py, 0, 0, new System.Drawing.Size(width, height), System.Drawing.CopyPixelOperation.SourceCopy);

            using (var ms = new System.IO.MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                imageBytes = ms.ToArray();

                // Avkoda i minnet (cachea + frys).
                var decoder = new System.Windows.Media.Imaging.BitmapImage();
                decoder.BeginInit();
                decoder.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                decoder.StreamSource = new System.IO.MemoryStream(imageBytes);
                decoder.EndInit();
                decoder.Freeze();
                captureImage = decoder;
            }
        }
        catch (Exception ex)
        {
            Show(); WindowState = prevState; Activate();
            MessageBox.Show(this, "Skärmklipp misslyckades: " + ex.Message, "Skärmklipp", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        Show();
        WindowState = prevState;
        Activate();

        if (imageBytes is null || captureImage is null) return;

        var resultWindow = new ScreenshotResultWindow(imageBytes, captureImage) { Owner = this };
        resultWindow.ShowDialog();
    }

    void WebBackButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The pattern check is false when CoreWebView2 is still null, so an uninitialized
            // browser is skipped.
            if (TranslatorWebView.CoreWebView2 is { CanGoBack: true })
                TranslatorWebView.CoreWebView2.GoBack();
        }
        catch { }
    }

    void NavigateBrowser(string raw)
    {
        if (TranslatorWebView.CoreWebView2 == null) return;
        var url = (raw ?? "").Trim();
        if (string.IsNullOrEmpty(url)) return;
        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
        {
            // Inget schema → bara domän/också sök: försök domän först, fall tillbaka till Google.
            url = (url.Contains('.') && !url.Contains(' '))
                ? "https://" + url
                : "https://www.google.com/search?q=" + Uri.EscapeDataString(url);
        }
        try { TranslatorWebView.CoreWebView2.Navigate(url); }
        catch { /* ogiltig adress */ }
    }

    /// <summary>
    /// Runs after every navigation. It updates the address box and injects the word-click script
    /// again, because a script run through ExecuteScriptAsync only affects the document loaded at
    /// that time.
    /// </summary>
    async void TranslatorWebView_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            WebUrlInput.Text = TranslatorWebView.CoreWebView2.Source;
            await TranslatorWebView.CoreWebView2.ExecuteScriptAsync(WordClickInjectionScript);
        }
        catch { }
    }

    /// <summary>
    /// Only messages of the form {"type":"word","word":...} with a non-blank word start a
    /// translation, which is not awaited. Anything else, including invalid JSON, is ignored.
    /// </summary>
    void TranslatorWebView_MessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("type", out var type) && type.GetString() == "word"
                && root.TryGetProperty("word", out var wordEl))
            {
                var word = wordEl.GetString();
                if (!string.IsNullOrWhiteSpace(word))
                    _ = TranslateSingleWordAsync(word, isPdf: false);
            }
        }
        catch { /* ogiltiga meddelanden ignoreras */ }
    }

    async void WebTranslateButton_Click(object sender, RoutedEventArgs e)
    {
        if (TranslatorWebView.CoreWebView2 == null) return;

        WebTranslationText.Text = "Hämtar sidans innehåll...";

        try
        {
            // Returns the title and the page's visible text as one JSON object. Text over 12000
            // characters is cut there and marked.
            var extractJs = """
            JSON.stringify({
                title: document.title || '',
                body: (function() {
                    var text = document.body ? document.body.innerText : '';
                    if (text.length > 12000) text = text.substring(0, 12000) + '\n[...avkortat...]';
                    return text;
                })()
            })
            """;

            var result = await TranslatorWebView.CoreWebView2.ExecuteScriptAsync(extractJs);
            // result är en JSON-sträng som själv är kodad som en JS-sträng, avkoda i två steg.
            var unescaped = System.Text.Json.JsonSerializer.Deserialize<string>(result) ?? "";
            using var doc = System.Text.Json.JsonDocument.Parse(unescaped);
            // A missing property throws, and the catch below reports it in the translation box.
            var title = doc.RootElement.GetProperty("title").GetString() ?? "";
            var body = doc.RootElement.GetProperty("body").GetString() ?? "";

            await TranslatePageAsync(title, body, isPdf: false);
        }
        catch (Exception ex)
        {
            WebTranslationText.Text = "Kunde inte hämta sidan: " + ex.Message;
        }
    }

    /// <summary>
    /// Writes to the PDF or web box depending on isPdf. Both the no-key and no-text cases stop
    /// before any request is made. Each streamed chunk is appended and the whole text is written
    /// again, so the box always shows the reply so far.
    /// </summary>
    async System.Threading.Tasks.Task TranslatePageAsync(string title, string body, bool isPdf)
    {
        var providers = BuildProviderChain();
        var output = isPdf ? PdfTranslationText : WebTranslationText;
        if (providers.Count == 0)
        {
            output.Text = "Lägg till en AI-nyckel i AI-funktionen först (KODHJÄLP).";
            return;
        }
        if (string.IsNullOrWhiteSpace(body))
        {
            output.Text = "Ingen text att översätta hittades.";
            return;
        }

        // Cancelling the previous source makes any translation still streaming stop writing. This
        // source is shared with single-word translation.
        _translatorCts?.Cancel();
        _translatorCts = new System.Threading.CancellationTokenSource();
        var ct = _translatorCts.Token;

        var prompt = BuildPageTranslationPrompt(title, body);
        output.Text = "Översätter...\n\n";
        var sb = new System.Text.StringBuilder();
        try
        {
            using var client = new Services.MultiProviderClient(providers);
            // ConfigureAwait(true) keeps the loop on the UI thread, which the output.Text writes
            // need. On cancellation the partial text stays in the box.
            await foreach (var chunk in client.StreamAsync(prompt, ct).ConfigureAwait(true))
            {
                sb.Append(chunk);
                output.Text = sb.ToString();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            output.AppendText("\n\n[Fel] " + ex.Message);
        }
    }

    /// <summary>Översätt ett enskilt ord till valt språk.</summary>
    async System.Threading.Tasks.Task TranslateSingleWordAsync(string word, bool isPdf)
    {
        var w = (word ?? "").Trim();
        if (string.IsNullOrEmpty(w)) return;

        var providers = BuildProviderChain();
        var output = isPdf ? PdfTranslationText : WebTranslationText;
        if (providers.Count == 0)
        {
            output.Text = "Lägg till en AI-nyckel i AI-funktionen först (KODHJÄLP).";
            return;
        }

        // Starting a word translation cancels any page or word translation that is still running.
        _translatorCts?.Cancel();
        _translatorCts = new System.Threading.CancellationTokenSource();
        var ct = _translatorCts.Token;

        // Asks for the same two-line layout as the page prompt, with the word itself as the title.
        var prompt =
            $"Översätt ordet \"{w}\" till {_translatorLang}. Svara EXAKT i detta format (utan extra text):\n\n" +
            $"Title: {w}\nTranslation of Text: <översättning av ordet>";

        output.Text = $"Översätter \"{w}\"...\n\n";
        var sb = new System.Text.StringBuilder();
        try
        {
            using var client = new Services.MultiProviderClient(providers);
            await foreach (var chunk in client.StreamAsync(prompt, ct).ConfigureAwait(true))
            {
                sb.Append(chunk);
                output.Text = sb.ToString();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            output.AppendText("\n\n[Fel] " + ex.Message);
        }
    }

    /// <summary>
    /// Each click multiplies or divides the zoom by PdfZoomStep, and ApplyPdfZoom keeps the result
    /// in range.
    /// </summary>
    void PdfZoomInButton_Click(object sender, RoutedEventArgs e) => ApplyPdfZoom(_pdfZoom * PdfZoomStep);
    void PdfZoomOutButton_Click(object sender, RoutedEventArgs e) => ApplyPdfZoom(_pdfZoom / PdfZoomStep);

    void ApplyPdfZoom(double newZoom)
    {
        // Zoom is clamped to 0.5–4.0 before it is applied to both axes. The label shows rounded
        // percent, so 1.25 shows "125%".
        _pdfZoom = Math.Clamp(newZoom, 0.5, 4.0);
        PdfPageScale.ScaleX = _pdfZoom;
        PdfPageScale.ScaleY = _pdfZoom;
        PdfZoomLabel.Text = $"{(int)Math.Round(_pdfZoom * 100)}%";
    }

    void PdfExtractButton_Click(object sender, RoutedEventArgs e) => SetPdfExtractMode(!_pdfExtractMode);

    /// <summary>
    /// Both entering and leaving the mode hide the selection rectangle and clear any drag in
    /// progress.
    /// </summary>
    void SetPdfExtractMode(bool active)
    {
        _pdfExtractMode = active;
        PdfExtractCapture.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        PdfSelectionRect.Visibility = Visibility.Collapsed;
        _pdfExtractStart = null;

        if (active)
        {
            PdfExtractButton.Content = "Avbryt";
            PdfTranslationText.Text = "Dra en ruta över texten du vill extrahera.";
        }
        else
        {
            PdfExtractButton.Content = "Extrahera";
        }
    }

    void PdfExtract_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(PdfExtractCapture);
        _pdfExtractStart = pos;
        Canvas.SetLeft(PdfSelectionRect, pos.X);
        Canvas.SetTop(PdfSelectionRect, pos.Y);
        PdfSelectionRect.Width = 0;
        PdfSelectionRect.Height = 0;
        PdfSelectionRect.Visibility = Visibility.Visible;
        // Capturing the mouse keeps MouseMove and MouseUp arriving even when the pointer leaves
        // the overlay.
        PdfExtractCapture.CaptureMouse();
        e.Handled = true;
    }

    void PdfExtract_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_pdfExtractStart is null) return;
        var pos = e.GetPosition(PdfExtractCapture);
        var start = _pdfExtractStart.Value;

        // The rectangle is normalized so dragging in any direction draws it from its top-left
        // corner.
        var left = Math.Min(pos.X, start.X);
        var top = Math.Min(pos.Y, start.Y);
        var width = Math.Abs(pos.X - start.X);
        var height = Math.Abs(pos.Y - start.Y);

        Canvas.SetLeft(PdfSelectionRect, left);
        Canvas.SetTop(PdfSelectionRect, top);
        PdfSelectionRect.Width = width;
        PdfSelectionRect.Height = height;
    }

    void PdfExtract_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_pdfExtractStart is null) return;
        var end = e.GetPosition(PdfExtractCapture);
        var start = _pdfExtractStart.Value;
        PdfExtractCapture.ReleaseMouseCapture();
        _pdfExtractStart = null;

        var left = Math.Min(start.X, end.X);
        var top = Math.Min(start.Y, end.Y);
        var right = Math.Max(start.X, end.X);
        var bottom = Math.Max(start.Y, end.Y);

        // A drag smaller than 4 units in either direction counts as a click and only leaves
        // extract mode.
        if (right - left < 4 || bottom - top < 4)
        {
            SetPdfExtractMode(false);
            return;
        }

        var text = ExtractTextFromRegion(left, top, right, bottom);
        PdfTranslationText.Text = string.IsNullOrWhiteSpace(text) ? "Ingen text hittades i markerat område." : text;
        // Error text returned by ExtractTextFromRegion is shown but not sent for translation. In
        // every case extract mode ends afterwards.
        if (!string.IsNullOrWhiteSpace(text) && !text.StartsWith("Fel vid extrahering: ")) _ = TranslatePageAsync("", text, isPdf: true);
        SetPdfExtractMode(false);
        e.Handled = true;
    }

    /// <summary>
    /// Selection coordinates are in rendered-image pixels at PdfRenderDpi, so dividing by DPI/72
    /// gives PDF points. PDF y grows upward from the page bottom, so top and bottom are flipped
    /// using the page height. Example at 144 DPI: scale is 2, and imgTop 100 becomes page height −
    /// 50. Words whose bounding-box centre falls inside the rectangle are joined with spaces.
    /// </summary>
    string ExtractTextFromRegion(double imgLeft, double imgTop, double imgRight, double imgBottom)
    {
        if (_pdfPath is null) return "";
        try
        {
            // Konvertera bildkoordinater till PDF-punkter.
            var scale = PdfRenderDpi / 72.0;
            var pdfLeft = imgLeft / scale;
            var pdfRight = imgRight / scale;
            var pdfTop = _pdfPageHeightPts - (imgTop / scale);
            var pdfBottom = _pdfPageHeightPts - (imgBottom / scale);

            // The file is reopened for each extraction. PdfPig numbers pages from 1, hence the +1
            // on the zero-based index.
            using var doc = UglyToad.PdfPig.PdfDocument.Open(_pdfPath);
            var page = doc.GetPage(_pdfPageIndex + 1);
            var sb = new System.Text.StringBuilder();
            foreach (var word in page.GetWords())
            {
                if (string.IsNullOrWhiteSpace(word.Text)) continue;
                var bb = word.BoundingBox;
                var cx = (bb.Left + bb.Right) / 2;
                var cy = (bb.Top + bb.Bottom) / 2;
                if (cx >= pdfLeft && cx <= pdfRight && cy >= pdfBottom && cy <= pdfTop)
                {
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(word.Text);
                }
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            return "Fel vid extrahering: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds a prompt containing the target language, the fixed Title/Translation reply format,
    /// and then the original title, if any, followed by the trimmed body.
    /// </summary>
    string BuildPageTranslationPrompt(string title, string body)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Översätt följande text till {_translatorLang}. Behåll meningens innebörd, ton och struktur.");
        sb.AppendLine("Svara EXAKT i detta format (utan markdown, utan extra kommentarer):");
        sb.AppendLine();
        sb.AppendLine("Title: <översatt titel>");
        sb.AppendLine("Translation of Text: <översatt brödtext>");
        sb.AppendLine();
        sb.AppendLine("--- Original ---");
        if (!string.IsNullOrWhiteSpace(title)) sb.Append("Titel: ").AppendLine(title.Trim());
        sb.AppendLine();
        sb.AppendLine(body.Trim());
        return sb.ToString();
    }

    /// <summary>
    /// Returns the 14 carousel labels in a fixed order.
    /// </summary>
    static string[] BuildFeaturesList() => new List<string>
    {
        "AI",
        "MESSAGING",
        "GAMES",
        "CAPTURE TRANSLATE ETC",
        "OFFICE",
        "NOTES",
        "CLIPBOARD",
        "FILES",
        "CALENDAR",
        "APPS",
        "DRAWING",
        "TERMINAL",
        "TO DO",
        "SMART TERMINAL",
    }.ToArray();
}
