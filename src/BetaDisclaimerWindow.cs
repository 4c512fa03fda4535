using System.Windows;

namespace DravoLor
{
    /// <summary>
    /// Disclaimer-dialog för beta-byggen. Modalt fönster med Godkänn/Avböj-knappar
    /// som sätter DialogResult.
    /// </summary>
    public partial class BetaDisclaimerWindow : Window
    {
        public BetaDisclaimerWindow()
        {
            InitializeComponent();
        }

        private void OnAccept(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns true only through this handler. Closing by the title bar also
            // returns false.
            DialogResult = true;
            Close();
        }

        private void OnDecline(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
