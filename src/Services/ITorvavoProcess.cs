/*
 * Handle to a started tool process: its exit status, error output, and termination.
 */
namespace TelvaLor.Ui.Services
{
    public interface ITorvavoProcess
    {
        bool HasExited { get; }

        int ExitCode { get; }

        string StdErr { get; }

        void Kill();
    }
}
