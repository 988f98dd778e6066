/*
 * Loads markup holding one data grid used for symbol selection.
 */
using System.Windows.Controls;

namespace melveVik.CtraderAccountsModule.Views;

public partial class SymbolSelectionView : UserControl
{
    public SymbolSelectionView()
    {
        InitializeComponent();
    }
}
