/*
 * Loads markup placing seven toolbars above the trading accounts data grid.
 */
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace melveVik.CtraderAccountsModule.Views;

public partial class AccountsView : UserControl
{
    public AccountsView()
    {
        InitializeComponent();
    }
}
