/*
 * Code-behind for the log viewer page, which only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace melveVik.Shell.Views
{
    /// <summary>
    /// Interaction logic for LogsView.xaml
    /// </summary>
    public partial class LogsView : UserControl
    {
        public LogsView()
        {
            InitializeComponent();
        }
    }
}
