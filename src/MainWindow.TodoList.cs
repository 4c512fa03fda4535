using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using UglyToad.PdfPig;


namespace DravoLor
{
    public partial class MainWindow
    {
        private bool _isInTodo;
        private bool _isInTodoEditor;
        /// <summary>Uppgiften som redigeras; null för en ny.</summary>
        private TodoItem? _editingTodo;

        /// <summary>
        /// Returns from the to-do list through BackToMain.
        /// </summary>
        private void TodoBackButton_Click(object sender, RoutedEventArgs e) => BackToMain();
    }

    /// <summary>
    /// En uppgift. Prioritet 0 = låg, 1 = normal, 2 = hög; Deadline är text (yyyy-MM-dd).
    /// </summary>
    internal sealed class TodoItem
    {
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public int Priority { get; set; } = 1;
        public string? Deadline { get; set; }
        public bool Done { get; set; }
    }
}
