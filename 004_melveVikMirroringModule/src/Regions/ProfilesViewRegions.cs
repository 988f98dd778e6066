/*
 * Name of the popup region hosted by the profiles view.
 */
namespace melveVik.MirroringModule.Regions;

public class ProfilesViewRegions
{
    public const string PopupRegion = "MirroringModule.ProfilesView.PopupRegion";
}
