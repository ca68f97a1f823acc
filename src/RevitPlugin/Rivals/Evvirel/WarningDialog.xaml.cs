/*
 * Warning window whose result field stays -1 when the user cancels or closes it and becomes 0 only
 * after Export is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evvirel
{
    /// <summary>
    /// Interaction logic for WarningDialog.xaml
    /// </summary>
    public partial class WarningDialog : Window
    {
        public WarningDialog()
        {
            InitializeComponent();
        }

        public int result = -1;

        #region Button handlers
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            result = 0;
            this.Close();
        }
        #endregion
    }
}
