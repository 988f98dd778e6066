/*
 * Code-behind that only loads the cTrader-to-Mt5 profile creator XAML.
 */
using System.Windows.Controls;

namespace melveVik.MirroringModule.Views;

public partial class CtraderToMt5ProfileCreatorView : UserControl {
    public CtraderToMt5ProfileCreatorView() {
        InitializeComponent();
    }
}
