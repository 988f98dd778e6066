/*
 * Code-behind for the theme picker page, which only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace melveVik.Shell.Views
{
    /// <summary>
    /// Interaction logic for ThemeView.xaml
    /// </summary>
    public partial class ThemeView : UserControl
    {
        public ThemeView()
        {
            InitializeComponent();
        }
    }
}
