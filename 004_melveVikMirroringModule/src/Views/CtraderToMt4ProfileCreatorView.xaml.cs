/*
 * Code-behind that only loads the cTrader-to-Mt4 profile creator XAML.
 */
using System.Windows.Controls;

namespace melveVik.MirroringModule.Views;

public partial class CtraderToMt4ProfileCreatorView : UserControl {
    public CtraderToMt4ProfileCreatorView() {
        InitializeComponent();
    }
}
