using System.Media;
using System.IO.Compression;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace DravoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens an external terminal suited to the OS.
        /// </summary>
        private void LaunchTerminal()
        {
            // Every OS other than Windows and macOS ends in the gnome-terminal attempt, whether or
            // not that program is installed.
            if (OperatingSystem.IsWindows())
            {
                var version = System.Environment.OSVersion.Version;

                // Build 22000 or later counts as Windows 11, where Windows Terminal is tried
                // before cmd. On .NET 5 and later, OSVersion reports the real version.
                if (version.Major > 10 || (version.Major == 10 && version.Build >= 22000))
                {
                    // A missing wt.exe makes Process.Start throw. The bare catch turns that, or
                    // any other failure, into a cmd.exe fallback.
                    try
                    {
                        var startInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "wt.exe",
                            Arguments = "",
                            UseShellExecute = true
                        };
                        System.Diagnostics.Process.Start(startInfo);
                    }
                    catch
                    {
                        // This fallback has no catch of its own, so a failure here escapes
                        // LaunchTerminal.
                        var cmdStartInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            UseShellExecute = true
                        };
                        System.Diagnostics.Process.Start(cmdStartInfo);
                    }
                }
                else
                {
                    // Before build 22000 only cmd.exe is tried, with no catch.
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(startInfo);
                }
            }
            else
            {
                try
                {
                    // macOS uses "open -a Terminal"; other systems try gnome-terminal, and a
                    // failure shows a message.
                    var termArgs = OperatingSystem.IsMacOS() ? "-a Terminal" : "";
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = OperatingSystem.IsMacOS() ? "open" : "gnome-terminal",
                        Arguments = termArgs,
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(startInfo);
                }
                catch
                {
                    // This shows only when the launch throws. A program that starts and then exits
                    // at once shows no message.
                    System.Windows.MessageBox.Show("No terminal emulator found.");
                }
            }
        }
    }
}
