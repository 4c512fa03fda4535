using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace DravoLor;

public partial class MainWindow
{
    private bool _isInApps;

    private void OpenApps()
    {
        // Repeated opens are ignored until CloseApps has fully finished.
        if (_isInApps) return;
        _isInApps = true;

        // Warm the registry BEFORE the animation starts so the list is
        // ready to show by the time the fade completes.
        FrameworkElement currentView = _isPageView ? PageView : GlobeView;

        // Hidden while the list is shown; the close fade restores it.
        ViewToggleButton.Visibility = Visibility.Collapsed;
        // Runs synchronously on every open, so the list is rebuilt from the registry each time.
        LoadInstalledApps();

        // Cross-fade instead of a hard cut.
        DoubleAnimation fadeOutCurrent = new DoubleAnimation
        {
            From = 1, To = 0,
            Duration = ViewSwitchFade
        };
        fadeOutCurrent.Completed += (_, _) =>
        {
            currentView.Visibility = Visibility.Collapsed;
            AppsView.Visibility = Visibility.Visible;
            // Starts transparent so the view doesn't flash at full opacity before the fade-in
            // begins.
            AppsView.Opacity = 0;

            DoubleAnimation fadeInApps = new DoubleAnimation
            {
                From = 0, To = 1,
                Duration = ViewSwitchFade
            };
            AppsView.BeginAnimation(OpacityProperty, fadeInApps);
        };
        currentView.BeginAnimation(OpacityProperty, fadeOutCurrent);
    }

    private void CloseApps()
    {
        if (!_isInApps) return;

        // Reverse the open-side fade for visual symmetry.
        DoubleAnimation fadeOutApps = new DoubleAnimation
        {
            From = 1, To = 0,
            Duration = ViewSwitchFade
        };
        fadeOutApps.Completed += (_, _) =>
        {
            AppsView.Visibility = Visibility.Collapsed;
            // The flag is cleared only after the fade-out finishes, so OpenApps during the fade is
            // ignored.
            _isInApps = false;

            // The view is chosen when the fade ends, so it follows _isPageView at that moment
            // rather than at click time.
            UIElement target = _isPageView ? PageView : GlobeView;
            target.Visibility = Visibility.Visible;
            target.Opacity = 0;
            ViewToggleButton.Visibility = Visibility.Visible;

            DoubleAnimation fadeInTarget = new DoubleAnimation
            {
                From = 0, To = 1,
                Duration = ViewSwitchFade
            };
            target.BeginAnimation(OpacityProperty, fadeInTarget);
        };
        AppsView.BeginAnimation(OpacityProperty, fadeOutApps);
    }

    private void LoadInstalledApps()
    {
        _allApps.Clear();

        // Walk both registry views because 32-bit apps land in the
        // Wow6432Node tree while 64-bit ones land in the native hive.
        // We also check the per-user hive so apps installed without
        // admin rights show up too.
        var roots = new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
            (RegistryHive.LocalMachine, RegistryView.Registry32, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
            (RegistryHive.CurrentUser,  RegistryView.Registry64, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
        };

        // Root order decides which copy survives the name dedupe below: machine 64-bit entries win
        // over 32-bit ones, and both win over per-user ones.
        foreach (var (hive, view, path) in roots)
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey? uninstall = baseKey.OpenSubKey(path);
                if (uninstall == null) continue;

                foreach (string keyName in uninstall.GetSubKeyNames())
                {
                    try
                    {
                        using RegistryKey? sub = uninstall.OpenSubKey(keyName);
                        if (sub == null) continue;

                        string? name = sub.GetValue("DisplayName") as string;
                        // Entries without a DisplayName are not listed.
                        if (string.IsNullOrEmpty(name)) continue;

                        // Skip Windows updates, hotfixes, and system components.
                        // These don't represent user-installed programs.
                        if (sub.GetValue("SystemComponent") is int sys && sys == 1) continue;

                        string? parent = sub.GetValue("ParentDisplayName") as string;
                        // Any entry that names a parent is dropped, so child entries under another
                        // program never appear on their own.
                        if (!string.IsNullOrEmpty(parent)) continue;

                        // Missing or non-string values become empty strings, never null.
                        // EstimatedSize is multiplied as long so large values can't overflow int,
                        // e.g. 2048 KB gives 2,097,152 bytes; a missing or non-integer size gives
                        // 0.
                        _allApps.Add(new InstalledApp
                        {
                            Name = name,
                            Version = sub.GetValue("DisplayVersion") as string ?? "",
                            Publisher = sub.GetValue("Publisher") as string ?? "",
                            InstallLocation = sub.GetValue("InstallLocation") as string ?? "",
                            UninstallString = sub.GetValue("UninstallString") as string ?? "",
                            QuietUninstallString = sub.GetValue("QuietUninstallString") as string ?? "",
                            DisplayIcon = sub.GetValue("DisplayIcon") as string ?? "",
                            // EstimatedSize is stored in KB; we want bytes for formatting.
                            Size = sub.GetValue("EstimatedSize") is int kb ? kb * 1024L : 0L
                        });
                    }
                    catch
                    {
                        // Single broken registry entry shouldn't kill the whole list.
                    }
                }
            }
            catch
            {
                // Continue with whatever else we can still see.
            }
        }

        // Dedupe by name — apps that exist in both x64 and x32 hives show up twice.
        // The case-insensitive grouping keeps the first occurrence.
        _allApps = _allApps
            .GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        RefreshAppsList();
    }
}
