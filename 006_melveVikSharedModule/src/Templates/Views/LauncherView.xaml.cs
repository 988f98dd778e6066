/*
 * Launcher page: a caption over a list of entries, each with icon, text and description.
 */
using System.Windows.Controls;

namespace melveVik.SharedModule.Templates.Views
{
    public partial class LauncherView : UserControl
    {
        public LauncherView()
        {
            InitializeComponent();
        }
    }
}
