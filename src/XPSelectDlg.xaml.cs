/*
 * Lets the user pick one folder from XPPaths, which must be set before the window loads; XPIndex
 * holds the chosen position.
 */
using System.Collections.Generic;
using System.Windows;

namespace AlviTra
{
    /// <summary>
    /// Interaction logic for XPSelectDlg.xaml: chooses one of several X-Plane installations
    /// </summary>
    public partial class XPSelectDlg : Window
    {
        public List<string> XPPaths { get; set; } = new List<string>();
        public int XPIndex { get; private set; }

        public XPSelectDlg()
        {
            InitializeComponent();
        }

        private void XPSelectDlg_Loaded(object sender, RoutedEventArgs e)
        {
            lbPaths.ItemsSource = XPPaths;
            // Preselects the first entry, so OK returns a valid index whenever the list is not
            // empty.
            lbPaths.SelectedIndex = 0;
        }

        private void bOK_Click(object sender, RoutedEventArgs e)
        {
            XPIndex = lbPaths.SelectedIndex;
            DialogResult = true;
        }
    }
}
