// Stand-in for MahApps.Metro.Controls.MetroWindow: a plain WPF Window.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
