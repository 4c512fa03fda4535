using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

using UglyToad.PdfPig;


namespace DravoLor
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Enter sends the trimmed line with CRLF; an empty line sends a bare CRLF.
        /// </summary>
        private void TerminalInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                string cmd = TerminalInput.Text.Trim();
                if (!string.IsNullOrEmpty(cmd))
                {
                    _terminalRunner.SendInput(cmd + "\r\n");
                    // Only a repeat of the last command is skipped, unlike the smart terminal,
                    // which skips any existing entry.
                    if (_terminalCommandHistory.Count == 0 || _terminalCommandHistory.Last() != cmd)
                        _terminalCommandHistory.Add(cmd);
                }
                else
                {
                    _terminalRunner.SendInput("\r\n");
                }
                TerminalInput.Text = "";
                TerminalScrollViewer.ScrollToEnd();
                e.Handled = true;
            }
        }
    }
}
