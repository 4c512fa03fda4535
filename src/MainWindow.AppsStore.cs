using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DravoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// The app store exits via BackToMain.
        /// </summary>
        private void AppsBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();

        /// <summary>
        /// Listar programmen vars namn eller utgivare innehåller <see cref="_appsFilter"/>, med
        /// version, storlek och en avinstallationsknapp (bara när programmet har en UninstallString).
        /// </summary>
        private void RefreshAppsList()
        {
            AppsListPanel.Children.Clear();
            foreach (var app in _allApps.Where(a => a.Name.Contains(_appsFilter, StringComparison.OrdinalIgnoreCase)
                                                     || a.Publisher.Contains(_appsFilter, StringComparison.OrdinalIgnoreCase)))
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var info = new StackPanel();
                info.Children.Add(new TextBlock { Text = app.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(242, 242, 242)) });
                info.Children.Add(new TextBlock
                {
                    Text = string.Join(" · ", new[] { app.Version, app.Publisher }.Where(t => t.Length > 0)),
                    FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(176, 200, 200, 216))
                });
                grid.Children.Add(info);
                var size = new TextBlock
                {
                    Text = app.Size > 0 ? FormatFileSize(app.Size) : "", Margin = new Thickness(12, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromArgb(176, 200, 200, 216))
                };
                Grid.SetColumn(size, 1);
                grid.Children.Add(size);
                var uninstall = new Button
                {
                    Content = "Avinstallera", Padding = new Thickness(10, 4, 10, 4), IsEnabled = app.UninstallString.Length > 0,
                    Background = new SolidColorBrush(Color.FromArgb(34, 255, 94, 94)), BorderThickness = new Thickness(0),
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 94, 94)), VerticalAlignment = VerticalAlignment.Center
                };
                uninstall.Click += (_, _) => UninstallApp(app);
                Grid.SetColumn(uninstall, 2);
                grid.Children.Add(uninstall);
                AppsListPanel.Children.Add(grid);
            }
        }

        /// <summary>
        /// Kör programmets UninstallString genom cmd efter en bekräftelse; cmd ber själv om
        /// administratörsrättigheter när avinstallationen kräver det.
        /// </summary>
        private void UninstallApp(InstalledApp app)
        {
            if (MessageBox.Show(this, $"Avinstallera {app.Name}?", "Appar",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c \"{app.UninstallString}\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kunde inte starta avinstallationen: " + ex.Message, "Appar",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AppsFilterInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            _appsFilter = AppsFilterInput.Text.Trim();
            RefreshAppsList();
        }
    }

    /// <summary>
    /// Ett installerat program, läst från registrets avinstallationsnycklar.
    /// </summary>
    internal sealed class InstalledApp
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string InstallLocation { get; set; } = "";
        public string UninstallString { get; set; } = "";
        public string QuietUninstallString { get; set; } = "";
        public string DisplayIcon { get; set; } = "";
        public long Size { get; set; }
    }
}
