using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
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
        // ─── Skalet: intro, jordglob, karusell och vyväxling ───

        /// <summary>Funktionerna i karusellen, i OpenFeatures ordning.</summary>
        private static readonly string[] Features = BuildFeaturesList();
        private int _featureIndex;
        /// <summary>Sant medan ToggleView tonar mellan glob- och sidvy.</summary>
        private bool _isViewSwitching;
        /// <summary>Vyer öppnade med ShowFeatureView; BackToMain stänger den översta.</summary>
        private readonly Stack<FrameworkElement> _navStack = new();

        /// <summary>Introstapelns fulla bredd; samma som spåret i MainWindow.xaml.</summary>
        private const double BarFullWidth = 320;
        private static readonly TimeSpan FillDuration = TimeSpan.FromSeconds(1.6);
        private static readonly TimeSpan IntroFadeDuration = TimeSpan.FromMilliseconds(450);
        private static readonly TimeSpan FeatureFadeDuration = TimeSpan.FromMilliseconds(140);
        /// <summary>Jordytan är ett upprepat mönster 440 brett, så panoreringen loopar utan skarv.</summary>
        private const double EarthPanStart = 0;
        private const double EarthPanEnd = -440;
        private static readonly TimeSpan EarthRotationPeriod = TimeSpan.FromSeconds(90);
        private readonly SolidColorBrush DotActiveBrush = new(Colors.White);
        private readonly SolidColorBrush DotInactiveBrush = new(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
        private readonly DropShadowEffect DotActiveGlow = new() { Color = Colors.White, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.9 };

        /// <summary>
        /// Växlar mellan jordgloben och sidvyn med funktionsbubblorna. Klick under en pågående
        /// växling ignoreras.
        /// </summary>
        private void ToggleView()
        {
            if (_isViewSwitching) return;
            _isViewSwitching = true;
            FrameworkElement from = _isPageView ? PageView : GlobeView;
            FrameworkElement to = _isPageView ? GlobeView : PageView;
            var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
            fadeOut.Completed += (_, _) =>
            {
                from.Visibility = Visibility.Collapsed;
                _isPageView = !_isPageView;
                to.Visibility = Visibility.Visible;
                to.Opacity = 0;
                var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
                fadeIn.Completed += (_, _) => _isViewSwitching = false;
                to.BeginAnimation(OpacityProperty, fadeIn);
            };
            from.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Öppnar funktionen med index i <see cref="Features"/>.
        /// </summary>
        private void OpenFeature(int index)
        {
            switch (index)
            {
                case 0: OpenKodHjalp(); break;
                case 1: OpenMessaging(); break;
                case 2: OpenGamesMenu(); break;
                case 3: OpenTranslator(); break;
                case 4: OpenOfficeMenu(); break;
                case 5: OpenNotes(); break;
                case 6: OpenClipboard(); break;
                case 7: OpenFiles(); break;
                case 8: OpenTools(); break;
                case 9: OpenApps(); break;
                case 10: OpenDrawing(); break;
                case 11: OpenTerminal(); break;
                case 12: OpenTodo(); break;
                case 13: OpenSmartTerminal(); break;
            }
        }

        /// <summary>
        /// Visar en funktionsvy som saknar egen Open/Close: huvudvyn tonas ut och vyn läggs på
        /// <see cref="_navStack"/>, så att BackToMain hittar tillbaka.
        /// </summary>
        private void ShowFeatureView(FrameworkElement view)
        {
            if (_navStack.Contains(view)) return;
            var current = _navStack.Count > 0 ? _navStack.Peek() : _isPageView ? PageView : GlobeView;
            _navStack.Push(view);
            ViewToggleButton.Visibility = Visibility.Hidden;
            var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
            fadeOut.Completed += (_, _) =>
            {
                current.Visibility = Visibility.Hidden;
                view.Visibility = Visibility.Visible;
                view.Opacity = 0;
                view.BeginAnimation(OpacityProperty, new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade });
            };
            current.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Tillbaka ett steg: en vy från ShowFeatureView tonas bort, annars stängs det som är öppet
        /// med sin egen metod (editor → kontorsmeny, spel → spelmeny, funktion → huvudvyn).
        /// </summary>
        private void BackToMain()
        {
            if (_navStack.Count > 0)
            {
                var view = _navStack.Pop();
                if (view == MessagingView) _isInMessaging = false;
                var target = _navStack.Count > 0 ? _navStack.Peek() : _isPageView ? PageView : GlobeView;
                var fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
                fadeOut.Completed += (_, _) =>
                {
                    view.Visibility = Visibility.Collapsed;
                    target.Visibility = Visibility.Visible;
                    target.Opacity = 0;
                    if (_navStack.Count == 0) ViewToggleButton.Visibility = Visibility.Visible;
                    target.BeginAnimation(OpacityProperty, new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade });
                };
                view.BeginAnimation(OpacityProperty, fadeOut);
            }
            else if (_isInChess) CloseChess();
            else if (_isInMonopol) CloseMonopol();
            else if (_isInBubbleShooter) CloseBubbleShooter();
            else if (_isInGames) CloseGamesMenu();
            else if (_activeOfficeKind is OfficeKind kind)
                BackFromOfficeEditor(kind switch
                {
                    OfficeKind.Spreadsheets => SpreadsheetsView,
                    OfficeKind.Presentations => PresentationsView,
                    _ => DocumentsView
                });
            else if (_isInNotes) CloseNotes();
            else if (_isInFiles) CloseFiles();
            else if (_isInTodo) CloseTodo();
            else if (_isInApps) CloseApps();
            else if (_isInTools) CloseTools();
        }

        /// <summary>
        /// Visar en kort notis nere i hörnet som tonas bort efter några sekunder.
        /// </summary>
        private void ShowToast(string title, string body, bool playSound = false)
        {
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = body, Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            var toast = new Border
            {
                Child = text,
                Width = 300,
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 8, 0, 0),
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x14, 0x18, 0x24)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1)
            };
            ToastPanel.Children.Add(toast);
            if (playSound && UserSettings.SoundEnabled) System.Media.SystemSounds.Asterisk.Play();
            var fade = new DoubleAnimation { From = 1, To = 0, BeginTime = TimeSpan.FromSeconds(5), Duration = TimeSpan.FromMilliseconds(400) };
            fade.Completed += (_, _) => ToastPanel.Children.Remove(toast);
            toast.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Öppnar spelmenyn och sedan Monopol, som NavigateToChess gör för schack.
        /// </summary>
        private void NavigateToMonopol()
        {
            NavigateToFeature(2);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                GameCardMonopol_Click(this, new RoutedEventArgs());
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// En mapp under %LOCALAPPDATA%\DravoLor; skapas om den saknas.
        /// </summary>
        private static string DravoLorDataDir(string name)
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravoLor", name);
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }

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
    }

    /// <summary>
    /// En träff i funktionssökningen: rubrik, undertext, sökord och vad som öppnas.
    /// </summary>
    internal sealed record SearchEntry(string Title, string Subtitle, string[] Keywords, Action Activate);
}
