/*
 * Loads markup placing history toolbars above a historical trades data grid.
 */
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace melveVik.CtraderAccountsModule.Views;

public partial class AccountHistoryView : UserControl
{
    public AccountHistoryView()
    {
        InitializeComponent();
    }
}
