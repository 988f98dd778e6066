/*
 * Code-behind for this view; its constructor only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace melveVik.MirroringModule.Views;

public partial class Mt5ToCtraderProfileCreatorView : UserControl
{
    public Mt5ToCtraderProfileCreatorView()
    {
        InitializeComponent();
    }
}
