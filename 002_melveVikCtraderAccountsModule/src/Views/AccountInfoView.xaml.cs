/*
 * Loads its XAML markup, which consists of a single Grid.
 */
using System.Windows.Controls;

namespace melveVik.CtraderAccountsModule.Views;

public partial class AccountInfoView : UserControl
{
    public AccountInfoView()
    {
        InitializeComponent();
    }
}
