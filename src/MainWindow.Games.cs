/*
 * Runs the games area of the main window. It cross-fades between the games menu, two embedded web
 * games and a built-in bubble shooter, and drives the shooter's level select, game loop and mouse
 * aim. Each open or close handler first checks an "in" flag, fades the current view out, and swaps
 * visibility only in that fade's Completed callback before fading the target in. The web games
 * create their WebView2 environment once and navigate on every open. The bubble shooter keeps one
 * GameState that a 16 ms dispatcher timer advances and redraws, and mouse points are mapped from
 * rendered perspective coordinates back to logical board coordinates before aiming or shooting.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DravoLor.Games.BubbleShooter;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using RegistryKey = Microsoft.Win32.RegistryKey;
using RegistryKeyPermissionCheck = Microsoft.Win32.RegistryKeyPermissionCheck;
using Image = System.Windows.Controls.Image;

namespace DravoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Decides whether the bubble shooter leaves from and returns to PageView rather than GlobeView
    /// when the games menu is not the visible view.
    /// </summary>
    private bool _isPageView;
    /// <summary>
    /// True while the games menu is the active view. A game's fade-out clears it and a return to
    /// the menu sets it again.
    /// </summary>
    private bool _isInGames;

    // ===== Chess =====
    private bool _isInChess;
    /// <summary>
    /// Set only after EnsureCoreWebView2Async succeeds, so a failed initialisation is tried again
    /// on the next open.
    /// </summary>
    private bool _chessInitialized;

    // ===== Monopol =====
    private bool _isInMonopol;
    /// <summary>
    /// Same rule as the Chess flag: set only after a successful WebView2 initialisation.
    /// </summary>
    private bool _monopolInitialized;

    // ===== Bubble Shooter =====
    private bool _isInBubbleShooter;
    /// <summary>
    /// State of the level being played. It is null until the first StartLevel, and the tick, label
    /// and overlay handlers return early while it is null.
    /// </summary>
    private GameState? _bubbleState;
    /// <summary>
    /// Timer that drives the game loop. It is null whenever the loop is stopped and a new one is
    /// created on each start.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _bubbleTimer;
    /// <summary>
    /// Zero-based page of the level grid, with 100 levels per page. The page buttons keep it
    /// between 0 and 9.
    /// </summary>
    private int _bubbleCurrentPage;
    private Line? _aimLine;
    /// <summary>
    /// Aim target in logical board coordinates, not rendered ones. StartLevel resets it to x 216, y
    /// 0.
    /// </summary>
    private double _aimX;
    private double _aimY;
    /// <summary>
    /// CloseBubbleShooter reads this to choose the view it fades back to.
    /// </summary>
    private bool _bubbleCameFromGames;
    /// <summary>
    /// Six animation frames, loaded once and kept. The field stays null until LoadBeaverFrames
    /// runs.
    /// </summary>
    private BitmapImage[]? _beaverFrames;
    /// <summary>
    /// Frame index and tick counter for the beaver animation. The frame advances once every 12 game
    /// ticks.
    /// </summary>
    private int _beaverFrameIndex;
    private int _beaverTickCount;

    /// <summary>
    /// Pixels added to a logical y to get its rendered y. ToLogical subtracts the same amount.
    /// </summary>
    private const double TopOffset = 14.0;
    /// <summary>
    /// Horizontal scale at logical y 0. It grows linearly to 1.0 at HexGrid.BoardHeight.
    /// </summary>
    private const double PerspectiveTop = 0.62;

    private static readonly TimeSpan ViewSwitchFade = TimeSpan.FromMilliseconds(220);

    // ===== Chess Click Handler =====
    private async void GameCardChess_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before the animation starts, so a second click during the 220 ms fade
        // does nothing.
        if (_isInChess) return;
        _isInChess = true;

        DoubleAnimation fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        // Visibility is swapped only here, so the menu stays on screen while it fades.
        fadeOut.Completed += async (_, _) =>
        {
            GamesMenuView.Visibility = Visibility.Collapsed;
            _isInGames = false;
            ChessView.Visibility = Visibility.Visible;
            ChessView.Opacity = 0;

            DoubleAnimation fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            ChessView.BeginAnimation(OpacityProperty, fadeIn);

            // The view is already fading in while WebView2 starts, so the player sees the panel
            // before the page loads.
            await InitializeChessWebViewAsync();
        };

        GamesMenuView.BeginAnimation(OpacityProperty, fadeOut);
        // The handler returns as soon as the fade starts; all further work runs in the Completed
        // callback.
        await Task.CompletedTask;
    }

    private async Task InitializeChessWebViewAsync()
    {
        try
        {
            // The environment is created once per control. Later opens go straight to Navigate,
            // which reloads the page each time.
            if (!_chessInitialized)
            {
                // Lagra Chess user data i en dedikerad mapp så WebView2 får Write-behörigheter
                string userData = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DravoLor", "WebView2");
                Directory.CreateDirectory(userData);
                // The null browser folder lets WebView2 use the installed runtime, and userData
                // becomes its writable profile folder.
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await ChessWebView.EnsureCoreWebView2Async(env);
                _chessInitialized = true;
            }
            ChessWebView.CoreWebView2.Navigate("https://www.chess.com/play/online");
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing runtime or an unwritable folder, ends here.
            // _chessInitialized stays false, so the next open tries again.
            MessageBox.Show(
                "Kunde inte initialisera WebView2: " + ex.Message + "\n\nKontrollera att Microsoft Edge WebView2 Runtime är installerat. Hämta gratis från https://developer.microsoft.com/microsoft-edge/webview2/",
                "Chess", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CloseChess()
    {
        // Closing does nothing unless Chess is open. The view then fades out and the menu fades
        // in, reversing GameCardChess_Click.
        if (!_isInChess) return;

        DoubleAnimation fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            ChessView.Visibility = Visibility.Collapsed;
            _isInChess = false;

            _isInGames = true;
            GamesMenuView.Visibility = Visibility.Visible;
            GamesMenuView.Opacity = 0;

            DoubleAnimation fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            GamesMenuView.BeginAnimation(OpacityProperty, fadeIn);
        };

        ChessView.BeginAnimation(OpacityProperty, fadeOut);
    }

    // ===== Monopol Click Handler =====
    private async void GameCardMonopol_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as GameCardChess_Click, with MonopolView as the target.
        if (_isInMonopol) return;
        _isInMonopol = true;

        DoubleAnimation fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += async (_, _) =>
        {
            GamesMenuView.Visibility = Visibility.Collapsed;
            _isInGames = false;
            MonopolView.Visibility = Visibility.Visible;
            MonopolView.Opacity = 0;

            DoubleAnimation fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            MonopolView.BeginAnimation(OpacityProperty, fadeIn);

            await InitializeMonopolWebViewAsync();
        };

        GamesMenuView.BeginAnimation(OpacityProperty, fadeOut);
        await Task.CompletedTask;
    }

    private async Task InitializeMonopolWebViewAsync()
    {
        try
        {
            // Uses the same user-data folder as Chess, so both WebView2 controls share one profile
            // location.
            if (!_monopolInitialized)
            {
                // Lagra Monopol user data i en dedikerad mapp så WebView2 får Write-behörigheter
                string userData = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DravoLor", "WebView2");
                Directory.CreateDirectory(userData);
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await MonopolWebView.EnsureCoreWebView2Async(env);
                _monopolInitialized = true;
            }
            // Navigate runs on every open, so the game page starts fresh each time.
            MonopolWebView.CoreWebView2.Navigate("https://richup.io/");
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Kunde inte initialisera WebView2: " + ex.Message + "\n\nKontrollera att Microsoft Edge WebView2 Runtime är installerat. Hämta gratis från https://developer.microsoft.com/microsoft-edge/webview2/",
                "Monopol", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CloseMonopol()
    {
        // Mirrors CloseChess: MonopolView fades out, then the games menu fades in.
        if (!_isInMonopol) return;

        DoubleAnimation fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            MonopolView.Visibility = Visibility.Collapsed;
            _isInMonopol = false;

            _isInGames = true;
            GamesMenuView.Visibility = Visibility.Visible;
            GamesMenuView.Opacity = 0;

            DoubleAnimation fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            GamesMenuView.BeginAnimation(OpacityProperty, fadeIn);
        };

        MonopolView.BeginAnimation(OpacityProperty, fadeOut);
    }

    // ===== Bubble Shooter =====
    private void OpenBubbleShooter()
    {
        if (_isInBubbleShooter) return;
        _isInBubbleShooter = true;
        // Set to true on every open, then read on close to choose the return view.
        _bubbleCameFromGames = true;

        LoadBeaverFrames();

        // Progress is reloaded through GameProgress.Load on each open, so the grid shows the saved
        // unlock state.
        _bubbleProgress = GameProgress.Load();
        _bubbleCurrentPage = 0;

        // The level grid is built before the fade, so it is ready when BubbleShooterView fades in.
        ShowLevelSelect();

        FrameworkElement? current;
        // The source view is the games menu if it is visible, otherwise PageView or GlobeView
        // depending on _isPageView.
        if (GamesMenuView.Visibility == Visibility.Visible) current = GamesMenuView;
        else if (_isPageView) current = PageView;
        else current = GlobeView;

        // The view toggle stays hidden during the game. CloseBubbleShooter shows it again only
        // when returning to PageView or GlobeView.
        ViewToggleButton.Visibility = Visibility.Collapsed;

        DoubleAnimation fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            current.Visibility = Visibility.Collapsed;
            // The menu is collapsed as well, so it is hidden even when the source view was another
            // one.
            GamesMenuView.Visibility = Visibility.Collapsed;

            BubbleShooterView.Visibility = Visibility.Visible;
            BubbleShooterView.Opacity = 0;

            DoubleAnimation fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            BubbleShooterView.BeginAnimation(OpacityProperty, fadeIn);
        };

        current.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void CloseBubbleShooter()
    {
        if (!_isInBubbleShooter) return;
        // The timer stops before the fade, so the board no longer updates while it disappears.
        StopBubbleTimer();

        DoubleAnimation fadeOut = new DoubleAnimation { From = 1, To = 0, Duration = ViewSwitchFade };
        fadeOut.Completed += (_, _) =>
        {
            BubbleShooterView.Visibility = Visibility.Collapsed;
            _isInBubbleShooter = false;

            FrameworkElement target;
            if (_bubbleCameFromGames)
            {
                _isInGames = true;
                target = GamesMenuView;
            }
            else if (_isPageView)
            {
                target = PageView;
                ViewToggleButton.Visibility = Visibility.Visible;
            }
            else
            {
                target = GlobeView;
                ViewToggleButton.Visibility = Visibility.Visible;
            }

            target.Visibility = Visibility.Visible;
            target.Opacity = 0;

            DoubleAnimation fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = ViewSwitchFade };
            target.BeginAnimation(OpacityProperty, fadeIn);
        };

        BubbleShooterView.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void LoadBeaverFrames()
    {
        // Frames load only once. Later opens reuse the frozen bitmaps.
        if (_beaverFrames != null) return;
        _beaverFrames = new BitmapImage[6];
        for (int i = 0; i < 6; i++)
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri($"pack://application:,,,/Games/BubbleShooter/Assets/beaver_{i + 1}.png");
            // OnLoad reads the whole image during EndInit. Freeze makes the bitmap read-only, so
            // it can be reused freely.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            _beaverFrames[i] = bmp;
        }
    }

    /// <summary>
    /// Called on every game tick. It steps the frame every 12 ticks and applies a slow breathing
    /// scale to the beaver.
    /// </summary>
    private void UpdateBeaverAnimation()
    {
        if (_beaverFrames == null) return;

        _beaverTickCount++;
        if (_beaverTickCount >= 12)
        {
            _beaverTickCount = 0;
            _beaverFrameIndex = (_beaverFrameIndex + 1) % _beaverFrames.Length;
            BeaverImage.Source = _beaverFrames[_beaverFrameIndex];
        }

        // DateTime ticks are 100 ns, so dividing by 100,000 gives 10 ms units. Wrapping at 2000
        // makes a 20 second cycle.
        double t = (DateTime.UtcNow.Ticks / 100_000.0) % 2000.0;
        // Scale swings between 0.975 and 1.025. For example, t = 500 gives sin(π/2) = 1, so the
        // scale is 1.025.
        double scale = 1.0 + Math.Sin(t / 2000.0 * Math.PI * 2.0) * 0.025;
        BeaverScale.ScaleX = scale;
        BeaverScale.ScaleY = scale;
    }

    // ===== Level Select =====
    private void ShowLevelSelect()
    {
        BubbleTitle.Text = "BUBBLE SHOOTER";
        LevelSelectScreen.Visibility = Visibility.Visible;
        BubbleGameScreen.Visibility = Visibility.Collapsed;
        GameOverlay.Visibility = Visibility.Collapsed;
        // Stopping the timer here halts a level that is still running when the player returns to
        // the grid.
        StopBubbleTimer();
        BuildLevelGrid();
    }

    private void BuildLevelGrid()
    {
        LevelGrid.Items.Clear();
        // Page 0 covers levels 1 to 100 and page 1 covers 101 to 200. Math.Min cuts the last page
        // at LevelGenerator.TotalLevels.
        int start = _bubbleCurrentPage * 100 + 1;
        int end = Math.Min(start + 100 - 1, LevelGenerator.TotalLevels);

        for (int i = start; i <= end; i++)
        {
            // The loop variable is copied because a for-loop variable is shared by all iterations.
            // A lambda capturing i would start the wrong level.
            int level = i;
            // A level is unlocked up to HighestUnlocked. Completion is looked up separately, and
            // the green completed tint takes priority over the unlocked tint.
            bool unlocked = i <= _bubbleProgress.HighestUnlocked;
            bool completed = _bubbleProgress.CompletedLevels.Contains(i);

            var btn = new Button
            {
                Content = i.ToString(),
                Width = 60,
                Height = 60,
                Margin = new Thickness(4),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Foreground = unlocked
                    ? new SolidColorBrush(Color.FromRgb(245, 245, 245))
                    : new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
                Background = completed
                    ? new SolidColorBrush(Color.FromArgb(64, 110, 231, 138))
                    : (unlocked
                        ? new SolidColorBrush(Color.FromArgb(24, 255, 255, 255))
                        : new SolidColorBrush(Color.FromArgb(8, 255, 255, 255))),
                BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = unlocked ? Cursors.Hand : Cursors.Arrow,
                IsEnabled = unlocked
            };

            // The template replaces the button's default look with a Border of radius 30, which
            // makes the 60×60 button a circle. Bindings pass Background, BorderBrush and
            // BorderThickness through, so the colours chosen above show.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(30));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            template.VisualTree = border;
            btn.Template = template;

            // Only unlocked levels get a click handler. Locked ones are also disabled.
            if (unlocked)
            {
                btn.Click += (_, _) => StartLevel(level);
            }

            LevelGrid.Items.Add(btn);
        }

        // The page count of 10 and the next-page limit of 9 are fixed here, independent of
        // TotalLevels.
        LevelPageLabel.Text = $"Sida {_bubbleCurrentPage + 1} / 10  ·  Nivå {start}-{end}";
        LevelPrevPageButton.IsEnabled = _bubbleCurrentPage > 0;
        LevelNextPageButton.IsEnabled = _bubbleCurrentPage < 9;
    }

    private void LevelPrevPage_Click(object sender, RoutedEventArgs e)
    {
        // The grid is rebuilt only when the page actually changes.
        if (_bubbleCurrentPage > 0) { _bubbleCurrentPage--; BuildLevelGrid(); }
    }

    private void LevelNextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_bubbleCurrentPage < 9) { _bubbleCurrentPage++; BuildLevelGrid(); }
    }

    // ===== Start Level =====
    private void StartLevel(int level)
    {
        // Each start builds a new GameState from freshly generated level data, so retrying a level
        // starts from a clean board.
        var levelData = LevelGenerator.Generate(level);
        _bubbleState = new GameState(levelData);

        BubbleTitle.Text = $"BUBBLE SHOOTER — Nivå {level}";
        LevelLabel.Text = $"Nivå {level}  ·  {levelData.ColorCount} färger";
        if (_beaverFrames != null) BeaverImage.Source = _beaverFrames[0];
        _beaverFrameIndex = 0;
        _beaverTickCount = 0;
        UpdateShotsLabel();

        LevelSelectScreen.Visibility = Visibility.Collapsed;
        BubbleGameScreen.Visibility = Visibility.Visible;
        GameOverlay.Visibility = Visibility.Collapsed;

        // 216 is also the perspective centre used by ToRender and ToLogical, so the aim starts at
        // the horizontal middle of the board.
        _aimX = 216.0;
        _aimY = 0;

        RenderBoard();
        // StartBubbleTimer stops any running timer first, so restarting from the overlay never
        // leaves two loops running.
        StartBubbleTimer();
    }

    private void UpdateShotsLabel()
    {
        if (_bubbleState == null) return;
        // The combo text appears only when the last shot dropped bubbles, that is when
        // LastShotCombo is above 0.
        string combo = _bubbleState.LastShotCombo > 0
            ? $"   ⚡ +{_bubbleState.LastShotCombo} drop"
            : "";
        ShotsLabel.Text = $"Skott kvar: {_bubbleState.ShotsRemaining}{combo}";
        // N0 formats the score with thousands separators and no decimals, using the current
        // culture.
        ScoreLabel.Text = _bubbleState.Score.ToString("N0");
    }

    // ===== Game Loop =====
    private void StartBubbleTimer()
    {
        StopBubbleTimer();
        _bubbleTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _bubbleTimer.Tick += (_, _) => BubbleTick();
        _bubbleTimer.Start();
    }

    private void StopBubbleTimer()
    {
        _bubbleTimer?.Stop();
        _bubbleTimer = null;
    }

    /// <summary>
    /// Each tick advances the animations and beaver, steps any shot in flight, redraws, checks for
    /// the end of the game, then refreshes the labels.
    /// </summary>
    private void BubbleTick()
    {
        if (_bubbleState == null) return;
        _bubbleState.TickAnimations();
        UpdateBeaverAnimation();

        if (_bubbleState.Status == GameStatus.Shooting)
        {
            // The shot moves up to two steps per tick and stops early once TickShoot returns true,
            // so one tick never runs past the shot's end.
            for (int i = 0; i < 2; i++)
                if (_bubbleState.TickShoot()) break;
        }

        RenderBoard();

        if (_bubbleState.Status == GameStatus.Won || _bubbleState.Status == GameStatus.Lost)
        {
            // The overlay waits until the popping and falling bubbles are gone, so the last pops
            // play out. HandleGameEnd stops the timer, so this runs once per game.
            if (_bubbleState.Popping.Count == 0 && _bubbleState.Falling.Count == 0)
            {
                HandleGameEnd();
            }
        }

        UpdateShotsLabel();
    }

    private void HandleGameEnd()
    {
        if (_bubbleState == null) return;
        StopBubbleTimer();

        if (_bubbleState.Status == GameStatus.Won)
        {
            // Only a win is recorded through MarkComplete. A loss leaves progress unchanged.
            _bubbleProgress.MarkComplete(_bubbleState.Level.Level);
            OverlayTitle.Text = "Nivå klar!";
            OverlaySubtitle.Text = $"Du klarade nivå {_bubbleState.Level.Level} med {_bubbleState.ShotsRemaining} skott till godo.";
            // On the last level the primary button offers to play again instead of a next level.
            OverlayPrimaryButton.Content = _bubbleState.Level.Level < LevelGenerator.TotalLevels ? "Nästa nivå" : "Spela igen";
        }
        else
        {
            OverlayTitle.Text = "Spelet är slut";
            // A loss with no shots left is reported as running out of shots. Any other loss means
            // the bubbles reached the bottom.
            OverlaySubtitle.Text = _bubbleState.ShotsRemaining <= 0
                ? "Du fick slut på skott. Försök igen!"
                : "Bubblorna nådde botten. Försök igen!";
            OverlayPrimaryButton.Content = "Försök igen";
        }
        GameOverlay.Visibility = Visibility.Visible;
    }

    private void OverlayPrimary_Click(object sender, RoutedEventArgs e)
    {
        if (_bubbleState == null) return;
        // A win moves to the next level, capped at TotalLevels so the last level replays. A loss
        // restarts the same level.
        int nextLevel = _bubbleState.Status == GameStatus.Won
            ? Math.Min(_bubbleState.Level.Level + 1, LevelGenerator.TotalLevels)
            : _bubbleState.Level.Level;
        StartLevel(nextLevel);
    }

    private void OverlaySecondary_Click(object sender, RoutedEventArgs e)
    {
        // ShowLevelSelect stops the timer and rebuilds the grid, so a level unlocked by the game
        // just finished appears at once.
        ShowLevelSelect();
    }

    // ===== Mouse Aim + Shoot =====
    private void GameCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        // Aim updates only while the status is Aiming, so mouse moves during a shot do not change
        // the stored target.
        if (_bubbleState == null || _bubbleState.Status != GameStatus.Aiming) return;
        Point pt = e.GetPosition(GameCanvas);
        var (lx, ly) = ToLogical(pt.X, pt.Y);
        _aimX = lx;
        _aimY = ly;
    }

    private void GameCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_bubbleState == null || _bubbleState.Status != GameStatus.Aiming) return;
        Point pt = e.GetPosition(GameCanvas);
        var (lx, ly) = ToLogical(pt.X, pt.Y);
        // The click point is converted to logical coordinates before the shot, because GameState
        // works in board space, not rendered space.
        _bubbleState.ShootAt(lx, ly);
        if (_aimLine != null) _aimLine.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Perspektiv-mappning
    /// </summary>
    private static double PerspectiveScaleAt(double logicalY)
    {
        // t is clamped to the range 0 to 1, so points above or below the board use the end scales
        // of 0.62 and 1.0. Halfway down, the scale is 0.62 + 0.38 × 0.5 = 0.81.
        double t = logicalY / HexGrid.BoardHeight;
        if (t < 0) t = 0;
        if (t > 1) t = 1;
        return PerspectiveTop + (1.0 - PerspectiveTop) * t;
    }

    private static (double, double, double) ToRender(double lx, double ly)
    {
        // Only x is pulled toward the centre at 216, and y is just shifted. For example, logical
        // (316, 0) has s = 0.62 and renders at (278, 14).
        double s = PerspectiveScaleAt(ly);
        double cx = 216.0;
        double rx = cx + (lx - cx) * s;
        double ry = ly + TopOffset;
        return (rx, ry, s);
    }

    private static (double, double) ToLogical(double rx, double ry)
    {
        // Because rendered y maps back to logical y by subtracting the offset alone, the scale can
        // be recomputed exactly before undoing the x scaling. For example, rendered (278, 14)
        // gives ly 0 and s 0.62, so lx = 216 + 62 / 0.62 = 316. The division is safe because s
        // never drops below 0.62.
        double ly = ry - TopOffset;
        double s = PerspectiveScaleAt(ly);
        double cx = 216.0;
        double lx = cx + (rx - cx) / s;
        return (lx, ly);
    }
}
