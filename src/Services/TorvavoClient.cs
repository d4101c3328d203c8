using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelvaLor.Ui.Services
{
    /// <summary>Captured output of one CLI run.</summary>
    public class TorvavoResult
    {
        public int ExitCode;
        public bool Ok => ExitCode == 0;
        public string StdOut = "";
        public string StdErr = "";
    }

    /// <summary>
    /// Runs the telvalor executable hidden, with UTF-8 stdout/stderr. A token is passed as
    /// UTF-8 on stdin, never on the command line.
    /// </summary>
    public class TorvavoClient : ITorvavoClient
    {
        readonly string _exePath;

        public TorvavoClient(string exePath)
        {
            _exePath = exePath;
        }

        /// <summary>Path of the executable next to this application.</summary>
        public static string DefaultExePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telvalor.exe");
        }

        /// <summary>UTF-8 bytes for stdin, without a byte-order mark.</summary>
        public static byte[] Utf8Stdin(string text)
        {
            // Without a byte-order mark, so the child reads the token starting at its first
            // character.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text ?? "");
        }

        /// <summary>
        /// Runs the CLI with the given args. `stdin` is written as UTF-8 to the process's stdin;
        /// pass null for commands that take no input.
        /// </summary>
        public async Task<TorvavoResult> RunAsync(string[] args, string stdin = null, CancellationToken ct = default)
        {
            var psi = new ProcessStartInfo
            {
                FileName = _exePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = stdin != null,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                Arguments = BuildArgs(args),
            };

            var res = new TorvavoResult();
            using (var p = new Process { StartInfo = psi })
            {
                // A failed start, such as a missing executable, becomes exit code -1 with the
                // message in StdErr instead of throwing.
                try { p.Start(); }
                catch (Exception ex) { res.ExitCode = -1; res.StdErr = ex.Message; return res; }

                if (stdin != null)
                {
                    try
                    {
                        var buf = Utf8Stdin(stdin);
                        await p.StandardInput.BaseStream.WriteAsync(buf, 0, buf.Length).ConfigureAwait(false);
                        p.StandardInput.BaseStream.Flush();
                        // Closing stdin sends end of input, so a child that reads until end of
                        // stream can go on.
                        p.StandardInput.Close();
                    }
                    catch { /* ignore */ }
                }

                // Drain both pipes concurrently so a full pipe buffer cannot stall the child.
                // On cancellation: kill the process tree, observe the drains, then throw.
                using (var killOnCancel = ct.Register(() => KillTree(p)))
                {
                    var outTask = p.StandardOutput.ReadToEndAsync();
                    var errTask = p.StandardError.ReadToEndAsync();
                    var reads = Task.WhenAll(outTask, errTask);
                    // The drains race cancellation, so a child that hangs with open pipes cannot
                    // block the caller once the token fires.
                    await Task.WhenAny(reads, Cancelled(ct, out var raceOnCancel)).ConfigureAwait(false);
                    // Released once the race is decided, so a long-lived token keeps no callback per run.
                    raceOnCancel.Dispose();

                    if (ct.IsCancellationRequested)
                    {
                        KillTree(p);
                        // The drain tasks are abandoned here, so their faults are observed to keep
                        // them from becoming unobserved task exceptions.
                        Observe(outTask);
                        Observe(errTask);
                        throw new OperationCanceledException(ct);
                    }
                    await reads.ConfigureAwait(false);
                    // Pipes can close before the exit is recorded, so the exit is awaited after
                    // the reads.
                    await WaitForExitAsync(p, ct).ConfigureAwait(false);
                    res.StdOut = outTask.Result ?? "";
                    res.StdErr = errTask.Result ?? "";
                }
                ct.ThrowIfCancellationRequested();

                // Never read ExitCode on a process that has not exited.
                res.ExitCode = p.HasExited ? p.ExitCode : -1;
            }
            return res;
        }

        /// <summary>
        /// Start the process without waiting. Returns a handle so the caller can poll HasExited
        /// and read stderr without blocking the UI thread.
        /// </summary>
        public ITorvavoProcess Start(string[] args, bool hidden = true)
        {
            var psi = new ProcessStartInfo
            {
                FileName = _exePath,
                UseShellExecute = false,
                CreateNoWindow = hidden,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
                WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                Arguments = BuildArgs(args),
            };
            var p = new Process { StartInfo = psi, EnableRaisingEvents = false };
            var h = new TorvavoProcess(p);
            // Capture starts right after Start so stderr output does not fill the pipe and stall
            // the child.
            p.Start();
            h.BeginCaptureStdErr();
            return h;
        }

        /// <summary>
        /// Joins arguments with spaces, quoting each per the CreateProcess rules.
        /// </summary>
        internal static string BuildArgs(string[] args)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                AppendArg(sb, args[i] ?? "");
            }
            return sb.ToString();
        }

        private static void AppendArg(StringBuilder sb, string arg)
        {
            // Only arguments that are empty or contain a space, tab or quote are quoted; others
            // pass unchanged.
            bool needsQuote = arg.Length == 0 || arg.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0;
            if (!needsQuote) { sb.Append(arg); return; }
            sb.Append('"');
            int backslashes = 0;
            foreach (char ch in arg)
            {
                if (ch == '\\') { backslashes++; continue; }            // hold until next non-backslash
                // Backslashes before a quote are doubled and one more escapes the quote, e.g. a\"b
                // becomes "a\\\"b".
                if (ch == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); backslashes = 0; }
                else { if (backslashes > 0) sb.Append('\\', backslashes); backslashes = 0; sb.Append(ch); }
            }
            // Trailing backslashes are doubled so they do not escape the closing quote, e.g.
            // C:\dir\ becomes "C:\dir\\".
            if (backslashes > 0) sb.Append('\\', backslashes * 2);
            sb.Append('"');
        }

        // taskkill /T /F kills the whole tree, so a descendant cannot keep the pipes open.
        // Fallback: Kill() on the root.
        private static void KillTree(Process p)
        {
            int pid;
            try
            {
                if (p.HasExited) return;
                pid = p.Id;
            }
            catch { return; }
            try
            {
                var kill = new ProcessStartInfo("taskkill", "/T /F /PID " + pid)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                // Returning only on exit code 0 within two seconds; otherwise the root is killed
                // directly.
                using (var dead = Process.Start(kill)) { if (dead != null && dead.WaitForExit(2000) && dead.ExitCode == 0) return; }
            }
            catch { /* taskkill unavailable; fall through */ }
            try { if (!p.HasExited) p.Kill(); } catch { /* already exited */ }
        }

        /// <summary>
        /// Observes a task's fault so it never surfaces as an unobserved task exception.
        /// </summary>
        private static void Observe(Task t)
        {
            t.ContinueWith(x => { var _ = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        // The cancellation signal as a task, so the drains can be raced against it.
        private static Task Cancelled(CancellationToken ct, out CancellationTokenRegistration registration)
        {
            var tcs = new TaskCompletionSource<bool>();
            // A token that can never be cancelled gives a task that never completes, so the race
            // is decided by the reads.
            registration = ct.CanBeCanceled ? ct.Register(() => tcs.TrySetResult(true)) : default(CancellationTokenRegistration);
            return tcs.Task;
        }

        // Completes when the process signals its exit; cancelled with the token.
        private static Task WaitForExitAsync(Process p, CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<bool>();
            // Exited only fires when raising events is enabled.
            p.EnableRaisingEvents = true;
            p.Exited += (s, e) => tcs.TrySetResult(true);
            // Checked after subscribing, so an exit that happened before the handler was attached
            // is still seen.
            if (p.HasExited) tcs.TrySetResult(true);
            if (ct.CanBeCanceled)
            {
                CancellationTokenRegistration registration = ct.Register(() => tcs.TrySetCanceled());
                // Released once the exit or the cancellation decides the task, so a long-lived
                // token keeps no callback per run.
                tcs.Task.ContinueWith(t => registration.Dispose());
            }
            return tcs.Task;
        }

        // ---- started-then-polled process ----
        private sealed class TorvavoProcess : ITorvavoProcess
        {
            private readonly Process _p;
            private readonly StringBuilder _err = new StringBuilder();
            private readonly object _lock = new object();

            public TorvavoProcess(Process p) => _p = p;

            /// <summary>Kick off a background task to accumulate StdErr while the process runs.</summary>
            public void BeginCaptureStdErr()
            {
                _ = Task.Run(() =>
                {
                    try
                    {
                        string line;
                        while ((line = _p.StandardError.ReadLine()) != null)
                        {
                            lock (_lock) _err.AppendLine(line);
                        }
                    }
                    catch { /* ignore */ }
                });
            }

            public bool HasExited
            {
                // A process that cannot be queried counts as exited, so polling loops stop.
                get { try { return _p.HasExited; } catch { return true; } }
            }
            public int ExitCode
            {
                get { try { return _p.ExitCode; } catch { return -1; } }
            }
            public string StdErr
            {
                get { lock (_lock) return _err.ToString(); }
            }
            public void Kill()
            {
                try { if (!_p.HasExited) _p.Kill(); } catch { }
            }
        }
    }
}
