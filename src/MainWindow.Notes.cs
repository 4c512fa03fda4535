using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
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
        private bool _isInNotes;
        /// <summary>Sökvägen till den öppna anteckningen; null när ingen är öppen.</summary>
        private string? _noteCurrentPath;
        /// <summary>Sant medan koden själv fyller editorn, så att det inte räknas som en ändring.</summary>
        private bool _suppressNoteEvents;
        private DispatcherTimer? _noteAutoSaveTimer;
        private SpeechDictationService? _dictation;

        /// <summary>
        /// Notes leaves through the shared BackToMain.
        /// </summary>
        private void NotesBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();
    }

    /// <summary>
    /// En anteckning i listan; visas med filnamnet utan ändelse.
    /// </summary>
    internal sealed class NoteListItem
    {
        public string Path { get; }
        public NoteListItem(string path) => Path = path;
        public override string ToString() => System.IO.Path.GetFileNameWithoutExtension(Path);
    }
}
