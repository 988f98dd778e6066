/*
 * Backs the theme picker. On load it fills the base colour schemes and accent choices from
 * ControlzEx's ThemeManager, then preselects the pair that matches the theme now applied to the
 * application. The command joins the selected base and accent into one theme name, applies it to
 * the whole application and publishes it through Prism's event aggregator.
 */
using ControlzEx.Theming;
using Prism.Commands;
using Prism.Events;
using melveVik.Shell.Events;
using melveVik.Shell.Models;
using melveVik.SharedModule.Helpers;
using melveVik.SharedModule.Templates.Views;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace melveVik.Shell.ViewModels;

public class ThemeViewModel : ViewModelBase
{
    private readonly IEventAggregator _eventAggregator;
    private List<string> _bases = default!;
    private List<ThemeAccentModel> _accents = default!;

    private string _selectedBase = default!;

    private ThemeAccentModel _selectedAccent = default!;

    public ThemeViewModel(IEventAggregator eventAggregator)
    {
        _eventAggregator = eventAggregator;
        ThemeChangedCommand = new DelegateCommand(ThemeChanged);
    }

    public List<string> Bases
    {
        get => _bases;
        set => SetProperty(ref _bases, value);
    }

    public List<ThemeAccentModel> Accents
    {
        get => _accents;
        set => SetProperty(ref _accents, value);
    }

    public DelegateCommand ThemeChangedCommand { get; set; }

    public string SelectedBase
    {
        get => _selectedBase;
        set => SetProperty(ref _selectedBase, value);
    }

    public ThemeAccentModel SelectedAccent
    {
        get => _selectedAccent;
        set => SetProperty(ref _selectedAccent, value);
    }

    protected override void Loaded()
    {
        // Both lists are built only on the first load; later loads keep them and only resync the
        // selection.
        if (Bases is null) Bases = ThemeManager.Current.BaseColors.ToList();
        if (Accents is null)
        {
            // Accents come from the themes of a single base scheme, so each accent appears once;
            // the name is the part after the dot, so "Dark.Blue" gives "Blue".
            Accents = ThemeManager.Current.Themes.GroupBy(iTheme => iTheme.BaseColorScheme)
                .First()
                .Select(theme => new ThemeAccentModel
                {
                    Name = theme.Name.Split('.')[1],
                    Color = theme.ShowcaseBrush
                })
                .ToList();
        }
        var currentTheme = ThemeManager.Current.DetectTheme(Application.Current);
        if (currentTheme is not null)
        {
            // Matching ignores case; if nothing matches, the selection becomes null.
            SelectedBase = Bases.FirstOrDefault(themeBase =>themeBase.Equals(currentTheme.BaseColorScheme, System.StringComparison.OrdinalIgnoreCase));
            var currentAccent = currentTheme.Name.Split('.')[1];
            SelectedAccent = Accents.FirstOrDefault( accent => accent.Name.Equals(currentAccent, System.StringComparison.OrdinalIgnoreCase));
        }
    }

    private void ThemeChanged()
    {
        // SelectedAccent must be set before the command runs; base "Light" with accent "Red" gives
        // "Light.Red", the same Base.Accent form that Loaded splits apart.
        var theme = new ThemeModel
        {
            Accent = SelectedAccent,
            BaseName = SelectedBase,
            FullName = SelectedBase + "." + SelectedAccent.Name,
        };
        ThemeManager.Current.ChangeTheme(Application.Current, theme.FullName);
        _eventAggregator.GetEvent<ThemeChangedEvent>().Publish(theme);
    }
}
