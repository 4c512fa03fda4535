using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using Microsoft.Win32;

using UglyToad.PdfPig;

namespace DravoLor
{
    public partial class MainWindow
    {
        private void MsgAttachButton_Click(object sender, RoutedEventArgs e) => _ = AttachMxFileAsync();

        private void BackFromMessagingButton_Click(object sender, RoutedEventArgs e)
        {
            BackToMain();
        }
    }
}
