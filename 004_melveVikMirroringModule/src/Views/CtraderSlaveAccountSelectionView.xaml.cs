/*
 * Code-behind that only loads the XAML for the cTrader slave-account grid.
 */
using System.Windows.Controls;

namespace melveVik.MirroringModule.Views;

public partial class CtraderSlaveAccountSelectionView : UserControl {
    public CtraderSlaveAccountSelectionView() {
        InitializeComponent();
    }
}
