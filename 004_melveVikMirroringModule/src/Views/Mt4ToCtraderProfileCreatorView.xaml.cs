/*
 * Code-behind whose only job is loading this view's XAML markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace melveVik.MirroringModule.Views;

public partial class Mt4ToCtraderProfileCreatorView : UserControl
{
    public Mt4ToCtraderProfileCreatorView()
    {
        InitializeComponent();
    }
}
