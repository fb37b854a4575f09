/*
 * Edits the two saved settings of a CConfiguration in a dialog. The checkboxes start from the
 * object's values and are written back only on OK, so cancelling leaves the object unchanged.
 */
using System.Windows;

using AlviTraLib;

namespace AlviTra
{
    /// <summary>
    /// Interaction logic for ConfigWnd.xaml
    /// </summary>
    public partial class ConfigWnd : Window
    {
        private readonly CConfiguration config;

        public ConfigWnd(CConfiguration aConfig)
        {
            InitializeComponent();

            config = aConfig;
            cbExperimental.IsChecked = config.Experimental;
            cbEUServer.IsChecked = config.UseEUServer;
        }

        private void bOK_Click(object sender, RoutedEventArgs e)
        {
            // A null (indeterminate) check state counts as false.
            config.Experimental = cbExperimental.IsChecked == true;
            config.UseEUServer = cbEUServer.IsChecked == true;
            DialogResult = true;
        }
    }
}
