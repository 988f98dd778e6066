// Stand-in for MahApps.Metro.Controls.Dialogs' message styles, results and dialog settings.
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative = 0,
        AffirmativeAndNegative = 1,
        AffirmativeAndNegativeAndSingleAuxiliary = 2
    }

    public enum MessageDialogResult
    {
        Canceled = -1,
        Negative = 0,
        Affirmative = 1,
        FirstAuxiliary = 2
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";

        public string NegativeButtonText { get; set; } = "Cancel";

        public string FirstAuxiliaryButtonText { get; set; } = "Cancel";

        /// <summary>Kept for callers; the stand-in's dialogs do not animate.</summary>
        public bool AnimateShow { get; set; } = true;

        public bool AnimateHide { get; set; } = true;
    }
}
