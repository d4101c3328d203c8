using System;

namespace TelvaLor.Ui.Services
{
    /// <summary>Probe of one executable: Ok = it ran and exited 0. Version may be empty.</summary>
    public class ToolProbe { public bool Ok { get; set; } public string Version { get; set; } public string Detail { get; set; } }

    /// <summary>Gateway reachability. Status is "reachable" or "unreachable".</summary>
    public class GatewayInfo { public string Url { get; set; } public string Status { get; set; } public string Detail { get; set; } }

    /// <summary>Account side. Connected with no email = anonymous.</summary>
    public class AccountInfo
    {
        /// <summary>
        /// Connected with no Email means an anonymous session.
        /// </summary>
        public bool Connected { get; set; } public string Email { get; set; } public string Env { get; set; }
        /// <summary>
        /// AccountToken.IsAccepted treats valid, unknown and a missing value as accepted; any other
        /// value is rejected.
        /// </summary>
        public string TokenStatus { get; set; }   // valid | invalid | unknown
        public string PlanStatus { get; set; }
        public string BuyUrl { get; set; }        // subscribe URL for the paywall's call-to-action
        /// <summary>This account's per-tool access entitlements.</summary>
        public System.Collections.Generic.Dictionary<string, ToolAccessInfo> Tools { get; set; }
    }

    /// <summary>A running app process still on old code.</summary>
    public class StaleApp
    {
        public int Pid { get; set; }
        public string Image { get; set; }
        public string Label { get; set; }
        public string Path { get; set; }             // real exe path, for display
        /// <summary>
        /// Count is the number of duplicate windows folded into this single entry.
        /// </summary>
        public int Count { get; set; }               // collapsed duplicate windows
    }

    /// <summary>
    /// Whether a running Claude Desktop needs a full quit + relaunch.
    /// </summary>
    public class ClaudeRestart
    {
        /// <summary>True when a restart is needed.</summary>
        public bool Pending { get; set; }
        public string Version { get; set; }
        /// <summary>ISO time since when the restart has been pending.</summary>
        public string Since { get; set; }
    }

    /// <summary>Live filtering state.</summary>
    public class FilterInfo
    {
        public bool Active { get; set; }
        public bool Bypassed { get; set; }
        public bool PacSet { get; set; }
        public bool ProxyAlive { get; set; }
        public bool DesktopEnabled { get; set; }
        public bool TorvavoModels { get; set; }
        public bool DesktopInstalled { get; set; }
        public bool Protected { get; set; }
        public bool InfraRouting { get; set; }

        /// <summary>
        /// App processes still running old code.
        /// </summary>
        public StaleApp[] StaleApps { get; set; }
        /// <summary>"checked"/"failed"; absent on anonymous results.</summary>
        public string StaleScan { get; set; }
        /// <summary>Failure detail for StaleScan=failed.</summary>
        public string StaleScanDetail { get; set; }

        /// <summary>Whether a Claude Desktop restart is needed. Null when the host does
        /// not report it.</summary>
        public ClaudeRestart ClaudeRestart { get; set; }

        /// <summary>Whether the certificate authority is due for renewal.</summary>
        public bool CaRenew { get; set; }

        public bool RelayConfigured { get; set; }
        public bool RelayReachable { get; set; }
        public EgressReport Egress { get; set; }
    }

    /// <summary>
    /// Live-network label for one Settings &gt; Network row.
    /// </summary>
    public class CapFlag
    {
        public string Status { get; set; }        // reachable | blocked | unavailable | unknown
        public string Reason { get; set; }
        public string ProbedAt { get; set; }
    }

    /// <summary>Live egress probes.</summary>
    public class EgressReport
    {
        public CapFlag RelayPinned { get; set; }
        public CapFlag Gateway { get; set; }
        public CapFlag DirectAnthropic { get; set; }
        public CapFlag DirectClaudeAi { get; set; }
        public string Plan { get; set; }
        public string ProbedAt { get; set; }
        /// <summary>
        /// Stale marks probe results that should not be treated as current.
        /// </summary>
        public bool Stale { get; set; }
    }

    /// <summary>Cursor integration state.</summary>
    public class CursorInfo { public bool Allowed { get; set; } public bool Present { get; set; } public bool Installed { get; set; } public string Scope { get; set; } }

    /// <summary>
    /// One entry of the doctor report's per-tool requirements array.
    /// </summary>
    public class ToolReport
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Entitled, On, Enabled and Active are separate flags and each must be read on its own.
        /// </summary>
        public bool Entitled { get; set; }
        public bool On { get; set; }
        public bool Enabled { get; set; }
        public bool Active { get; set; }
        public bool Installed { get; set; }   // is the executable present
        public string Scope { get; set; }
        public bool Present { get; set; }
        public bool AllowDisable { get; set; } // can filtering be switched off for this tool
        /// <summary>The row's plan; null against older hosts.</summary>
        public string Plan { get; set; }
    }

    /// <summary>Parsed <c>doctor --json</c> output.</summary>
    public class DoctorReport
    {
        public string OS { get; set; }
        public ToolProbe Node { get; set; }
        public ToolProbe Npm { get; set; }
        public ToolProbe Claude { get; set; }
        public GatewayInfo Gateway { get; set; }
        public AccountInfo Account { get; set; }
        public FilterInfo Filtering { get; set; }
        /// <summary>Per-tool requirements. Null on an older host.</summary>
        public ToolReport[] Tools { get; set; }
        public CursorInfo Cursor { get; set; }
        public bool Ready { get; set; }
        public string LogPath { get; set; }
    }

    /// <summary>Daily budget slice of the balance.</summary>
    public class DailyInfo { public bool Unlimited { get; set; } public double Remaining { get; set; } public double Limit { get; set; } public double Used { get; set; } }

    /// <summary>Monthly spend + billing-period anchor. PeriodStart is a UTC `YYYY-MM-DD`.</summary>
    public class MonthlyInfo { public double Used { get; set; } public string PeriodStart { get; set; } }

    /// <summary>Server-owned capability keys. The defaults apply when the server sends none.</summary>
    public class Capabilities
    {
        /// <summary>
        /// These defaults take effect only when the key is missing from the payload; a false sent
        /// by the server still overrides them.
        /// </summary>
        public bool ClaudeSubscription { get; set; } = true;
        public bool ClaudeDesktop { get; set; } = true;
        public bool AllowDisableFiltering { get; set; } = true;
        public bool DesktopChat { get; set; } = true;
        public bool AllowChannelChange { get; set; } = true;
        public bool TorvavoModels { get; set; } = true;
        public bool ClaudeModels { get; set; } = true;
        /// <summary>True = the server enforces the flags above for this account.</summary>
        public bool Enforced { get; set; }
    }

    /// <summary>
    /// Per-tool access: <c>Allowed</c> = entitled, <c>Requestable</c> = access may be requested.
    /// </summary>
    public class ToolAccessInfo
    {
        public bool Allowed { get; set; }
        public bool Requestable { get; set; }
        /// <summary>The plan this access comes through; null when unknown.</summary>
        public string Via { get; set; }
    }

    /// <summary>
    /// Result of a tool-access request.
    /// </summary>
    public class ToolRequestResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// AlreadyPending is reported separately from Success.
        /// </summary>
        public bool AlreadyPending { get; set; }
        /// <summary>Backend message or "HTTP {code}".</summary>
        public string Error { get; set; }
        /// <summary>
        /// Status carries the HTTP code behind the "HTTP {code}" form of Error.
        /// </summary>
        public int Status { get; set; }
    }

    /// <summary>Account balance and entitlements.</summary>
    public class Balance
    {
        public string Error { get; set; }
        public string ChatUrl { get; set; }
        public bool BetaAccess { get; set; }
        /// <summary>Cursor access; null when not reported.</summary>
        public bool? CursorAllowed { get; set; }
        /// <summary>This account's per-tool access map.</summary>
        public System.Collections.Generic.Dictionary<string, ToolAccessInfo> Tools { get; set; }

        /// <summary>Whether the server enforces <see cref="Tools"/>.</summary>
        public bool ToolsEnforced { get; set; }

        /// <summary>Whether the account belongs to an organization.</summary>
        public bool OrgMember { get; set; }

        public Capabilities Capabilities { get; set; }
        public DailyInfo Daily { get; set; }
        /// <summary>Monthly spend/period.</summary>
        public MonthlyInfo Monthly { get; set; }
        /// <summary>Token credits remaining.</summary>
        public double TokenCredits { get; set; }
        /// <summary>Pay-as-you-go reserve.</summary>
        public double PaygReserve { get; set; }
    }

    /// <summary>Pay-as-you-go state as reported by the server.</summary>
    public class Payg { public bool Eligible { get; set; } public bool Enabled { get; set; } public double Cap { get; set; } public double spent_this_month { get; set; } public string Status { get; set; } }

    /// <summary>Per-scope flags of a bring-your-own-key provider.</summary>
    public class ByokScopes { public bool Code { get; set; } public bool Chat { get; set; } }
    public class ByokProvider { public string Id { get; set; } public string Label { get; set; } public bool Configured { get; set; } public string Last4 { get; set; } public bool NeedsReentry { get; set; } public ByokScopes Scopes { get; set; } }
    public class ByokStatus { public bool Eligible { get; set; } public ByokProvider[] Providers { get; set; } }

    /// <summary>Filtering bypass state.</summary>
    public class BypassStatus { public bool Filtering { get; set; } public bool Bypassed { get; set; } }

    /// <summary>Support-logs setting.</summary>
    public class SupportLogsStatus { public bool Enabled { get; set; } }

    /// <summary>Support Chat visibility flag.</summary>
    public class SupportChatStatus { public bool Open { get; set; } }

    /// <summary>One Support Chat transcript row.</summary>
    public class SupportChatRow
    {
        public int Seq { get; set; }
        public string From { get; set; }
        public string Kind { get; set; }
        public string Text { get; set; }
        public string Action { get; set; }
        public int Ref { get; set; }
        public string State { get; set; }
        public string Label { get; set; }
        public bool Known { get; set; }
        public string Image { get; set; }
        public string[] Options { get; set; }
        /// <summary>
        /// Null when no option has been chosen.
        /// </summary>
        public int? Option { get; set; }
    }

    /// <summary>Support Chat page. Closed is null while the chat is open.</summary>
    public class SupportChatPage
    {
        public bool Open { get; set; }
        public string Session { get; set; }
        public SupportChatRow[] Messages { get; set; }
        public string Support { get; set; }
        /// <summary>
        /// Null while the chat is open; when set, it says who closed the chat and whether it was
        /// resolved.
        /// </summary>
        public SupportChatClosed Closed { get; set; }
        public bool Renewable { get; set; }
        public string Write { get; set; }
        public string Stage { get; set; }
    }
    public class SupportChatClosed { public string By { get; set; } public bool Resolved { get; set; } }

    /// <summary>Support Chat action result.</summary>
    public class SupportChatRun
    {
        public bool Ok { get; set; }
        public string State { get; set; }
        public bool Relaunch { get; set; }
        public string Ui { get; set; }
        public string Image { get; set; }
    }

    /// <summary>Relay mode: <c>Community</c> when the community relay is the target;
    /// <c>Domain</c> is the relay host, or null on anonymous installs.</summary>
    public class ModeStatus { public bool Community { get; set; } public string Domain { get; set; } }

    public class UpdateInfo { public bool Available { get; set; } public string Latest { get; set; } public string Current { get; set; } public string Error { get; set; } }
    public class OpResult { public bool Ok { get; set; } public string Error { get; set; } public string Status { get; set; } }

    /// <summary>One logout step row.</summary>
    public class LogoutStep { public string Name { get; set; } public bool? Ok { get; set; } public string Detail { get; set; } }

    /// <summary>
    /// Outcome of a logout, readable programmatically instead of only as log text.
    /// </summary>
    public class LogoutResult
    {
        /// <summary>
        /// Nullable so an unknown overall outcome is distinct from a failure.
        /// </summary>
        public bool? Ok { get; set; }
        public string Revoked { get; set; }
        public LogoutStep[] Steps { get; set; }
        public string[] Warnings { get; set; }
        public string Incomplete { get; set; }
    }

    /// <summary>App manager status: one row per app.</summary>
    public class AppStatusReport
    {
        public System.Collections.Generic.List<AppStatus> Apps { get; set; }
    }

    /// <summary>One app's install state as reported by the host.</summary>
    public class AppStatus
    {
        public string Id { get; set; }
        /// <summary>Whether the app is installed.</summary>
        public bool Installed { get; set; }
        /// <summary>Null when not installed.</summary>
        public string Version { get; set; }
        public string Latest { get; set; }
        public bool UpdateAvailable { get; set; }
        public bool CanInstall { get; set; }
        /// <summary>Why install is unavailable.</summary>
        public string InstallNote { get; set; }
        public bool CanOpen { get; set; }
    }
}
