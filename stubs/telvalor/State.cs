// Stand-in for the telvalor command line: the state file it keeps instead of the machine, the
// account, the billing and the support desk. Members are camelCase because JavaScriptSerializer
// writes them by name, and the app and the tests read and write these keys.
using System;
using System.Collections.Generic;

namespace TelvaLor.Stub
{
    public class State
    {
        public string version = "1.0.0";
        /// <summary>A newer version offered by check-update; empty means none.</summary>
        public string latest = "";
        public Account account = new Account();
        public Gateway gateway = new Gateway();
        public Filtering filtering = new Filtering();
        public List<Tool> tools = new List<Tool>
        {
            new Tool { id = "claude", name = "Claude", access = "claudeCode", app = "claude-code" },
            new Tool { id = "cursor", name = "Cursor", access = "cursor", app = "cursor" },
        };
        public Capabilities capabilities = new Capabilities();
        public bool cursorAllowed = true;
        public Balance balance = new Balance();
        public Payg payg = new Payg();
        public Byok byok = new Byok();
        public bool community;
        public bool supportLogs;
        /// <summary>Tool-access keys asked for through tool-request.</summary>
        public List<string> requests = new List<string>();
        public Dictionary<string, App> apps = new Dictionary<string, App>
        {
            { "claude-code", new App { latest = "2.1.0" } },
            { "claude-code-vscode", new App { latest = "2.1.0" } },
            { "claude-desktop", new App { latest = "1.4.0" } },
            { "office", new App { latest = "1.0.0" } },
            { "cursor", new App { latest = "1.7.0" } },
        };
        public bool tracing;
        public List<string> trace = new List<string>();
        public List<string> log = new List<string>();
        public Chat chat = new Chat();
    }

    public class Account
    {
        public bool connected;
        /// <summary>The address that activate signs in.</summary>
        public string email = "user@example.com";
        public string env = "prod";
        public string tokenStatus = "valid";
        /// <summary>Billing answers unpaid: "inactive" until a test writes otherwise.</summary>
        public string planStatus = "inactive";
        public string buyUrl = "";
        /// <summary>Tool access by key; a key that is missing is allowed.</summary>
        public Dictionary<string, Access> tools = new Dictionary<string, Access>
        {
            { "claudeCode", new Access() }, { "claudeCodeSub", new Access() }, { "desktop", new Access() },
            { "design", new Access() }, { "office", new Access() }, { "cursor", new Access() },
        };
    }

    public class Access
    {
        public bool allowed = true;
        public bool requestable;
        public string via;
    }

    public class Gateway
    {
        public string url = "https://code.portal.example";
        public string status = "ok";
        public string detail = "";
    }

    /// <summary>What the report says of the filtering, less what it derives from the tools and apps.</summary>
    public class Filtering
    {
        public bool bypassed;
        public bool pacSet;
        public bool proxyAlive = true;
        public bool torvavoModels;
        public bool infraRouting;
        public object[] staleApps;
        public string staleScan;
        public object claudeRestart;
        public bool caRenew;
        public bool relayConfigured;
        public bool relayReachable;
        public object egress;
    }

    public class Tool
    {
        public string id;
        public string name;
        public bool on;
        public bool allowDisable = true;
        public string scope = "user";
        public string plan;
        /// <summary>Its key in the account's tool access.</summary>
        public string access;
        /// <summary>The app whose install makes the tool present.</summary>
        public string app;
    }

    public class Capabilities
    {
        public bool claudeSubscription = true;
        public bool claudeDesktop = true;
        public bool allowDisableFiltering = true;
        public bool desktopChat = true;
        public bool allowChannelChange = true;
        public bool torvavoModels = true;
        public bool claudeModels = true;
        public bool enforced;
    }

    public class Balance
    {
        public bool betaAccess;
        public bool toolsEnforced;
        public bool orgMember;
        public Daily daily = new Daily();
        public Monthly monthly = new Monthly();
        public double tokenCredits;
        public double paygReserve;
    }

    public class Daily
    {
        public bool unlimited;
        public double limit = 100000;
        public double used;
    }

    public class Monthly
    {
        public double used;
        /// <summary>UTC yyyy-MM-dd; empty means the first of this month.</summary>
        public string periodStart = "";
    }

    public class Payg
    {
        public bool eligible = true;
        public bool enabled;
        public double cap;
        public double spent_this_month;
    }

    public class Byok
    {
        public bool eligible = true;
        public List<Provider> providers = new List<Provider>
        {
            new Provider { id = "anthropic", label = "Anthropic" },
            new Provider { id = "openai", label = "OpenAI" },
        };
    }

    public class Provider
    {
        public string id;
        public string label;
        public bool configured;
        public string last4 = "";
        public bool needsReentry;
        public Scopes scopes = new Scopes();
    }

    public class Scopes
    {
        public bool code;
        public bool chat;
    }

    public class App
    {
        public bool installed;
        public string version;
        public string latest;
        public bool canInstall = true;
        public string installNote = "";
        public bool canOpen = true;
    }

    /// <summary>The support chat. Support-side rows are never made here: a test or a try writes them.</summary>
    public class Chat
    {
        public bool open;
        public string session = "";
        public string support = "online";
        public string write = "open";
        public string stage = "";
        public bool renewable = true;
        public Closed closed;
        public List<Row> rows = new List<Row>();
    }

    public class Closed
    {
        public string by;
        public bool resolved;
    }

    public class Row
    {
        public int seq;
        public string from;
        public string kind;
        public string text;
        public string action;
        public int @ref;
        public string state;
        public string label;
        public bool known;
        public string image;
        /// <summary>The app view an approved action opens, such as "account".</summary>
        public string ui;
        /// <summary>Whether an approved action restarts the app.</summary>
        public bool relaunch;
        public string[] options;
        public int? option;
    }
}
