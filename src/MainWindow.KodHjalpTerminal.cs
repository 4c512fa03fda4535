using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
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
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DravoLor
{
    public partial class MainWindow
    {
        /// <summary>Använda provkörningar per app, från licensservern.</summary>
        private readonly Dictionary<string, int> _usedTrials = new();

        /// <summary>
        /// En knappmall utan hovring: bara en ram med knappens bakgrund, kant och utfyllnad runt innehållet.
        /// </summary>
        private static ControlTemplate NoHoverTemplate()
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// True only in a 32-bit process, where a pointer is 4 bytes.
        /// </summary>
        private static bool IsPreview32Bit()
        {
            return IntPtr.Size == 4;
        }

        /// <summary>
        /// The tier string is compared exactly and case-sensitively. Null or any other value takes
        /// neither branch.
        /// </summary>
        private void ApplyPreviewMode()
        {
            if (_previewTier == "silver")
            {
                // All apps available in silver preview
            }
            else if (_previewTier == "gold" || _previewTier == "business")
            {
                // All apps available in gold/business preview
            }
        }

        /// <summary>
        /// Returns at once unless the process is 32-bit. Trial counts are read only in the Trial
        /// state, and only for the three names below.
        /// </summary>
        private async Task RefreshLicenseAsync()
        {
            if (!IsPreview32Bit()) return;
            var meta = await LicenseManager.GetLicenseMetaAsync();
            if (meta.state == LicenseState.Trial)
            {
                foreach (var t in new[] { "KodHjälp", "Messaging", "Terminal" })
                {
                    if (meta.trials.TryGetValue(t, out var used))
                        _usedTrials[t] = (int)used;
                }
                // The intro app list is refreshed only on the main page, with no navigation stack
                // and the view toggle visible.
                if (_navStack.Count == 0 && ViewToggleButton.Visibility == Visibility.Visible)
                    BuildPageFeatures();
            }
        }

        /// <summary>
        /// Shows the lock overlay and optional tag, then always opens a modal popup, even when no
        /// overlay is given.
        /// </summary>
        private void BlockFeature(string featureName, Grid overlayTarget, Grid? tag)
        {
            if (overlayTarget != null)
            {
                overlayTarget.Visibility = Visibility.Visible;
                // The overlay sits at z 50 and the tag at 51, so the tag draws above the overlay.
                overlayTarget.SetValue(System.Windows.Controls.Panel.ZIndexProperty, 50);
                overlayTarget.IsHitTestVisible = false;

                if (overlayTarget.Parent is Panel parent)
                {
                    // The overlay takes clicks only when its parent is a listed view that is
                    // itself not hit-testable.
                    if (!parent.IsHitTestVisible &&
                        (parent.Name == "MainViewsGrid" ||
                         parent.Name == "ViewContainerGrid" ||
                         parent.Name == "PresentationsView" ||
                         parent.Name == "NotesView" ||
                         parent.Name == "ClipboardView" ||
                         parent.Name == "FilesView" ||
                         parent.Name == "AppsView" ||
                         parent.Name == "ToolsView" ||
                         parent.Name == "TerminalView" ||
                         parent.Name == "TodoListView"))
                    {
                        overlayTarget.IsHitTestVisible = true;
                    }
                }

                if (tag != null)
                {
                    tag.Visibility = Visibility.Visible;
                    tag.SetValue(System.Windows.Controls.Panel.ZIndexProperty, 51);
                    tag.IsHitTestVisible = false;

                    if (tag.Parent is Panel parent2)
                    {
                        if (!parent2.IsHitTestVisible &&
                            (parent2.Name == "MainViewsGrid" ||
                             parent2.Name == "ViewContainerGrid" ||
                             parent2.Name == "PresentationsView" ||
                             parent2.Name == "NotesView" ||
                             parent2.Name == "ClipboardView" ||
                             parent2.Name == "FilesView" ||
                             parent2.Name == "AppsView" ||
                             parent2.Name == "ToolsView" ||
                             parent2.Name == "TerminalView" ||
                             parent2.Name == "TodoListView"))
                        {
                            tag.IsHitTestVisible = true;
                        }
                    }
                }
            }

            var popup = new System.Windows.Window
            {
                Title = "Feature Locked — DravoLor OS",
                Width = 380,
                Height = 220,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStyle = System.Windows.WindowStyle.SingleBorderWindow,
                Background = new SolidColorBrush(Color.FromRgb(17, 17, 20))
            };

            var sp = new System.Windows.Controls.StackPanel { Margin = new Thickness(24), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "🔒 Feature Locked",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White),
                Margin = new Thickness(0, 0, 0, 12),
                TextAlignment = System.Windows.TextAlignment.Center
            });

            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"{featureName} is part of the premium tier.\n\nTo unlock this feature, obtain a software license key.\nDownload and install DravoLorLicenseLauncher.exe to activate.",
                Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 180)),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 0, 20),
                TextAlignment = System.Windows.TextAlignment.Center,
                LineHeight = 18
            });

            var btnGet = new System.Windows.Controls.Button
            {
                Content = " Obtain License Key ",
                Height = 34,
                Width = 160,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 55)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = NoHoverTemplate()
            };
            btnGet.Click += (_, __) =>
            {
                // UseShellExecute opens the licence page in the default browser.
                Process.Start(new ProcessStartInfo("https://marketplace.example/licensing") { UseShellExecute = true });
            };

            var btnClose = new System.Windows.Controls.Button
            {
                Content = " Cancel ",
                Height = 30,
                Width = 100,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 148)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = NoHoverTemplate()
            };
            btnClose.Click += (_, __) => popup.Close();

            sp.Children.Add(btnGet);
            sp.Children.Add(btnClose);

            popup.Content = sp;
            popup.ShowDialog();
        }


        /// <summary>
        /// Keys reach the terminal only when it is ready and _terminalInputFocused is false.
        /// Handled keys stop here.
        /// </summary>
        private void SmartTerminalView_KeyDown(object sender, KeyEventArgs e)
        {
            if (!_terminalReady || _terminalInputFocused) return;

            // Alt = Interrupt Ctrl+C (^C)
            if (e.Key == Key.LeftAlt || e.Key == Key.RightAlt || e.Key == Key.System)
            {
                // WPF reports Alt, and Alt combinations, as Key.System (F10 also arrives as
                // Key.System), so these keys send an interrupt.
                ForwardInterrupt();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F3)
            {
                RepeatLastCommand();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                string cmd = _terminalCurrentInput.ToString().Trim();
                // A command is added only if it is not anywhere in the history. The index then
                // sits one past the last entry.
                if (!string.IsNullOrEmpty(cmd) && !_terminalCommandHistory.Contains(cmd))
                    _terminalCommandHistory.Add(cmd);
                _terminalHistoryIndex = _terminalCommandHistory.Count;
                _commandStartOffset = _terminalFullBuffer.Length + 250; // +250 for the newline text inserted by accept_text

                ForwardEnter();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Back)
            {
                ForwardBackspace();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Tab)
            {
                // Shift+Tab steps backwards. Autocomplete words wrap around; history stops at the
                // first entry.
                if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
                {
                    // Autocomplete Word Scroll Back
                    if (_autocompleteWords.Count > 0)
                    {
                        _autocompleteIndex--;
                        if (_autocompleteIndex < 0) _autocompleteIndex = _autocompleteWords.Count - 1;
                        string getWord = _autocompleteWords[_autocompleteIndex];
                        string curText = _terminalCurrentInput.ToString();
                        string lastWord = curText.Contains(" ") ? curText.Substring(curText.LastIndexOf(' ') + 1) : curText;
                        int pos = curText.Length - lastWord.Length;
                        // Only the text after the last space is replaced. "git che" with
                        // "checkout" becomes "git checkout".
                        string newText = (pos > 0 ? curText.Substring(0, pos) : "") + getWord;
                        ApplyTerminalInput(newText);
                    }
                    else if (_terminalCommandHistory.Count > 0)
                    {
                        _terminalHistoryIndex--;
                        if (_terminalHistoryIndex < 0) _terminalHistoryIndex = 0;
                        string getCmd = _terminalCommandHistory[_terminalHistoryIndex];
                        // A recalled command replaces the whole line.
                        ApplyTerminalInput(getCmd);
                    }
                    e.Handled = true;
                    return;
                }
                else
                {
                    // Autocomplete Word Scroll Forward
                    if (_autocompleteWords.Count > 0)
                    {
                        _autocompleteIndex++;
                        if (_autocompleteIndex >= _autocompleteWords.Count) _autocompleteIndex = 0;
                        string getWord = _autocompleteWords[_autocompleteIndex];
                        string curText = _terminalCurrentInput.ToString();
                        string lastWord = curText.Contains(" ") ? curText.Substring(curText.LastIndexOf(' ') + 1) : curText;
                        int pos = curText.Length - lastWord.Length;
                        string newText = (pos > 0 ? curText.Substring(0, pos) : "") + getWord;
                        ApplyTerminalInput(newText);
                    }
                    else if (_terminalCommandHistory.Count > 0)
                    {
                        // Forward history stops at the last entry instead of wrapping.
                        _terminalHistoryIndex++;
                        if (_terminalHistoryIndex >= _terminalCommandHistory.Count)
                            _terminalHistoryIndex = _terminalCommandHistory.Count - 1;
                        string getCmd = _terminalCommandHistory[_terminalHistoryIndex];
                        // A recalled command replaces the whole line.
                        ApplyTerminalInput(getCmd);
                    }
                    e.Handled = true;
                    return;
                }
            }

            // Delete, Home and End are swallowed so they never edit the terminal line.
            if (e.Key == Key.Delete || e.Key == Key.Home || e.Key == Key.End)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Typed characters are forwarded as they are. The capture box is emptied so it never
        /// accumulates text.
        /// </summary>
        private void SmartTerminalView_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (!_terminalReady || _terminalInputFocused) return;
            if (!string.IsNullOrEmpty(e.Text))
            {
                ForwardChars(e.Text);
            }
            if (SmartTerminalKeyCapture != null) SmartTerminalKeyCapture.Text = "";
            e.Handled = true;
        }

        /// <summary>
        /// A tunnelling copy of the KeyDown logic for the hidden capture box. It runs before the
        /// TextBox handles the key and clears the box every time.
        /// </summary>
        private void SmartTerminalKey_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_terminalReady || _terminalInputFocused) return;

            if (e.Key == Key.LeftAlt || e.Key == Key.RightAlt || e.Key == Key.System)
            {
                if (SmartTerminalKeyCapture != null) SmartTerminalKeyCapture.Text = "";
                ForwardInterrupt();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F3)
            {
                if (SmartTerminalKeyCapture != null) SmartTerminalKeyCapture.Text = "";
                RepeatLastCommand();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                if (SmartTerminalKeyCapture != null) SmartTerminalKeyCapture.Text = "";
                string cmd = _terminalCurrentInput.ToString().Trim();
                if (!string.IsNullOrEmpty(cmd) && !_terminalCommandHistory.Contains(cmd))
                    _terminalCommandHistory.Add(cmd);
                _terminalHistoryIndex = _terminalCommandHistory.Count;
                _commandStartOffset = _terminalFullBuffer.Length + 250; // +250 for the newline text inserted by accept_text

                ForwardEnter();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Back)
            {
                if (SmartTerminalKeyCapture != null) SmartTerminalKeyCapture.Text = "";
                ForwardBackspace();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Tab)
            {
                if (SmartTerminalKeyCapture != null) SmartTerminalKeyCapture.Text = "";

                if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
                {
                    // Autocomplete Word Scroll Back
                    if (_autocompleteWords.Count > 0)
                    {
                        _autocompleteIndex--;
                        if (_autocompleteIndex < 0) _autocompleteIndex = _autocompleteWords.Count - 1;
                        string getWord = _autocompleteWords[_autocompleteIndex];
                        string curText = _terminalCurrentInput.ToString();
                        string lastWord = curText.Contains(" ") ? curText.Substring(curText.LastIndexOf(' ') + 1) : curText;
                        int pos = curText.Length - lastWord.Length;
                        string newText = (pos > 0 ? curText.Substring(0, pos) : "") + getWord;
                        ApplyTerminalInput(newText);
                    }
                    else if (_terminalCommandHistory.Count > 0)
                    {
                        _terminalHistoryIndex--;
                        if (_terminalHistoryIndex < 0) _terminalHistoryIndex = 0;
                        string getCmd = _terminalCommandHistory[_terminalHistoryIndex];
                        // A recalled command replaces the whole line.
                        ApplyTerminalInput(getCmd);
                    }
                    e.Handled = true;
                    return;
                }
                else
                {
                    // Autocomplete Word Scroll Forward
                    if (_autocompleteWords.Count > 0)
                    {
                        _autocompleteIndex++;
                        if (_autocompleteIndex >= _autocompleteWords.Count) _autocompleteIndex = 0;
                        string getWord = _autocompleteWords[_autocompleteIndex];
                        string curText = _terminalCurrentInput.ToString();
                        string lastWord = curText.Contains(" ") ? curText.Substring(curText.LastIndexOf(' ') + 1) : curText;
                        int pos = curText.Length - lastWord.Length;
                        string newText = (pos > 0 ? curText.Substring(0, pos) : "") + getWord;
                        ApplyTerminalInput(newText);
                    }
                    else if (_terminalCommandHistory.Count > 0)
                    {
                        _terminalHistoryIndex++;
                        if (_terminalHistoryIndex >= _terminalCommandHistory.Count)
                            _terminalHistoryIndex = _terminalCommandHistory.Count - 1;
                        string getCmd = _terminalCommandHistory[_terminalHistoryIndex];
                        // A recalled command replaces the whole line.
                        ApplyTerminalInput(getCmd);
                    }
                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == Key.Delete || e.Key == Key.Home || e.Key == Key.End)
            {
                if (SmartTerminalKeyCapture != null) SmartTerminalKeyCapture.Text = "";
                e.Handled = true;
            }
        }

        /// <summary>
        /// Tunnelling counterpart of TextInput for the capture box.
        /// </summary>
        private void SmartTerminalKey_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!_terminalReady || _terminalInputFocused) return;
            if (!string.IsNullOrEmpty(e.Text))
            {
                ForwardChars(e.Text);
            }
            if (SmartTerminalKeyCapture != null) SmartTerminalKeyCapture.Text = "";
            e.Handled = true;
        }

        /// <summary>
        /// Replaces the current line by sending one backspace per character, then typing the
        /// target. "git che" (7) gets 7 backspaces, then "git checkout".
        /// </summary>
        private void ApplyTerminalInput(string targetText)
        {
            int delCount = _terminalCurrentInput.Length;

            // An empty target leaves the line unchanged; nothing is erased.
            if (!string.IsNullOrEmpty(targetText))
            {
                ForwardBackspaces(delCount);
                ForwardChars(targetText);
            }
        }
    }
}
