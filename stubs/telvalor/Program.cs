// Stand-in for the telvalor command line that TORVAVO Desktop drives (../shared/telvalor-cli.md
// lists every command). The real program configures the machine's proxy and certificates, signs
// in, bills and talks to support; this one touches none of that. It answers each command from one
// JSON state file: TELVALOR_STATE, else telvalor-state.json beside this exe. Billing answers
// unpaid, and support-side chat rows come only from what a test or a try writes into the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelvaLor.Stub
{
    /// <summary>A refused command: "error: reason" on stderr and exit code 1.</summary>
    public class Failure : Exception
    {
        /// <summary>True where the app reads the reason from an OpResult on stdout.</summary>
        public readonly bool Json;

        public Failure(string reason, bool json = false) : base(reason) { Json = json; }
    }

    public static class Program
    {
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer();
        private static string[] _args;

        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            _args = args;
            try
            {
                Change(s => Record(s, string.Join(" ", args)));
                return Run(Arg(0));
            }
            catch (Failure f)
            {
                if (f.Json) Print(new { ok = false, error = f.Message });
                Console.Error.WriteLine("error: " + f.Message);
                return 1;
            }
        }

        private static int Run(string command)
        {
            switch (command)
            {
                case "version": Console.WriteLine(Read().version); return 0;
                case "doctor":
                    State d = Has("--repair") ? Change(s => s.filtering.proxyAlive = true) : Read();
                    Print(Doctor(d));
                    return 0;
                case "activate": return Activate();
                case "connect":
                    Change(s =>
                    {
                        if (!s.account.connected) throw new Failure("not signed in", true);
                        s.filtering.proxyAlive = s.filtering.pacSet = true;
                    });
                    Print(new { ok = true });
                    return 0;
                case "tool": return ToolSwitch(Arg(1), Arg(2));
                case "tool-request": return ToolRequest(Arg(1));
                case "logout": return Logout(Has("--keep-routing"));
                case "disconnect": Change(s => s.account.connected = false); return 0;
                case "disable":
                    Change(s => { s.tools.ForEach(t => t.on = false); s.account.connected = false; });
                    return 0;
                case "sync": return Sync();
                case "renew-root": Change(s => s.filtering.caRenew = false); return 0;
                case "balance": return ShowBalance(Read());
                case "capabilities": Change(StoreCapabilities); return 0;
                case "payg": return PayAsYouGo(Arg(1));
                case "byok": return PersonalKeys(Arg(1), Arg(2));
                case "mode":
                    if (Arg(1) != null && Arg(1) != "community" && Arg(1) != "regular") return Unknown();
                    State m = Arg(1) == null ? Read() : Change(s => s.community = Arg(1) == "community");
                    Print(new { community = m.community, domain = m.community ? "community.example" : "portal.example" });
                    return 0;
                case "support-logs":
                    if (Arg(1) != null && Arg(1) != "on" && Arg(1) != "off") return Unknown();
                    Print(new { enabled = (Arg(1) == null ? Read() : Change(s => s.supportLogs = Arg(1) == "on")).supportLogs });
                    return 0;
                case "bypass": return Bypass(Arg(1));
                case "check-update":
                    State u = Read();
                    bool available = Newer(u.latest, u.version);
                    Print(new { available, latest = available ? u.latest : u.version, current = u.version });
                    return 0;
                case "update":
                    Change(s =>
                    {
                        if (!Newer(s.latest, s.version)) throw new Failure("no update available");
                        s.version = s.latest;
                    });
                    Console.WriteLine("updated");
                    return 0;
                case "trace": return Trace(Arg(1));
                case "logs": Read().log.ForEach(Console.WriteLine); return 0;
                case "app": return Apps(Arg(1), Arg(2));
                case "desktop":
                    if (Arg(1) != "download") return Unknown();
                    Install("claude-desktop");
                    return 0;
                case "support-chat": return SupportChat(Arg(1));
                default: return Unknown();
            }
        }

        // ---- the state file ----

        private static string StatePath()
        {
            string path = Environment.GetEnvironmentVariable("TELVALOR_STATE");
            return string.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telvalor-state.json") : path;
        }

        /// <summary>Opens the state file for this process alone, waiting while another command holds it.</summary>
        private static FileStream OpenLocked()
        {
            for (int tries = 0; ; tries++)
            {
                try { return new FileStream(StatePath(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (tries < 100) { Thread.Sleep(50); }
            }
        }

        private static State ReadFrom(FileStream file)
        {
            using (var reader = new StreamReader(file, Encoding.UTF8, true, 4096, leaveOpen: true))
            {
                string text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? new State() : Ser.Deserialize<State>(text);
            }
        }

        private static State Read()
        {
            using (FileStream file = OpenLocked()) return ReadFrom(file);
        }

        /// <summary>Reads, changes and writes the state back; a Failure leaves the file as it was.</summary>
        private static State Change(Action<State> change)
        {
            using (FileStream file = OpenLocked())
            {
                State s = ReadFrom(file);
                change(s);
                byte[] bytes = new UTF8Encoding(false).GetBytes(Ser.Serialize(s));
                file.SetLength(0);
                file.Write(bytes, 0, bytes.Length);
                return s;
            }
        }

        private static void Record(State s, string line)
        {
            string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line;
            s.log.Add(entry);
            if (s.log.Count > 500) s.log.RemoveRange(0, s.log.Count - 500);
            if (s.tracing && Arg(0) != "trace") s.trace.Add(entry);
        }

        // ---- arguments and output ----

        private static string Arg(int i) => i < _args.Length ? _args[i] : null;

        private static bool Has(string flag) => _args.Contains(flag);

        private static string Value(string flag)
        {
            int i = Array.IndexOf(_args, flag);
            return i >= 0 ? Arg(i + 1) : null;
        }

        /// <summary>The value of a --name=true|false flag, or the current one when it is absent.</summary>
        private static bool Flag(string prefix, bool current)
        {
            string arg = _args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.Ordinal));
            return arg == null ? current : arg.Substring(prefix.Length) == "true";
        }

        private static int Number(string text)
        {
            int n;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) throw new Failure("not a number: " + text);
            return n;
        }

        private static string Stdin()
        {
            // No byte-order mark is skipped: the text is read as the bytes that came.
            using (var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false), false))
                return reader.ReadToEnd();
        }

        private static void Print(object value) => Console.WriteLine(Ser.Serialize(value));

        private static int Unknown()
        {
            Console.Error.WriteLine("error: unknown command: " + string.Join(" ", _args));
            return 2;
        }

        private static bool Newer(string candidate, string current)
        {
            Version a, b;
            return Version.TryParse(candidate ?? "", out a) && Version.TryParse(current ?? "", out b) && a > b;
        }

        // ---- status ----

        private static bool Entitled(State s, Tool t)
        {
            Access access;
            return s.account.tools == null || !s.account.tools.TryGetValue(t.access ?? "", out access) || access == null || access.allowed;
        }

        private static bool ToolActive(State s, Tool t) => t.on && !s.filtering.bypassed && s.filtering.proxyAlive;

        private static bool AllowDisable(State s, Tool t) => t.allowDisable && s.capabilities.allowDisableFiltering;

        private static App AppOf(State s, string id)
        {
            App app;
            if (id == null || !s.apps.TryGetValue(id, out app)) throw new Failure("unknown app: " + id);
            return app;
        }

        private static bool Installed(State s, string id) => s.apps.ContainsKey(id) && s.apps[id].installed;

        private static object Doctor(State s)
        {
            Filtering f = s.filtering;
            Account a = s.account;
            Tool claude = s.tools.FirstOrDefault(t => t.id == "claude");
            bool desktopInstalled = Installed(s, "claude-desktop");
            return new
            {
                gateway = s.gateway,
                account = new { a.connected, email = a.connected ? a.email : "", a.env, a.tokenStatus, a.planStatus, a.buyUrl, a.tools },
                filtering = new
                {
                    active = s.tools.Any(t => ToolActive(s, t)),
                    f.bypassed,
                    f.pacSet,
                    f.proxyAlive,
                    @protected = s.tools.Any(t => t.on),
                    desktopEnabled = desktopInstalled && claude != null && ToolActive(s, claude),
                    desktopInstalled,
                    f.torvavoModels,
                    f.infraRouting,
                    f.staleApps,
                    f.staleScan,
                    f.claudeRestart,
                    f.caRenew,
                    f.relayConfigured,
                    f.relayReachable,
                    f.egress,
                },
                tools = s.tools.Select(t => new
                {
                    t.id,
                    t.name,
                    entitled = Entitled(s, t),
                    t.on,
                    enabled = t.on && !f.bypassed,
                    active = ToolActive(s, t),
                    installed = t.on,
                    present = t.app != null && Installed(s, t.app),
                    t.scope,
                    allowDisable = AllowDisable(s, t),
                    t.plan,
                }).ToArray(),
                claude = new { ok = Installed(s, "claude-code") },
                node = new { ok = true },
            };
        }

        // ---- account ----

        private static int Activate()
        {
            string env = Value("--env") ?? "prod";
            if (env != "prod" && env != "dev") throw new Failure("unknown env: " + env);
            Console.Error.WriteLine("login-url: https://account." + (Read().community ? "community" : "portal") + ".example/activate?env=" + env);
            Change(s =>
            {
                s.account.connected = true;
                s.account.tokenStatus = "valid";
                s.account.env = env;
            });
            return 0;
        }

        private static int Logout(bool keepRouting)
        {
            string revoked = "none";
            var steps = new List<object> { new { name = "wipe-account", ok = true } };
            Change(s =>
            {
                if (s.account.connected) revoked = "revoked";
                s.account.connected = false;
                if (keepRouting) return;
                s.filtering.proxyAlive = false;
                s.filtering.pacSet = false;
                s.tools.ForEach(t => t.on = false);
                steps.Add(new { name = "stop-proxy", ok = true });
                steps.Add(new { name = "restore-pac", ok = true });
                steps.Add(new { name = "clean-settings", ok = true });
            });
            Print(new { ok = true, revoked, steps, warnings = new string[0] });
            return 0;
        }

        private static int ShowBalance(State s)
        {
            if (!s.account.connected)
            {
                Print(new { error = "not signed in" });
                return 0;
            }
            Balance b = s.balance;
            DateTime now = DateTime.UtcNow;
            string start = string.IsNullOrEmpty(b.monthly.periodStart)
                ? new DateTime(now.Year, now.Month, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : b.monthly.periodStart;
            Print(new
            {
                chatUrl = "https://chat." + (s.community ? "community" : "portal") + ".example",
                b.betaAccess,
                s.cursorAllowed,
                s.account.tools,
                b.toolsEnforced,
                b.orgMember,
                s.capabilities,
                daily = new { b.daily.unlimited, b.daily.limit, b.daily.used, remaining = b.daily.limit - b.daily.used },
                monthly = new { b.monthly.used, periodStart = start },
                b.tokenCredits,
                b.paygReserve,
            });
            return 0;
        }

        private static void StoreCapabilities(State s)
        {
            Capabilities c = s.capabilities;
            c.allowDisableFiltering = Flag("--allow-disable=", c.allowDisableFiltering);
            c.desktopChat = Flag("--desktop-chat=", c.desktopChat);
            c.allowChannelChange = Flag("--channel-change=", c.allowChannelChange);
            c.claudeSubscription = Flag("--claude-subscription=", c.claudeSubscription);
            c.claudeDesktop = Flag("--claude-desktop=", c.claudeDesktop);
            c.torvavoModels = Flag("--torvavo-models=", c.torvavoModels);
            c.claudeModels = Flag("--claude-models=", c.claudeModels);
            s.cursorAllowed = Flag("--cursor=", s.cursorAllowed);
        }

        private static int PayAsYouGo(string verb)
        {
            State s;
            string status = null;
            switch (verb)
            {
                case null: s = Read(); break;
                case "enable":
                    if (!Has("--consent")) throw new Failure("consent required");
                    // No payment method is ever saved here, so billing stays unpaid.
                    s = Read();
                    status = "no_token";
                    break;
                case "disable": s = Change(x => x.payg.enabled = false); break;
                case "cap":
                    int cap = Number(Arg(2));
                    if (cap < 0) throw new Failure("the cap cannot be negative");
                    s = Change(x => x.payg.cap = cap);
                    status = "cap_set";
                    break;
                default: return Unknown();
            }
            Payg p = s.payg;
            Print(new { p.eligible, p.enabled, p.cap, p.spent_this_month, status = status ?? (p.enabled ? "enabled" : "disabled") });
            return 0;
        }

        private static Provider ProviderOf(State s, string id)
        {
            return s.byok.providers.FirstOrDefault(p => p.id == id) ?? throw new Failure("unsupported_provider", true);
        }

        private static int PersonalKeys(string verb, string id)
        {
            switch (verb)
            {
                case "status": Print(Read().byok); return 0;
                case "set":
                    string key = Stdin().Trim();
                    Change(s =>
                    {
                        Provider p = ProviderOf(s, id);
                        if (key.Length == 0) throw new Failure("invalid_key", true);
                        p.configured = true;
                        p.needsReentry = false;
                        // Only the last four characters are kept.
                        p.last4 = key.Length > 4 ? key.Substring(key.Length - 4) : key;
                        p.scopes = new Scopes { code = true, chat = true };
                    });
                    break;
                case "remove":
                    Change(s =>
                    {
                        Provider p = ProviderOf(s, id);
                        p.configured = false;
                        p.last4 = "";
                        p.scopes = new Scopes();
                    });
                    break;
                case "scopes":
                    Change(s =>
                    {
                        Provider p = ProviderOf(s, id);
                        if (!p.configured) throw new Failure("not_configured", true);
                        if (Has("--code=on") || Has("--code=off")) p.scopes.code = Has("--code=on");
                        if (Has("--chat=on") || Has("--chat=off")) p.scopes.chat = Has("--chat=on");
                    });
                    break;
                default: return Unknown();
            }
            Print(new { ok = true });
            return 0;
        }

        // ---- filtering ----

        private static int ToolSwitch(string id, string verb)
        {
            if (verb != "on" && verb != "off") return Unknown();
            Change(s =>
            {
                if (!s.account.connected) throw new Failure("not signed in");
                Tool t = s.tools.FirstOrDefault(x => x.id == id) ?? throw new Failure("unknown tool: " + id);
                if (verb == "on")
                {
                    if (!Entitled(s, t)) throw new Failure(t.name + " is not enabled for this account");
                    t.on = true;
                    s.filtering.proxyAlive = s.filtering.pacSet = true;
                }
                else
                {
                    if (!AllowDisable(s, t)) throw new Failure("filtering cannot be switched off for " + t.name);
                    t.on = false;
                }
            });
            Print(new { ok = true });
            return 0;
        }

        private static int ToolRequest(string key)
        {
            bool pending = false;
            Change(s =>
            {
                if (!s.account.connected) throw new Failure("not signed in");
                pending = s.requests.Contains(key);
                if (!pending) s.requests.Add(key);
            });
            Print(new { success = true, alreadyPending = pending });
            return 0;
        }

        private static int Sync()
        {
            var done = new List<string>();
            Change(s =>
            {
                // Routing is needed only while some tool is switched on.
                if (!s.tools.Any(t => t.on)) return;
                if (!s.filtering.proxyAlive) { s.filtering.proxyAlive = true; done.Add("filtering proxy restarted"); }
                if (!s.filtering.pacSet) { s.filtering.pacSet = true; done.Add("proxy settings restored"); }
            });
            foreach (string line in done) Console.WriteLine("✓ " + line);
            return 0;
        }

        private static int Bypass(string verb)
        {
            if (verb == "on" || verb == "off")
            {
                Change(s => s.filtering.bypassed = verb == "on");
                return 0;
            }
            if (verb != "status") return Unknown();
            State state = Read();
            Print(new { filtering = state.tools.Any(t => t.on), state.filtering.bypassed });
            return 0;
        }

        // ---- support tools ----

        private static int Trace(string verb)
        {
            switch (verb)
            {
                case "start": Change(s => { s.tracing = true; s.trace.Clear(); }); return 0;
                case "report": Read().trace.ForEach(Console.WriteLine); return 0;
                case "stop": Change(s => s.tracing = false); return 0;
                default: return Unknown();
            }
        }

        // ---- apps ----

        private static int Apps(string verb, string id)
        {
            switch (verb)
            {
                case "status":
                    State s = Read();
                    Print(new
                    {
                        apps = s.apps.Select(kv => new
                        {
                            id = kv.Key,
                            kv.Value.installed,
                            version = kv.Value.installed ? kv.Value.version : null,
                            kv.Value.latest,
                            updateAvailable = kv.Value.installed && Newer(kv.Value.latest, kv.Value.version),
                            kv.Value.canInstall,
                            kv.Value.installNote,
                            kv.Value.canOpen,
                        }).ToArray(),
                    });
                    return 0;
                case "install":
                case "update":
                    App app = AppOf(Read(), id);
                    if (verb == "update" && !app.installed) throw new Failure(id + " is not installed");
                    if (!app.canInstall) throw new Failure(string.IsNullOrEmpty(app.installNote) ? id + " cannot be installed here" : app.installNote);
                    Install(id);
                    return 0;
                case "open":
                    if (!AppOf(Read(), id).installed) throw new Failure(id + " is not installed");
                    return 0;
                default: return Unknown();
            }
        }

        /// <summary>
        /// Streams a few progress lines with short pauses, so a caller that polls sees them before
        /// the exit, then marks the app installed at its latest version.
        /// </summary>
        private static void Install(string id)
        {
            const long total = 48L * 1024 * 1024;
            for (int step = 0; step <= 5; step++)
            {
                if (Has("--progress")) Console.Error.WriteLine("progress " + (total * step / 5) + " " + total);
                if (step < 5) Thread.Sleep(300);
            }
            Change(s =>
            {
                App app = AppOf(s, id);
                app.installed = true;
                app.version = app.latest;
            });
        }

        // ---- support chat ----

        private static void Append(Chat chat, Row row)
        {
            row.seq = (chat.rows.Count == 0 ? 0 : chat.rows.Max(r => r.seq)) + 1;
            row.from = "customer";
            chat.rows.Add(row);
        }

        /// <summary>The open support row of that kind at seq, not yet answered.</summary>
        private static Row Asked(Chat chat, string seqText, string kind)
        {
            int seq = Number(seqText);
            if (!chat.open) throw new Failure("the chat is closed");
            Row row = chat.rows.FirstOrDefault(r => r.seq == seq && r.from == "support" && r.kind == kind)
                ?? throw new Failure("no support " + kind + " at " + seq);
            if (chat.rows.Any(r => r.@ref == seq && (r.kind == "answer" || r.kind == "choice"))) throw new Failure("already answered: " + seq);
            return row;
        }

        private static int SupportChat(string verb)
        {
            switch (verb)
            {
                case "status": Print(new { Read().chat.open }); return 0;
                case "poll":
                    int after = Number(Value("--after") ?? "0");
                    Chat c = Read().chat;
                    Print(new { c.open, c.session, messages = c.rows.Where(r => r.seq > after).ToArray(), c.support, c.closed, c.renewable, c.write, c.stage });
                    return 0;
                case "say":
                    string text = Stdin().Trim();
                    Change(s =>
                    {
                        if (text.Length == 0) throw new Failure("empty message");
                        if (!s.chat.open) throw new Failure("the chat is closed");
                        Append(s.chat, new Row { kind = "text", text = text });
                    });
                    return 0;
                case "run":
                    Row run = null;
                    Change(s =>
                    {
                        run = Asked(s.chat, Arg(2), "action");
                        Append(s.chat, new Row { kind = "answer", @ref = run.seq, state = "done" });
                    });
                    Print(new { ok = true, state = "done", run.relaunch, run.ui, run.image });
                    return 0;
                case "choose":
                    Change(s =>
                    {
                        Row question = Asked(s.chat, Arg(2), "question");
                        int option = Number(Arg(3));
                        if (option < 0 || option >= (question.options ?? new string[0]).Length) throw new Failure("no such option: " + option);
                        Append(s.chat, new Row { kind = "choice", @ref = question.seq, option = option });
                    });
                    return 0;
                case "decline":
                    Change(s =>
                    {
                        Row action = Asked(s.chat, Arg(2), "action");
                        Append(s.chat, new Row { kind = "answer", @ref = action.seq, state = "declined" });
                    });
                    return 0;
                case "renew":
                    Change(s =>
                    {
                        if (!s.chat.renewable) throw new Failure("the chat cannot be renewed");
                        s.chat.open = true;
                        s.chat.closed = null;
                    });
                    return 0;
                case "end":
                    Change(s =>
                    {
                        s.chat.open = false;
                        s.chat.closed = new Closed { by = "customer" };
                    });
                    return 0;
                default: return Unknown();
            }
        }
    }
}
