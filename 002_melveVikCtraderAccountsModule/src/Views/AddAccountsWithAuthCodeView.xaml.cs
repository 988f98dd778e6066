/*
 * Loads its XAML markup, which holds only an empty Grid element.
 */
using System.Windows.Controls;

namespace melveVik.CtraderAccountsModule.Views;

public partial class AddAccountsWithAuthCodeView : UserControl
{
    public AddAccountsWithAuthCodeView()
    {
        InitializeComponent();
    }
}
