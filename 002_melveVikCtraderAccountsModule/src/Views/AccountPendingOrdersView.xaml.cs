/*
 * Loads markup placing order-cancel and search toolbars above an orders grid.
 */
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace melveVik.CtraderAccountsModule.Views;

public partial class AccountPendingOrdersView : UserControl
{
    public AccountPendingOrdersView()
    {
        InitializeComponent();
    }
}
