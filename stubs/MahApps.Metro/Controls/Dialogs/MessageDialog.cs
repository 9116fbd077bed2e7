// Stand-in for MahApps.Metro's dialog options and results: only the members this program uses.
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative,
        AffirmativeAndNegativeAndSingleAuxiliary
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative,
        FirstAuxiliary
    }

    /// <summary>
    /// Only button texts here; MahApps' settings also carry colour scheme and animation.
    /// </summary>
    public class MetroDialogSettings
    {
        public MetroDialogSettings()
        {
            AffirmativeButtonText = "OK";
            NegativeButtonText = "Cancel";
            FirstAuxiliaryButtonText = "Cancel";
        }

        public string AffirmativeButtonText { get; set; }

        public string NegativeButtonText { get; set; }

        public string FirstAuxiliaryButtonText { get; set; }
    }
}
