/*
 * Code-behind loading the cTrader-to-cTrader creator layout, which hosts the account grid.
 */
using System.Windows.Controls;

namespace melveVik.MirroringModule.Views;

public partial class CtraderToCtraderProfileCreatorView : UserControl {
    public CtraderToCtraderProfileCreatorView() {
        InitializeComponent();
    }
}
