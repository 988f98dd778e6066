/*
 * Code-behind for the Telegram notification settings page, which only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace melveVik.Shell.Views
{
    /// <summary>
    /// Interaction logic for TelegramNotificationView.xaml
    /// </summary>
    public partial class TelegramNotificationView : UserControl
    {
        public TelegramNotificationView()
        {
            InitializeComponent();
        }
    }
}
