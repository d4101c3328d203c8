/*
 * Enumerations shared by the UI models: the app state chosen from a diagnostic report, the primary
 * button's action, and a display tone.
 */
namespace TelvaLor.Ui.Models
{
    public enum AppState
    {
        CheckError = 0,
        NeedsInstall = 1,
        Blocked = 2,
        Healing = 3,
        Connected = 4,
        Ready = 5,
    }

    public enum PrimaryAction
    {
        None = 0,
        Recheck = 1,
        Install = 2,
        Connect = 3,
        Logout = 4,
    }

    public enum Tone
    {
        Muted = 0,
        Teal = 1,
        Amber = 2,
        Red = 3,
    }
}
