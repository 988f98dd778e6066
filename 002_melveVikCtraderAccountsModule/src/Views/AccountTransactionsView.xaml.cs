/*
 * Loads markup placing load and search toolbars above a transactions data grid.
 */
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace melveVik.CtraderAccountsModule.Views;

public partial class AccountTransactionsView : UserControl
{
    public AccountTransactionsView()
    {
        InitializeComponent();
    }
}
