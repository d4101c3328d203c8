/*
 * Runs the tool either awaited to completion with optional stdin, or started as a running process
 * handle.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TelvaLor.Ui.Services
{
    public interface ITorvavoClient
    {
        Task<TorvavoResult> RunAsync(string[] args, string stdin = null, CancellationToken ct = default(CancellationToken));

        ITorvavoProcess Start(string[] args, bool hidden = true);
    }
}
