/*
 * Loads its XAML markup, consisting solely of a Grid without content.
 */
using System.Windows.Controls;

namespace melveVik.CtraderAccountsModule.Views;

public partial class ApiConfigurationView : UserControl
{
    public ApiConfigurationView()
    {
        InitializeComponent();
    }
}
