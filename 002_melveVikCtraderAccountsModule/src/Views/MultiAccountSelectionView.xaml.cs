/*
 * Loads markup holding a single data grid for selecting multiple accounts.
 */
using System.Windows.Controls;

namespace melveVik.CtraderAccountsModule.Views;

public partial class MultiAccountSelectionView : UserControl
{
    public MultiAccountSelectionView()
    {
        InitializeComponent();
    }
}
