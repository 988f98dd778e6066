/*
 * One entry of a menu or launcher: its text, icon and description, the view it navigates to with
 * its parameters, and the child views that still count as this entry when shown.
 */
using Prism.Regions;

namespace melveVik.SharedModule.Models
{
    public class NavigationItemModel
    {
        public string Text { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// An icon control, kept as object so that the model itself needs no UI type.
        /// </summary>
        public object Icon { get; set; }

        public string NavigationDestination { get; set; }

        public NavigationParameters Parameters { get; set; }

        public string[] ChildViews { get; set; }
    }
}
