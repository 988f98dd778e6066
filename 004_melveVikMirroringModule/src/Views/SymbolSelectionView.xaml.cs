/*
 * Code-behind with no logic beyond loading the XAML layout in its constructor.
 */
using System.Windows.Controls;

namespace melveVik.MirroringModule.Views;

public partial class SymbolSelectionView : UserControl
{
    public SymbolSelectionView()
    {
        InitializeComponent();
    }
}
