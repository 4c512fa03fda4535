using System;
using System.Diagnostics;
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
using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DravoLor
{
    public partial class MainWindow : Window
    {
        private const string LicensingRepo = "https://marketplace.example/licensing";
        private const string LicensingApi  = "https://api.marketplace.example/contents/licensing";
        private const string AppsRepo      = "https://apps.marketplace.example/apps";
        // ─── Licensing state ───
        private readonly string? _previewTier;

        /// <summary>
        /// Builds the About dialog in code. It is owned by this window, so CenterOwner places it
        /// over the shell, and ShowDialog keeps it modal.
        /// </summary>
        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Window { Title = "About DravoLor OS",
                Width = 380, Height = 300, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = this, ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStyle = System.Windows.WindowStyle.SingleBorderWindow,
                Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#111114")) };
            var sp = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
            sp.Children.Add(new System.Windows.Controls.TextBlock { Text = "DravoLor OS\n", FontSize = 18, FontWeight = System.Windows.FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White) });
            sp.Children.Add(new System.Windows.Controls.TextBlock { Text = "A clean, professional desktop environment\nbuilt with WPF and .NET.\n", Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xB4)), TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 13 });

            const string migBase = "https://marketplace.example/migration";
            var migRepoBtn = new System.Windows.Controls.Button {
                Content = "Repository", Width = 100, Height = 28, Margin = new Thickness(0,4,4,0),
                Background = new SolidColorBrush(Color.FromRgb(0x25,0x25,0x2E)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xC0,0xC0,0xD0)),
                BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            // UseShellExecute must be true so the URL opens in the default browser. With it false,
            // Process.Start would try to run the URL as a program.
            migRepoBtn.Click += (_, __) => Process.Start(new ProcessStartInfo("https://marketplace.example/") { UseShellExecute = true });
            sp.Children.Add(migRepoBtn);

            sp.Children.Add(new System.Windows.Controls.Border {
                Background = new SolidColorBrush(Color.FromRgb(0x1A,0x1A,0x20)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x34,0x34,0x40)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14,12,14,12), Margin = new Thickness(0,6,0,0),
                Child = new System.Windows.Controls.StackPanel { Children = {
                    new System.Windows.Controls.TextBlock { Text="🎓 MX Learning", FontSize=14,
                        FontWeight=System.Windows.FontWeights.Bold, Foreground=System.Windows.Media.Brushes.White},
                    new System.Windows.Controls.TextBlock { Text="Migration guides from mathematics software",
                        FontSize=11, Foreground=new SolidColorBrush(Color.FromRgb(0x88,0x88,0x94)),
                        Margin=new Thickness(0,2,0,10)},
                    MigLink("Mathematica → .NET",   "mathematica.md"),
                    MigLink("Mathematica → Python",  "mathematica_python.md"),
                    MigLink("Maple → .NET",          "maple.md"),
                    MigLink("Maple → Python",        "maple_python.md"),
                    MigLink("MATLAB → Python",       "matlab.md"),
                    MigLink("MATLAB → .NET",         "matlab_dotnet.md"),
                    MigLink("Computer Algebra Systems", "cas.md"),
                }, Orientation=System.Windows.Controls.Orientation.Vertical }
            });

            // A local function may be called above its declaration, so the links above can use it.
            // Each link loads migBase + "/" + file, e.g. "maple.md" gives
            // ".../migration/maple.md".
            System.Windows.Controls.Button MigLink(string label, string file) {
                var b = new System.Windows.Controls.Button {
                    Content = "◈  " + label,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xC0,0xC0,0xD8)),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new Thickness(0), Padding = new Thickness(0,3,0,3),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    FontSize = 12,
                    Template = NoHoverTemplate() };
                // The guide is a Markdown page, so it opens in the default browser as the
                // Repository button does; the PDF loader cannot read it.
                b.Click += (_, __) => Process.Start(new ProcessStartInfo($"{migBase}/{file}") { UseShellExecute = true });
                return b;
            }
            dlg.Content = sp;
            dlg.ShowDialog();
        }

        /// <summary>Opens the settings dialog over the shell.</summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e) => new SettingsWindow { Owner = this }.ShowDialog();

        /// <summary>Opens the contact form over the shell.</summary>
        private void ContactButton_Click(object sender, RoutedEventArgs e) => new ContactFormWindow { Owner = this }.ShowDialog();

        private bool NotesEditingMode = false; // false = Login, true = Chat
        private bool NotesPickingReceiver = false;
        private bool NotesSelectText = false;

        private void MessagingAutoStartCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.CheckBox cb)
            {
                // IsChecked is bool?; an indeterminate (null) state counts as off. The task is not
                // awaited.
                _ = SetAutoStartEnabledAsync(cb.IsChecked == true);
            }
        }
    }
}
