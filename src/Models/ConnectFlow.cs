using System;
using TelvaLor.Ui.Services;

namespace TelvaLor.Ui.Models
{
    public static class AccountToken
    {
        /// <summary>Accepted = `valid`, `unknown`, or no status at all. Anything else is rejected.</summary>
        public static bool IsAccepted(string tokenStatus)
        {
            // A missing status counts as accepted, so hosts that do not report a token status
            // still connect.
            if (string.IsNullOrWhiteSpace(tokenStatus)) return true;
            string s = tokenStatus.Trim().ToLowerInvariant();
            return s == "valid" || s == "unknown";
        }

        /// <summary>True only when the account is connected but its token is not accepted.</summary>
        public static bool IsRejected(DoctorReport d)
        {
            return d != null && d.Account != null && d.Account.Connected && !IsAccepted(d.Account.TokenStatus);
        }
    }

    /// <summary>
    /// The post-connect watcher's per-tick verdict.
    /// </summary>
    public enum ConnectTick
    {
        /// <summary>Still watching, nothing conclusive yet.</summary>
        Waiting,
        /// <summary>The account is connected and its token is accepted.</summary>
        Connected,
        /// <summary>The login process exited non-zero.</summary>
        Failed,
        /// <summary>The login process exited, but the token is still rejected.</summary>
        StillExpired,
        /// <summary>No verdict within <see cref="ConnectFlow.TimeoutTicks"/> ticks.</summary>
        TimedOut,
    }

    /// <summary>
    /// Decides what a watch tick means from two independent signals — the login process's
    /// exit and the doctor report's account state.
    /// </summary>
    public static class ConnectFlow
    {
        /// <summary>
        /// TimeoutTicks is a count of watch ticks, not a time; the real time depends on the
        /// caller's interval.
        /// </summary>
        public const int TimeoutTicks = 80;

        /// <summary>
        /// The order of checks sets priority: a good connection wins over a failed exit, and a
        /// failed exit wins over timeout.
        /// </summary>
        public static ConnectTick Decide(DoctorReport d, bool procExited, int exitCode, int ticks)
        {
            bool connected = d != null && d.Account != null && d.Account.Connected;
            bool rejected = AccountToken.IsRejected(d);
            if (connected && !rejected) return ConnectTick.Connected;
            if (procExited && exitCode != 0) return ConnectTick.Failed;
            // The process exited 0 but the token is still rejected, so signing in did not take
            // effect.
            if (rejected && procExited) return ConnectTick.StillExpired;
            if (ticks >= TimeoutTicks) return ConnectTick.TimedOut;
            return ConnectTick.Waiting;
        }
    }
}
