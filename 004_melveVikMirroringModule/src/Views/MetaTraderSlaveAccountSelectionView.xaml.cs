/*
 * Code-behind loading the MetaTrader slave-account layout with its Add Account button.
 */
using System.Windows.Controls;

namespace melveVik.MirroringModule.Views;

public partial class MetaTraderSlaveAccountSelectionView : UserControl {
    public MetaTraderSlaveAccountSelectionView() {
        InitializeComponent();
    }
}
