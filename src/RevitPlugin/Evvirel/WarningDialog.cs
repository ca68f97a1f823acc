/*
 * Warning window that reports the user's choice through result: 0 after Export, and -1 after
 * Cancel or any other close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using amazon.lib;
using System.Windows.Media.Animation;
using static ralveto.Utils;

namespace Evvirel
{
	/// <summary>
	/// Interaction logic for WarningDialog.xaml
	/// </summary>
    public partial class WarningDialog : Window
    {
        /// <summary>
        /// Stays -1 unless Export was clicked.
        /// </summary>
        public int result = -1;
        public WarningDialog()
        {
            InitializeComponent();
        }

        void OnCancelClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        void OnExportClick(object sender, RoutedEventArgs e)
        {
            this.result = 0;
            this.Close();
        }
    }
}
