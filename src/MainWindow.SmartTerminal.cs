using System.Net.Http;
using System.Text;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DravoLor
{
    public partial class MainWindow
    {
        // ─── Smart terminal: ett cmd.exe bakom vyn, tangenterna skickas vidare med Forward* ───

        /// <summary>Skalet bakom SmartTerminalView; byts ut när det startas om.</summary>
        private ConPtyHost _terminalRunner = new();
        /// <summary>Sant medan skalet kör.</summary>
        private bool _terminalReady;
        /// <summary>Sant medan radrutan TerminalInput har fokus; tangenterna går då inte direkt till skalet.</summary>
        private bool _terminalInputFocused;
        /// <summary>Den rad som skrivits direkt till skalet sedan senaste Enter.</summary>
        private readonly StringBuilder _terminalCurrentInput = new();
        /// <summary>All utdata som visas, utan escape-sekvenser.</summary>
        private readonly StringBuilder _terminalFullBuffer = new();
        private readonly List<string> _terminalCommandHistory = new();
        private readonly List<string> _autocompleteWords = new();
        private int _terminalHistoryIndex;
        private int _autocompleteIndex;
        private int _commandStartOffset;

        /// <summary>
        /// Visar smart terminal och startar skalet (cmd.exe) första gången, eller igen om det avslutats.
        /// </summary>
        private void OpenSmartTerminal()
        {
            ShowFeatureView(SmartTerminalView);
            if (_terminalReady) return;
            _terminalRunner.Dispose();
            _terminalRunner = new ConPtyHost();
            var decoder = Encoding.UTF8.GetDecoder();
            _terminalRunner.Output += (buffer, count) =>
            {
                // Avkodaren behåller ett UTF-8-tecken som delats mellan två läsningar.
                var chars = new char[decoder.GetCharCount(buffer, 0, count)];
                decoder.GetChars(buffer, 0, count, chars, 0);
                var text = new string(chars);
                Dispatcher.BeginInvoke(() => AppendTerminalOutput(text));
            };
            _terminalRunner.Exited += () => Dispatcher.BeginInvoke(() =>
            {
                _terminalReady = false;
                AppendTerminalOutput("\n[Skalet avslutades – öppna smart terminal igen för att starta om]\n");
            });
            try
            {
                _terminalRunner.Start(TerminalCmd, initialCols: 100, initialRows: 30);
                _terminalReady = true;
            }
            catch (Exception ex)
            {
                AppendTerminalOutput("Kunde inte starta skalet: " + ex.Message + "\n");
            }
        }

        /// <summary>Lägger utdata i TerminalOutputText och rullar till slutet.</summary>
        private void AppendTerminalOutput(string output)
        {
            TerminalText.AppendOutput(_terminalFullBuffer, output);
            TerminalOutputText.Text = _terminalFullBuffer.ToString();
            TerminalScrollViewer.ScrollToEnd();
        }

        /// <summary>Skickar tecken till skalet och till den aktuella raden.</summary>
        private void ForwardChars(string text)
        {
            _terminalRunner.SendInput(text);
            _terminalCurrentInput.Append(text);
        }

        /// <summary>Kör raden i skalet; en ny rad börjar.</summary>
        private void ForwardEnter()
        {
            _terminalRunner.SendInput("\r");
            _terminalCurrentInput.Clear();
        }

        /// <summary>Raderar ett tecken i skalet (DEL, som en terminal skickar för backsteg).</summary>
        private void ForwardBackspace()
        {
            _terminalRunner.SendInput("\x7f");
            if (_terminalCurrentInput.Length > 0) _terminalCurrentInput.Length--;
        }

        private void ForwardBackspaces(int count)
        {
            for (int i = 0; i < count; i++) ForwardBackspace();
        }

        /// <summary>Ctrl+C: avbryter det som körs; raden töms.</summary>
        private void ForwardInterrupt()
        {
            _terminalRunner.SendInput("\x03");
            _terminalCurrentInput.Clear();
        }

        /// <summary>Skriver det senaste kommandot i historiken på raden och kör det.</summary>
        private void RepeatLastCommand()
        {
            if (_terminalCommandHistory.Count == 0) return;
            ApplyTerminalInput(_terminalCommandHistory[^1]);
            ForwardEnter();
        }

        /// <summary>Listar smart terminals tangenter.</summary>
        private void ShowDesktopTerminalHelpDialog()
        {
            MessageBox.Show(this,
                "Skriv direkt i terminalen – tecknen går till skalet (cmd).\n\n" +
                "Enter\tkör raden\n" +
                "Backsteg\traderar ett tecken\n" +
                "Tab\tnästa kommando i historiken\n" +
                "Shift+Tab\tföregående kommando i historiken\n" +
                "F3\tkör senaste kommandot igen\n" +
                "Alt\tavbryter (Ctrl+C)\n\n" +
                "Raden längst ned skickar ett helt kommando med Enter.\n" +
                "Klicka i utdatan för att skriva direkt igen.",
                "Smart terminal – hjälp", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Håller _terminalInputFocused sann medan radrutan har fokus.</summary>
        private void TerminalInput_KeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        {
            _terminalInputFocused = e.NewFocus == TerminalInput;
        }

        /// <summary>När vyn visas får den dolda fångstrutan fokus, så att tangenterna går till skalet.</summary>
        private void SmartTerminalView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (SmartTerminalView.IsVisible) Dispatcher.BeginInvoke(new Action(() => SmartTerminalKeyCapture.Focus()), DispatcherPriority.Input);
        }
        /// <summary>
        /// The smart terminal leaves through the shared BackToMain.
        /// </summary>
        private void SmartTerminalBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();

        /// <summary>
        /// Has an empty body; calling it changes nothing.
        /// </summary>
        private void ReloadSmartTerminalWebView() { }

        private void SmartTerminalHelpButton_Click(object sender, RoutedEventArgs e)
        {
            ShowDesktopTerminalHelpDialog();
        }
    }
}
