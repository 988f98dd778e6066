/*
 * Loads its XAML markup, made of one Grid with no children.
 */
using System.Windows.Controls;

namespace melveVik.CtraderAccountsModule.Views;

public partial class AccountView : UserControl
{
    public AccountView()
    {
        InitializeComponent();
    }
}
