/*
 * Code-behind that only loads the MetaTrader EA installer view's XAML.
 */
using System.Windows.Controls;

namespace melveVik.MirroringModule.Views;

public partial class MetaTraderEaInstallerView : UserControl {
    public MetaTraderEaInstallerView() {
        InitializeComponent();
    }
}
