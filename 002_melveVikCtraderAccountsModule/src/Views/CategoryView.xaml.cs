/*
 * Loads markup stacking a bordered category text box above a categories list.
 */
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace melveVik.CtraderAccountsModule.Views;

public partial class CategoryView : UserControl
{
    public CategoryView()
    {
        InitializeComponent();
    }
}
