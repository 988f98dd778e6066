/*
 * Dialog content listing the column colours of a settings object, each as editable hex text with a
 * preview, with OK and Cancel.
 */
using System.Windows.Controls;

namespace melveVik.SharedModule.Dialogs
{
    public partial class ColumnColorSettingsDialog : UserControl
    {
        public ColumnColorSettingsDialog()
        {
            InitializeComponent();
        }
    }
}
