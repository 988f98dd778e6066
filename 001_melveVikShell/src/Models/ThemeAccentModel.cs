/*
 * One accent choice in the theme picker: its short name, such as "Blue", and the brush used to
 * preview it.
 */
using System.Windows.Media;
using Prism.Mvvm;

namespace melveVik.Shell.Models;

public class ThemeAccentModel : BindableBase
{
    private Brush _color = default!;

    private string _name = default!;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public Brush Color
    {
        get => _color;
        set => SetProperty(ref _color, value);
    }
}
