/*
 * Loads its XAML markup, made of one Grid with no children.
 */
using System.Windows.Controls;

namespace melveVik.CtraderAccountsModule.Views;

public partial class SingleAccountSelectionView : UserControl
{
    public SingleAccountSelectionView()
    {
        InitializeComponent();
    }
}
