/*
 * Draws the bubble-shooter game onto GameCanvas by clearing it and rebuilding every shape from
 * _bubbleState on each RenderBoard call: grid bubbles, a dashed aim preview, popping and falling
 * animations, then the shooter, level badge and next-color preview. Logical board coordinates go
 * through ToRender, which returns a canvas point plus a scale used to size each bubble. The same
 * partial class also handles file drag-and-drop into a modal AI window, opens the drawing overlay,
 * and builds an ordered list of AI clients from the stored API keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DravoLor.Games.BubbleShooter;
using DravoLor.Services;

namespace DravoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Does nothing while there is no game state; otherwise redraws everything in one pass, and
        /// because later Canvas children paint over earlier ones, the order of the sections below
        /// sets the stacking from grid up to the badge.
        /// </summary>
        private void RenderBoard()
        {
            if (_bubbleState == null) return;
            GameCanvas.Children.Clear();
            // The old shapes were just removed, so these references are dropped; _flyingBubble is
            // set again only when the shooter is drawn.
            _aimLine = null; _flyingBubble = null;

            // Draw grid
            var grid = _bubbleState.Grid;
            for (int r = 0; r < HexGrid.MaxRows; r++)
                for (int c = 0; c < HexGrid.Cols; c++)
                {
                    int color = grid[r, c];
                    // A negative cell value marks an empty slot, so nothing is drawn there.
                    if (color < 0) continue;
                    var (cx, cy) = HexGrid.GetCenter(r, c);
                    AddBubbleAtLogical(cx, cy, color);
                }

            // Trajectory preview
            if (_bubbleState.Status == GameStatus.Aiming && _aimY < _bubbleState.ShootY - 10)
            {
                // This runs only while aiming with the aim point more than 10 units above ShootY,
                // and it asks the state for the predicted path as a list of logical points.
                var traj = _bubbleState.PredictTrajectory(_aimX, _aimY, 3);
                // At least two points are needed to draw a line; a shorter result skips both the
                // path and the end ring.
                if (traj.Count > 1)
                {
                    var path = new System.Windows.Shapes.Polyline
                    {
                        Stroke = new SolidColorBrush(Color.FromArgb(200, 0xFF, 0xFF, 0xFF)),
                        StrokeThickness = 2,
                        StrokeDashArray = new DoubleCollection { 3, 4 },
                        IsHitTestVisible = false,
                    };
                    foreach (var (px, py) in traj)
                    {
                        // Only the position is kept, because the dashed line has a fixed thickness
                        // regardless of scale.
                        var (rx, ry, _) = ToRender(px, py);
                        path.Points.Add(new Point(rx, ry));
                    }
                    GameCanvas.Children.Add(path);

                    // Shadow ring at end of trajectory
                    var endPt = traj[^1];
                    // The end ring uses the scale at the last point, so it matches the size a
                    // bubble would have there, and it is centred by offsetting half its diameter.
                    var (ex, ey, scale) = ToRender(endPt.x, endPt.y);
                    double ringDiameter = HexGrid.Diameter * scale;
                    var ring = new System.Windows.Shapes.Ellipse
                    {
                        Width = ringDiameter,
                        Height = ringDiameter,
                        Stroke = new SolidColorBrush(Color.FromArgb(128, 0xFF, 0xFF, 0xFF)),
                        StrokeThickness = 1.5,
                        StrokeDashArray = new DoubleCollection { 2, 3 },
                        IsHitTestVisible = false,
                    };
                    Canvas.SetLeft(ring, ex - ringDiameter / 2);
                    Canvas.SetTop(ring, ey - ringDiameter / 2);
                    GameCanvas.Children.Add(ring);
                }
            }

            // Popping bubbles: grow and fade out
            var now = DateTime.UtcNow;
            foreach (var popping in _bubbleState.Popping)
            {
                // Progress t runs from 0 to 1 over 280 ms and is then held at 1. At 140 ms t is
                // 0.5, which gives scale 1.3 and opacity 0.5; from 280 ms on, the bubble sits at
                // 1.6 times size and is fully transparent.
                double t = (now - popping.Start).TotalMilliseconds / 280.0;
                if (t > 1) t = 1;
                double scaleVal = 1 + 0.6 * t;
                double fade = 1 - t;
                var (px, py, rs) = ToRender(popping.X, popping.Y);
                double diameter = HexGrid.Diameter * rs * scaleVal;
                var bubble = CreateBubble(popping.Color);
                bubble.Width = diameter; bubble.Height = diameter;
                bubble.Opacity = fade;
                Canvas.SetLeft(bubble, px - diameter / 2);
                Canvas.SetTop(bubble, py - diameter / 2);
                bubble.IsHitTestVisible = false;
                GameCanvas.Children.Add(bubble);
            }

            // Falling bubbles
            foreach (var falling in _bubbleState.Falling)
            {
                // A falling bubble stays opaque until it passes floor (BoardHeight minus
                // Diameter), then fades linearly to zero over 72 units. For example, 36 units past
                // the floor gives opacity 0.5, and Math.Max keeps deeper values at 0.
                double floor = HexGrid.BoardHeight - HexGrid.Diameter;
                double opacity = 1.0;
                if (falling.Y > floor)
                    opacity = Math.Max(0, 1 - (falling.Y - floor) / 72);
                var (fx, fy, fs) = ToRender(falling.X, falling.Y);
                double fd = HexGrid.Diameter * fs;
                var bubble = CreateBubble(falling.Color);
                bubble.Opacity = opacity;
                bubble.Width = fd; bubble.Height = fd;
                Canvas.SetLeft(bubble, fx - fd / 2);
                Canvas.SetTop(bubble, fy - fd / 2);
                bubble.IsHitTestVisible = false;
                GameCanvas.Children.Add(bubble);
            }

            // Flying bubble / shooter
            if (_bubbleState.Status != GameStatus.Won && _bubbleState.Status != GameStatus.Lost)
            {
                // The shooter, badge and preview are drawn only while the game is neither won nor
                // lost, and passing isShooter records the shooter shape in _flyingBubble.
                AddBubbleAtLogical(_bubbleState.ShootX, _bubbleState.ShootY, _bubbleState.CurrentColor, isShooter: true);

                // Level badge below shooter
                var badge = new Border
                {
                    Width = 56, Height = 56,
                    CornerRadius = new CornerRadius(28),
                    Background = new SolidColorBrush(Color.FromRgb(61, 20, 40)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
                    BorderThickness = new Thickness(2),
                    Child = new TextBlock
                    {
                        Text = _bubbleState.Level.Level.ToString(),
                        Foreground = new SolidColorBrush(Color.FromRgb(255, 217, 61)),
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = 20,
                        FontWeight = FontWeights.Bold,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    }
                };
                badge.IsHitTestVisible = false;
                // The badge uses fixed canvas coordinates: a 56-unit circle placed from x 188, 32
                // units below the board plus TopOffset.
                Canvas.SetLeft(badge, 188);
                Canvas.SetTop(badge, HexGrid.BoardHeight + TopOffset + 32);
                GameCanvas.Children.Add(badge);

                // "Next" preview bubble
                var next = CreateBubble(_bubbleState.NextColor, scale: 0.55);
                // The preview keeps CreateBubble's own size at 0.55 scale and is not passed
                // through ToRender, so its position here is absolute canvas space.
                Canvas.SetLeft(next, 385.2);
                Canvas.SetTop(next, HexGrid.BoardHeight + TopOffset + 40);
                next.IsHitTestVisible = false;
                next.Opacity = 0.8;
                GameCanvas.Children.Add(next);
            }
        }

        /// <summary>
        /// The logical point is the bubble's centre; the size comes from the ToRender scale and
        /// replaces the default size that CreateBubble sets.
        /// </summary>
        private void AddBubbleAtLogical(double lx, double ly, int color, bool isShooter = false)
        {
            var (rx, ry, scale) = ToRender(lx, ly);
            double diameter = HexGrid.Diameter * scale;
            var bubble = CreateBubble(color);
            bubble.Width = diameter; bubble.Height = diameter;
            Canvas.SetLeft(bubble, rx - diameter / 2);
            Canvas.SetTop(bubble, ry - diameter / 2);
            if (isShooter) _flyingBubble = bubble;
            GameCanvas.Children.Add(bubble);
        }

        private void UpdateAimLine()
        {
        }

        private System.Windows.Shapes.Ellipse CreateBubble(int colorIndex, double scale = 1)
        {
            // The index wraps modulo the palette length, so a palette of N colors maps index N+1
            // to 1.
            var c = BubblePalette.Colors[colorIndex % BubblePalette.Colors.Length];
            var ellipse = new System.Windows.Shapes.Ellipse
            {
                Width = HexGrid.Radius * scale * 2,
                Height = HexGrid.Radius * scale * 2,
            };

            // The highlight origin sits up and left of centre: the lightened color is at the
            // origin, the base color at 0.55, and the darkened color at the rim, giving a shaded
            // sphere look.
            var gradient = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.35, 0.3),
                Center = new Point(0.5, 0.5),
                RadiusX = 0.65, RadiusY = 0.65
            };
            gradient.GradientStops.Add(new GradientStop(LightenColor(c, 0.5f), 0));
            gradient.GradientStops.Add(new GradientStop(c, 0.55));
            gradient.GradientStops.Add(new GradientStop(DarkenColor(c, 0.65f), 1));

            ellipse.Fill = gradient;
            // A zero-depth shadow in the bubble's own color acts as a soft glow all around rather
            // than an offset shadow.
            ellipse.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = c,
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.5
            };
            return ellipse;
        }

        /// <summary>
        /// Each channel moves toward 255 by the given fraction, and the cast truncates. For R 100
        /// and factor 0.5, that is 100 + 155 × 0.5 = 177.5, which becomes 177.
        /// </summary>
        private static Color LightenColor(Color c, float factor)
            => Color.FromRgb(
                (byte)Math.Clamp(c.R + (255 - c.R) * factor, 0, 255),
                (byte)Math.Clamp(c.G + (255 - c.G) * factor, 0, 255),
                (byte)Math.Clamp(c.B + (255 - c.B) * factor, 0, 255));

        /// <summary>
        /// Each channel is scaled by the factor, so 0.65 turns 200 into 130.
        /// </summary>
        private static Color DarkenColor(Color c, float factor)
            => Color.FromRgb(
                (byte)Math.Clamp(c.R * factor, 0, 255),
                (byte)Math.Clamp(c.G * factor, 0, 255),
                (byte)Math.Clamp(c.B * factor, 0, 255));

        /// <summary>
        /// Exposes the private chain builder to other code in the assembly without an instance.
        /// </summary>
        internal static List<IAiClient> BuildProviderChainStatic() => BuildProviderChain();

        /// <summary>
        /// Show opens the overlay without blocking this window.
        /// </summary>
        private void OpenDrawing()
        {
            var w = new DrawingOverlayWindow();
            w.Show();
        }

        private void MainWindow_DragOver(object sender, DragEventArgs e)
        {
            // The copy cursor is offered only when the drag carries files; anything else is
            // refused.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
            if (files == null || files.Length == 0) return;
            // Only the first dropped file is used, and a path that is not an existing file, such
            // as a folder, is ignored.
            string path = files[0];
            if (!File.Exists(path)) return;

            // Owner keeps the dialog tied to this window, and ShowDialog blocks until it closes.
            var fileAi = new FileDropAiWindow(path) { Owner = this };
            fileAi.ShowDialog();
        }

        /// <summary>
        /// The Gemini models are added first, then the Groq models, and each group is included only
        /// when its key is not blank, so the list is empty when neither key is set.
        /// </summary>
        private static List<IAiClient> BuildProviderChain()
        {
            var chain = new List<IAiClient>();
            var groqKey = ApiKeyStore.Get(ApiKeyStore.ProviderGroq);
            var geminiKey = ApiKeyStore.Get(ApiKeyStore.ProviderGemini);
            if (!string.IsNullOrWhiteSpace(geminiKey))
            {
                chain.Add(new GeminiClient(geminiKey, "gemini-2.5-flash"));
                chain.Add(new GeminiClient(geminiKey, "gemini-2.5-flash-lite"));
                chain.Add(new GeminiClient(geminiKey, "gemini-2.0-flash"));
            }
            if (!string.IsNullOrWhiteSpace(groqKey))
            {
                chain.Add(new GroqClient(groqKey, "gemma2-9b-it"));
                chain.Add(new GroqClient(groqKey, "llama-3.3-70b-versatile"));
                chain.Add(new GroqClient(groqKey, "llama-3.1-8b-instant"));
            }
            return chain;
        }
    }
}
