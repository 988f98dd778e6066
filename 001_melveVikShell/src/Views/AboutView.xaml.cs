/*
 * Code-behind for the About page, which only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace melveVik.Shell.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
