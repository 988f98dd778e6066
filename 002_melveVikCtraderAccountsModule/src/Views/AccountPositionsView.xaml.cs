/*
 * Loads markup placing position-close and search toolbars above a positions grid.
 */
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace melveVik.CtraderAccountsModule.Views;

public partial class AccountPositionsView : UserControl
{
    public AccountPositionsView()
    {
        InitializeComponent();
    }
}
