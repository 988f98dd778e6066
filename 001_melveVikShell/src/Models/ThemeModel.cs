/*
 * Theme chosen in the picker, carried as the ThemeChangedEvent payload.
 */
namespace melveVik.Shell.Models;

public class ThemeModel
{
    public ThemeAccentModel Accent { get; set; }

    public string BaseName { get; set; }

    public string FullName { get; set; }
}
