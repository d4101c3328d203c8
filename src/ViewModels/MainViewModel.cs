using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TelvaLor.Ui.Models;
using TelvaLor.Ui.Services;

namespace TelvaLor.Ui.ViewModels
{
    /// <summary>
    /// Timer ticks and awaited continuations started from the UI thread resume on the dispatcher,
    /// so the plain bool guards in this class (_refreshGuard, _tickBusy, _logoutInFlight,
    /// _modeSwitchBusy, _healInFlight) keep flows from overlapping without locks, as long as the
    /// public methods are called from the UI thread.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Every command goes through this client as an argument array; results are read from
        /// StdOut and StdErr, and Ok decides success before any JSON is parsed.
        /// </summary>
        private readonly ITorvavoClient _torvavo;
        /// <summary>
        /// A single timer serves both flows, so _flowMode tells each tick which one it is polling,
        /// and _ticks counts its 2.5-second ticks toward the install time limit and the connect
        /// decision.
        /// </summary>
        private readonly DispatcherTimer _pollTimer;    // drives the connect and install flows
        /// <summary>
        /// Started only while the connected dashboard is shown; every 20 seconds it runs a full
        /// RefreshStateAsync, which in turn reloads the account panel.
        /// </summary>
        private readonly DispatcherTimer _acctTimer;
        private readonly DispatcherTimer _dlTimer;     // drives the Desktop installer download
        private bool _devUnlocked;
        /// <summary>
        /// Counts logo clicks toward the seven that reveal the developer tools; OnLogoClick resets
        /// it only when that count is reached.
        /// </summary>
        private int _logoClicks;
        /// <summary>
        /// Local copy of the community mode; it picks the host names used by the footer, the
        /// account links, the pricing link and the fallback buy URL.
        /// </summary>
        private bool _community;
        /// <summary>
        /// Handle of the running sign-in process; set by StartConnect and set back to null by
        /// KillConnectProc, so null means no sign-in is running.
        /// </summary>
        private ITorvavoProcess _connectProc;
        private ITorvavoProcess _installProc;
        private ITorvavoProcess _downloadProc;
        /// <summary>
        /// Either "prod" or "dev"; it is passed to the activate command and chooses which set of
        /// account and chat links Urls returns.
        /// </summary>
        private string _env = "prod";
        /// <summary>
        /// Empty when idle, otherwise "connect" or "install"; OnPrimaryAsync, TimerTickAsync and
        /// LogoutCoreAsync branch on it, and every path that ends a flow sets it back to empty.
        /// </summary>
        private string _flowMode = "";

        /// <summary>
        /// Raised with a title and a body when daily usage first crosses 80 or 95 percent;
        /// RenderBalance raises it at most once per balance reading.
        /// </summary>
        public event Action<string, string> QuotaAlert;
        public event Action RelaunchRequested;
        /// <summary>
        /// Carries the message for the user and whether the download succeeded; it is raised on
        /// start failure, on exit and on a stall.
        /// </summary>
        public event Action<string, bool> DownloadResult;

        /// <summary>
        /// The prefix of the stderr line on which the sign-in process prints its browser link;
        /// LoginUrlFrom reads that line and LastLine skips it, so the link is never shown as an
        /// error.
        /// </summary>
        public const string LoginUrlPrefix = "login-url: ";
        /// <summary>
        /// Status text of a row the account refuses; public so the view and tests can compare
        /// against the same constant.
        /// </summary>
        public const string NotInAccountText = "לא מופעל בחשבון שלך";

        // --- Desktop installer download --------------------------------------
        private bool _downloading;
        /// <summary>
        /// Consecutive download ticks with no byte increase; at one tick per 500 ms, the limit of
        /// 900 ticks gives a stuck download 450 seconds, or 7.5 minutes, before it is killed.
        /// </summary>
        private int _dlStallTicks;
        /// <summary>
        /// Starts at -1 so the first progress reading, even 0 bytes, counts as progress and resets
        /// the stall counter.
        /// </summary>
        private long _dlLastBytes = -1;
        /// <summary>
        /// The primary button's action as chosen by StateMapper on the last render; OnPrimaryAsync
        /// switches on it when no flow is running.
        /// </summary>
        private PrimaryAction _primary;

        // --- Account panel ---------------------------------------------------
        private bool _beta;
        /// <summary>
        /// Chat link from the last good balance; when empty, OpenChatCommand falls back to
        /// Urls().chat and AutoDetectCommunityAsync leaves the mode alone.
        /// </summary>
        private string _chatUrl = "";
        /// <summary>
        /// Whether pay-as-you-go can be offered at all; when false the payg button opens the
        /// account page instead of toggling.
        /// </summary>
        private bool _paygEligible;
        private bool _paygEnabled;
        /// <summary>
        /// A value of -1 means there is no earlier reading to compare with, so the first reading
        /// after a reset or an unlimited plan never counts as a drop.
        /// </summary>
        private double _prevDailyUsed = -1;   // for the reset-aware quota alert
        /// <summary>
        /// The highest threshold already alerted for this quota period: 0, 80 or 95; it is cleared
        /// to 0 when usage drops.
        /// </summary>
        private int _lastQuotaAlert;

        // --- Busy spinner (shown over the whole window while an action runs) --
        private readonly DispatcherTimer _busySlowTimer;
        /// <summary>
        /// After 25 seconds of one busy spell it shows the escape button, so a hung action cannot
        /// leave the overlay up for good.
        /// </summary>
        private readonly DispatcherTimer _busyEscapeTimer;
        /// <summary>
        /// BeginBusy only sets the caption and starts the timers when the depth goes from 0 to 1,
        /// so an inner RunBusyAsync never replaces the outer caption.
        /// </summary>
        private int _busyDepth;               // reentrant — public actions call each other
        /// <summary>
        /// The hint that the slow timer copies into BusyHint after six seconds; BeginBusy supplies
        /// a general default when the caller passes none.
        /// </summary>
        private string _busySlowHint = "";
        private bool _isBusy;
        private string _busyText = "";
        private string _busyHint = "";
        /// <summary>
        /// True while a known total lets the overlay show a progress bar instead of the spinner;
        /// only the Desktop download sets it.
        /// </summary>
        private bool _busyDeterminate;
        private double _busyPercent;
        /// <summary>
        /// ShowBusySpinner is derived from this flag, so it is raised here whenever the flag
        /// changes.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set { if (Set(ref _isBusy, value)) Raise(nameof(ShowBusySpinner)); }
        }
        public string BusyText { get => _busyText; set => Set(ref _busyText, value); }
        public string BusyHint { get => _busyHint; set => Set(ref _busyHint, value); }
        /// <summary>
        /// Switching to a determinate bar hides the spinner, so both derived visibility properties
        /// are raised together.
        /// </summary>
        public bool BusyDeterminate
        {
            get => _busyDeterminate;
            set { if (Set(ref _busyDeterminate, value)) { Raise(nameof(ShowBusySpinner)); Raise(nameof(ShowBusyBar)); } }
        }
        public double BusyPercent { get => _busyPercent; set => Set(ref _busyPercent, value); }

        // --- View navigation -------------------------------------------------
        private string _currentView = "onboarding";
        /// <summary>
        /// Pages 1 to 3 of the introduction carousel; 0 means the carousel has ended or was skipped
        /// and the sign-in card is shown.
        /// </summary>
        private int _introStep = 1;
        /// <summary>
        /// The view id string; the setter raises every Is*View property so exactly one of them
        /// reads true, and the intro properties too because they depend on IsOnboarding.
        /// </summary>
        public string CurrentView
        {
            get => _currentView;
            set { if (Set(ref _currentView, value)) { Raise(nameof(IsHub)); Raise(nameof(IsAccountView)); Raise(nameof(IsSettingsView)); Raise(nameof(IsToolsView)); Raise(nameof(IsAppView)); Raise(nameof(IsOnboarding)); RaiseIntro(); } }
        }
        public bool IsHub => _currentView == "hub";
        public bool IsAccountView => _currentView == "account";
        public bool IsSettingsView => _currentView == "settings";
        public bool IsToolsView => _currentView == "tools";
        public bool IsAppView => _currentView == "app";
        public ToolRowVm SelectedTool { get => _selectedTool; set => Set(ref _selectedTool, value); }
        private ToolRowVm _selectedTool;
        public bool IsOnboarding => _currentView == "onboarding";
        public int IntroStep
        {
            get => _introStep;
            private set { if (Set(ref _introStep, value)) RaiseIntro(); }
        }
        // Onboarding states:
        //   pending  — the first check is still running: a quiet card, no sign-in
        //   ready    — the check finished (answered or not): sign-in is offered
        //   intro    — the introduction carousel, before sign-in
        public bool IntroPending => IsOnboarding && IsChecking;
        public bool OnboardingReady => IsOnboarding && !IsChecking;
        /// <summary>
        /// IntroVisible and SignInVisible are exclusive: both need the first check to be done, then
        /// a failed check or step 0 shows sign-in and any other step shows the carousel.
        /// </summary>
        public bool IntroVisible => IsOnboarding && !IsChecking && !_checkFailed && _introStep > 0;
        public bool SignInVisible => IsOnboarding && !IsChecking && (_checkFailed || _introStep == 0);
        private bool _checkFailed;
        /// <summary>
        /// Poll ticks since the current flow started; StartInstall and StartConnect reset it, and
        /// PollOnceAsync counts skipped ticks as well.
        /// </summary>
        private int _ticks;
        // A failed first check offers sign-in right away instead of the carousel.
        public bool CheckFailed
        {
            get => _checkFailed;
            private set { if (Set(ref _checkFailed, value)) RaiseIntro(); }
        }
        public bool IntroStep1 => _introStep == 1;
        public bool IntroStep2 => _introStep == 2;
        public bool IntroStep3 => _introStep == 3;
        /// <summary>
        /// Step 3's caption leads to sign-in; step 0 also yields this third caption, but the
        /// carousel is hidden at step 0 so it is never seen.
        /// </summary>
        public string IntroButtonText => _introStep == 1 ? "בואו נתחיל" : _introStep == 2 ? "הבנתי, ממשיכים" : "להתחברות ולתשלום";
        /// <summary>
        /// The current page's dot is teal and 20 wide while the others are 7 wide, so on step 2 the
        /// middle dot is the long teal one.
        /// </summary>
        public Brush IntroDot1 => _introStep == 1 ? Palette.Teal : Palette.Border;
        public Brush IntroDot2 => _introStep == 2 ? Palette.Teal : Palette.Border;
        public Brush IntroDot3 => _introStep == 3 ? Palette.Teal : Palette.Border;
        public double IntroDot1Width => _introStep == 1 ? 20 : 7;
        public double IntroDot2Width => _introStep == 2 ? 20 : 7;
        public double IntroDot3Width => _introStep == 3 ? 20 : 7;
        /// <summary>
        /// Raised from the setters of CurrentView, IntroStep, CheckFailed and IsChecking, since
        /// every intro property is derived from those four values.
        /// </summary>
        private void RaiseIntro()
        {
            foreach (var p in new[] { nameof(IntroPending), nameof(OnboardingReady), nameof(IntroVisible), nameof(SignInVisible),
                nameof(IntroStep1), nameof(IntroStep2), nameof(IntroStep3),
                nameof(IntroButtonText), nameof(IntroDot1), nameof(IntroDot2), nameof(IntroDot3),
                nameof(IntroDot1Width), nameof(IntroDot2Width), nameof(IntroDot3Width) })
                Raise(p);
        }

        // --- Tools panel -----------------------------------------------------
        public ObservableCollection<ToolRowVm> Tools { get; } = new ObservableCollection<ToolRowVm>();
        /// <summary>
        /// Rebuilt from scratch by DeriveHub on each report and keyed by tool id; if a report lists
        /// an id twice, the later entry wins.
        /// </summary>
        private readonly Dictionary<string, ToolReport> _toolState = new Dictionary<string, ToolReport>();
        public string ToolsSummary => "הכלים שמוגנים במחשב הזה, והסטטוס של כל אחד";

        /// <summary>
        /// Returns null for an id the last report did not list; callers then fall back to the raw
        /// id as the display name.
        /// </summary>
        private ToolReport ToolState(string id) => _toolState.TryGetValue(id, out var t) ? t : null;

        // ---- What this account and these tools may do ------------------------
        private Dictionary<string, ToolAccessInfo> _toolAccess;
        /// <summary>
        /// Once the balance has supplied tool access, DeriveHub stops replacing it with the doctor
        /// report's copy, so the balance source takes precedence from then on.
        /// </summary>
        private bool _toolAccessFromBalance;
        private bool _orgMember;
        private bool _bypassed;
        private RelayCommand _claudeOnCommand;

        /// <summary>True once the account's tool access has been read at least once.</summary>
        public bool ToolAccessKnown => _toolAccess != null;

        /// <summary>
        /// Returns null when access is unknown, the key is empty or the key is not listed; SyncRow
        /// and DesktopBlocked treat null as not refused.
        /// </summary>
        private ToolAccessInfo Access(string key)
            => _toolAccess == null || string.IsNullOrEmpty(key) ? null : (_toolAccess.TryGetValue(key, out var t) ? t : null);

        /// <summary>Testing seam: set the tool access directly.</summary>
        public void ApplyToolAccessForTest(Dictionary<string, ToolAccessInfo> tools, bool orgMember = false)
        {
            _toolAccessFromBalance = true;
            SetToolAccess(tools, orgMember);
        }

        /// <summary>
        /// DesktopBlocked reads this map, so the Desktop properties are raised before SyncToolRows
        /// redraws the rows with the new grants.
        /// </summary>
        private void SetToolAccess(Dictionary<string, ToolAccessInfo> tools, bool orgMember)
        {
            _toolAccess = tools;
            _orgMember = orgMember;
            Raise(nameof(ToolAccessKnown));
            Raise(nameof(DesktopBlocked));
            Raise(nameof(DesktopBlockedText));
            SyncToolRows();
        }

        /// <summary>
        /// Kept as fields so SyncRow can tell the rows apart by reference and ApplyApps can reach
        /// every row without searching Tools.
        /// </summary>
        private ToolRowVm _rowClaude, _rowDesktop, _rowOffice, _rowVSCode, _rowDesign, _rowClaudeSub, _rowCursor;

        /// <summary>A row for one of the Claude surfaces, with the Claude icon.</summary>
        private static ToolRowVm ClaudeSurfaceRow(string id, string name, string subtitle)
        {
            return new ToolRowVm(id, name, subtitle, Icons.ClaudeMark)
            {
                IconFill = Palette.Claude, IconStroke = null, IconStrokeThickness = 0,
            };
        }

        /// <summary>
        /// Called once from the constructor; the order of the Tools.Add calls is the order in which
        /// the rows are listed.
        /// </summary>
        private void BuildToolRows()
        {
            _rowClaude = new ToolRowVm("claude", "Claude Code", "טרמינל · VS Code", Icons.ClaudeMark)
            {
                IconFill = Palette.Claude, IconStroke = null, IconStrokeThickness = 0,
                AccessKey = "claudeCode",
                Features =
                {
                    new ToolFeatureVm("Claude Code — כתיבת קוד, איתור תקלות וסקירה בטרמינל וב-VS Code", true),
                },
                RequirementTag = "גם בלי מנוי",
                RequirementNote = "Claude Code עובד גם עם מודלי TORVAVO, בלי מנוי Claude בכלל. עם מנוי Claude משלכם — המנוי ב-TORVAVO מוסיף עליו את הסינון, ולא את הכלי עצמו. המתג כאן מגן גם על Claude Desktop ועל תוספי Office.",
            };
            // One row per Claude product surface. They share the "claude" protection
            // switch, but each has its own name and access key.
            _rowDesktop = ClaudeSurfaceRow("desktop", "Claude Desktop", "צ'אט ו-Cowork");
            _rowDesktop.AccessKey = "desktop";
            _rowDesktop.Features.Add(new ToolFeatureVm("Claude Desktop — למשימות שליטה במחשב בלבד", true));
            _rowDesktop.RequirementTag = "מנוי נפרד";
            _rowDesktop.RequirementNote = "Claude Desktop הוא מוצר של Anthropic ודורש מנוי Claude משלכם — המנוי ב-TORVAVO מוסיף עליו את הסינון, ולא את הכלי עצמו.";

            _rowDesign = ClaudeSurfaceRow("design", "Claude Design", "עיצוב בתוך Claude Desktop");
            _rowDesign.AccessKey = "design";
            _rowDesign.Features.Add(new ToolFeatureVm("Claude Design — דפי אינטרנט, אבות טיפוס, מצגות וגרפיקה", true));
            _rowDesign.Features.Add(new ToolFeatureVm("כל בקשה נבדקת מול המדיניות, וההנחיות של TORVAVO נוספות לה", true));
            _rowDesign.RequirementTag = "מנוי נפרד";
            _rowDesign.RequirementNote = "Claude Design הוא מוצר של Anthropic ודורש מנוי Claude משלכם — המנוי ב-TORVAVO מוסיף עליו את הסינון, ולא את הכלי עצמו.";

            _rowOffice = ClaudeSurfaceRow("office", "תוספי Office", "Excel · Word · PowerPoint · Outlook");
            _rowOffice.AccessKey = "office";
            _rowOffice.Features.Add(new ToolFeatureVm("תוספי Claude ל-Office — Excel, Word, PowerPoint ו-Outlook", true));
            _rowOffice.RequirementTag = "מנוי נפרד";
            _rowOffice.RequirementNote = "תוספי Claude ל-Office הם מוצר של Anthropic ודורשים מנוי Claude משלכם — המנוי ב-TORVAVO מוסיף עליהם את הסינון, ולא את הכלי עצמו.";

            _rowVSCode = ClaudeSurfaceRow("vscode", "Claude Code ל-VS Code", "התוסף לעורך");
            _rowVSCode.AccessKey = "claudeCode";  // gated together with the CLI
            _rowVSCode.Features.Add(new ToolFeatureVm("Claude Code בתוך VS Code — שיחה, עריכה והשוואת שינויים בעורך", true));
            _rowVSCode.RequirementTag = "גם בלי מנוי";
            _rowVSCode.RequirementNote = "התוסף מריץ את אותו Claude Code, ולכן עובד גם עם מודלי TORVAVO בלי מנוי Claude. דורש VS Code מותקן במחשב.";

            _rowClaudeSub = ClaudeSurfaceRow("claudeSub", "Claude Code במנוי האישי", "עם מנוי Claude משלכם");
            _rowClaudeSub.AccessKey = "claudeCodeSub";
            _rowClaudeSub.Features.Add(new ToolFeatureVm("Claude Code על המנוי שלכם ב-Claude — המודלים של Anthropic, עם הסינון של TORVAVO", true));
            _rowClaudeSub.RequirementTag = "מנוי נפרד";
            _rowClaudeSub.RequirementNote = "העבודה על מודלי Claude דורשת מנוי Claude משלכם — המנוי ב-TORVAVO מוסיף עליו את הסינון, ולא את המודלים עצמם.";

            Tools.Add(_rowClaude);
            Tools.Add(_rowVSCode);
            Tools.Add(_rowClaudeSub);
            Tools.Add(_rowDesktop);
            Tools.Add(_rowDesign);
            Tools.Add(_rowOffice);

            _rowCursor = new ToolRowVm("cursor", "Cursor", "עורך הקוד", Icons.CursorMark)
            {
                IconFill = Palette.Cursor, IconStroke = null, IconStrokeThickness = 0,
                AccessKey = "cursor",
                Features =
                {
                    new ToolFeatureVm("מדיניות TORVAVO נטענת לכל שיחה בעורך", true),
                    new ToolFeatureVm("כל בקשה נבדקת מול המדיניות לפני שהיא נשלחת", true),
                    new ToolFeatureVm("הנחיה ייעודית נוספת לפי העבודה שבידיים", true),
                },
                RequirementTag = "מנוי נפרד",
                RequirementNote = "Cursor הוא מוצר של חברת Cursor ודורש מנוי משלה. המנוי ב-TORVAVO מוסיף עליו את הסינון, ולא את הכלי עצמו.",
            };
            Tools.Add(_rowCursor);
            // AppIds are shared on purpose: the Code and subscription rows both use one app id and
            // the Desktop and Design rows another, so ApplyApps updates both rows of each pair
            // from one app entry.
            _rowClaude.AppId = "claude-code";
            _rowClaude.AboutText = "Claude Code הוא סוכן התכנות של Anthropic: כותב קוד, מאתר תקלות ומבצע משימות בטרמינל וב-VS Code. אפשר לעבוד בו עם מודלי TORVAVO בלי מנוי Claude, או עם מנוי Claude משלכם.";
            _rowClaude.FilterText = "כל בקשה של Claude Code עוברת דרך הסינון של TORVAVO לפני שהיא נשלחת, ומדיניות TORVAVO נטענת לכל שיחה. ההתקנה מכאן מורידה את הגרסה הרשמית של Anthropic דרך הממסר המאובטח ובודקת את החתימה שלה.";

            _rowVSCode.AppId = "claude-code-vscode";
            _rowVSCode.AboutText = "התוסף הרשמי של Anthropic ל-VS Code: Claude Code בחלונית בתוך העורך, עם תצוגת השינויים שהוא מציע לפני שהם נשמרים.";
            _rowVSCode.FilterText = "התוסף מריץ את Claude Code, ולכן כל בקשה שלו עוברת דרך הסינון של TORVAVO. ההגנה עליו מופעלת באותו מתג של Claude Code. ההתקנה מכאן מורידה את הגרסה הרשמית משרת התוספים של VS Code דרך הממסר המאובטח, בודקת שזה התוסף של Anthropic, ומתקינה אותו ב-VS Code.";

            _rowClaudeSub.AppId = "claude-code";
            _rowClaudeSub.AboutText = "Claude Code יכול לעבוד גם על המנוי שלכם ב-Claude: אותו כלי, עם המודלים של Anthropic.";
            _rowClaudeSub.FilterText = "גם על המנוי האישי, כל בקשה של Claude Code עוברת דרך הסינון של TORVAVO לפני שהיא נשלחת. ההגנה מופעלת באותו מתג של Claude Code.";

            _rowDesktop.AppId = "claude-desktop";
            _rowDesktop.AboutText = "Claude Desktop היא האפליקציה של Anthropic למחשב: צ'אט, Cowork למשימות במחשב, ו-Claude Design.";
            _rowDesktop.FilterText = "השיחות והמשימות ב-Claude Desktop עוברות דרך הסינון של TORVAVO. ההגנה עליו מופעלת באותו מתג של Claude Code. ההתקנה מכאן מורידה את הגרסה הרשמית דרך הממסר המאובטח, גם ברשת מסוננת.";

            _rowDesign.AppId = "claude-desktop";
            _rowDesign.AboutText = "Claude Design הוא כלי העיצוב של Anthropic בתוך Claude Desktop: דפי אינטרנט, אבות טיפוס, מצגות וגרפיקה מתוך בקשה במילים.";
            _rowDesign.FilterText = "כל בקשה ב-Claude Design נבדקת מול מדיניות TORVAVO לפני שהיא נשלחת, וההנחיות של TORVAVO נוספות לה, כך שגם מה שנבנה עומד בהן. ההגנה עליו מופעלת באותו מתג של Claude Code. ההתקנה מכאן מתקינה את Claude Desktop, שבתוכו הוא פועל.";

            _rowOffice.AppId = "office";
            _rowOffice.AboutText = "תוספי Claude ל-Office מביאים את Claude לתוך Excel, Word, PowerPoint ו-Outlook.";
            _rowOffice.FilterText = "הבקשות של התוספים עוברות דרך הסינון של TORVAVO. ההגנה עליהם מופעלת באותו מתג של Claude Code.";

            _rowCursor.AppId = "cursor";
            _rowCursor.AboutText = "Cursor הוא עורך קוד עם בינה מלאכותית מובנית, של חברת Cursor.";
            _rowCursor.FilterText = "מדיניות TORVAVO נטענת לכל שיחה בעורך, וכל בקשה נבדקת מולה לפני שהיא נשלחת.";

            // Each foreach iteration in C# gets its own row variable, so every lambda keeps the
            // row it was made for.
            foreach (var row in new[] { _rowClaude, _rowVSCode, _rowClaudeSub, _rowDesktop, _rowDesign, _rowOffice, _rowCursor })
            {
                row.OpenPageCommand = new RelayCommand(_ => OpenAppPage(row));
                row.InstallCommand = new RelayCommand(_ => StartAppInstall(row, "install"));
                row.UpdateCommand = new RelayCommand(_ => StartAppInstall(row, "update"));
                row.OpenAppCommand = new RelayCommand(_ => OpenAppAsync(row));
            }

            // Claude Code and Cursor have their own enable/disable; the other Claude
            // surfaces reuse the Claude row's switch.
            foreach (var row in new[] { _rowClaude, _rowCursor })
            {
                row.ActionCommand = new RelayCommand(_ => ToolSwitchAsync(row.Id, on: true));
                row.OffCommand = new RelayCommand(_ => ToolSwitchAsync(row.Id, on: false));
            }

            // The protection switch for the whole Claude suite.
            _claudeOnCommand = _rowClaude.ActionCommand;

            // --- Access request → the package owner ---------------------------
            foreach (var row in new[] { _rowClaude, _rowVSCode, _rowClaudeSub, _rowDesktop, _rowDesign, _rowOffice, _rowCursor })
            {
                // Opening the form also expands the row so the explanation field is visible.
                row.RequestCommand = new RelayCommand(_ => { row.RequestOpen = true; row.IsExpanded = true; });
                // Cancelling clears the typed explanation, so reopening starts empty.
                row.CancelRequestCommand = new RelayCommand(_ => { row.RequestOpen = false; row.RequestExplanation = ""; });
                row.SendRequestCommand = new RelayCommand(_ => SendToolRequestAsync(row));
            }
        }

        /// <summary>
        /// What the hub shows per tool, from the account's access and the machine's state.
        /// </summary>
        private void SyncToolRows()
        {
            // Guards calls that arrive before the rows exist, such as a capability setter raised
            // early.
            if (_rowClaude == null)
                return;  // tools not built yet

            SyncRow(_rowClaude);
            SyncRow(_rowVSCode);
            SyncRow(_rowClaudeSub);
            SyncRow(_rowDesktop);
            SyncRow(_rowDesign);
            SyncRow(_rowOffice);
            SyncRow(_rowCursor);
            // ProtectAll is refreshed last because it depends on the same tool state the rows were
            // just drawn from.
            SyncProtectAll();
        }

        /// <summary>
        /// Works in order: pick the report, check the account's grant, set the status, decide which
        /// buttons show, then choose one note; later steps rely on t being non-null whenever the
        /// tool is not refused.
        /// </summary>
        private void SyncRow(ToolRowVm row)
        {
            // The Claude surfaces read the one "claude" report, since they share its switch.
            bool claudeSuite = ReferenceEquals(row, _rowDesktop) || ReferenceEquals(row, _rowDesign) || ReferenceEquals(row, _rowOffice)
                || ReferenceEquals(row, _rowVSCode) || ReferenceEquals(row, _rowClaudeSub);
            // The five Claude rows other than the main one read the "claude" report, so their
            // status always matches the shared switch.
            var t = ToolState(claudeSuite ? "claude" : row.Id);

            var access = Access(row.AccessKey);
            // A missing entry counts as allowed; only an entry that says not allowed makes the row
            // refused.
            bool refused = access != null && !access.Allowed;

            // A tool the report did not list and the account does not refuse shows no actions.
            if (t == null && !refused)
            {
                // With no report and no refusal there is nothing true to show, so all three
                // buttons are hidden and the note is left as it was.
                row.ActionVisible = row.OffVisible = row.RequestVisible = false;
                return;
            }

            bool enabled = t != null && t.On;

            // A refused tool must read as "not available", not "off".
            if (refused)
            {
                row.StatusText = NotInAccountText;
                row.StatusTone = Tone.Muted;
            }
            else
            {
                // A switched-on tool reads as bypassed during bypass; otherwise it reads as
                // protected or not active. Reaching this branch means the tool is not refused,
                // which with the early return above guarantees t is set.
                row.StatusText = _bypassed && enabled ? "עקיפה" : t.Active ? "מוגן" : "לא פעיל";
                // Amber marks a tool that is installed or switched on but not yet active; teal
                // needs Active, and anything else is muted.
                row.StatusTone = t.Active ? Tone.Teal : (t.Present || enabled) ? Tone.Amber : Tone.Muted;
            }

            // Entitlement is only read for rows with their own switch; the Claude rows compute
            // theirs below from the shared report.
            bool entitled = !claudeSuite && t != null && t.Entitled;
            if (claudeSuite)
            {
                // The Claude surfaces are switched through the Claude row's commands.
                bool mayAct = t != null && t.Entitled && !refused;
                row.ActionText = "הפעל הגנה";
                row.ActionVisible = mayAct && !enabled;
                // Reassigned on every sync so a Claude row always runs the main row's switch, even
                // if something else replaced the command.
                row.ActionCommand = _claudeOnCommand;
                row.OffCommand = _rowClaude.OffCommand;
                // The off button also needs the report's AllowDisable and the account capability;
                // _mayDisableFiltering is why the MayDisableFiltering setter resyncs the rows.
                row.OffVisible = mayAct && enabled && t.AllowDisable && _mayDisableFiltering;
            }
            else
            {
                row.ActionText = "הפעל הגנה";
                row.ActionVisible = entitled && !enabled;
                if (ReferenceEquals(row, _rowClaude))
                    row.ActionCommand = _claudeOnCommand;
                row.OffVisible = entitled && enabled && t.AllowDisable && _mayDisableFiltering;
            }

            // Asking the package owner for more access — offered only where the
            // account has not been granted the tool and the grant can be requested.
            bool requestable = refused && access.Requestable;
            // Once a request is recorded the button hides, so the same row cannot send a second
            // request until the text is cleared.
            row.RequestVisible = requestable && string.IsNullOrEmpty(row.RequestSentText);
            if (!row.RequestVisible)
                row.RequestOpen = false;
            // Clearing the sent text after a grant lets a later refusal of the same tool be
            // requested again.
            if (!refused)
                row.RequestSentText = "";

            if (refused)
            {
                // Note priority for a refused row: the request outcome, then an invitation to
                // request, then the reason from RefusedNote.
                if (!string.IsNullOrEmpty(row.RequestSentText))
                    row.Note = row.RequestSentText;
                else if (requestable)
                    row.Note = "אפשר לבקש ממנהל הקהילה להפעיל את הכלי בחשבון שלך.";
                else
                    row.Note = RefusedNote(access);
            }
            else if (ReferenceEquals(row, _rowClaude) && _claudeRestartPending)
                row.Note = "העדכון האחרון עוד לא הגיע ל-Claude — סגרו ופתחו אותו.";
            else row.Note = claudeSuite
                ? "מתג ההגנה משותף ל-Claude Code, ל-Claude Desktop, ל-Claude Design ולתוספי Office."
                : !claudeSuite && enabled && t.Scope == "machine"
                    ? "מותקן לכל המשתמשים במחשב הזה — כיבוי דרך מנהל המחשב בלבד"
                    : ReferenceEquals(row, _rowCursor) && !t.Present
                    ? "קרסר לא נמצא במחשב הזה — אפשר להפעיל עכשיו, וזה יחול כשיותקן"
                    : ReferenceEquals(row, _rowDesktop) && DesktopBlocked
                        ? $"Claude Desktop {DesktopBlockedText}"
                        : (enabled && !t.Active && !_bypassed) ? "ההגנה מופעלת אך עדיין לא פעילה — המחשב משלים את ההגדרה"
                            : "";
        }

        /// <summary>
        /// Why a tool is unavailable, looking at where the account's grants come from.
        /// </summary>
        private string RefusedNote(ToolAccessInfo access)
        {
            // A grant counts as coming from an organisation when the account is an org member or
            // the grant's Via starts with "org" in any case; Via of "Org-policy" would match, for
            // example.
            bool fromOrg = _orgMember || (access?.Via ?? "").StartsWith("org", StringComparison.OrdinalIgnoreCase);
            return fromOrg
                ? "הכלי אינו מופעל בחשבון שלך — פנו למנהל הארגון"
                : "הכלי אינו מופעל בחשבון שלך — פנו למנהל הקהילה או הארגון";
        }

        /// <summary>
        /// Sends an access request for the tool of the given row.
        /// The tool row exposes a command; this is callable from a test too.
        /// </summary>
        public Task SendToolRequestForTest(string rowId) =>
            SendToolRequestAsync(Tools.First(t => t.Id == rowId));

        private Task SendToolRequestAsync(ToolRowVm row)
        {
            // The whole request runs under the overlay; any failure is reported on the row's note
            // rather than thrown.
            return RunBusyAsync("שולח בקשה", async () =>
            {
                // Line breaks become spaces and the ends are trimmed, so a two-line explanation
                // reaches the client as one line; null becomes an empty string.
                var explanation = (row.RequestExplanation ?? "")
                    .Replace("\r", " ").Replace("\n", " ").Trim();

                // The row's AccessKey, not its Id, names the tool, so the Code and VS Code rows
                // both request "claudeCode".
                var r = await _torvavo.RunAsync(new[] { "tool-request", row.AccessKey, "--explanation", explanation, "--json" });
                // A null result or empty output makes Parse yield null here, which the failure
                // branch below handles.
                var parsed = Json.Parse<ToolRequestResult>((r?.StdOut ?? "").Trim());

                if (parsed != null && parsed.Success)
                {
                    // An already pending request is reported as success with its own wording, so
                    // the form closes either way.
                    row.RequestSentText = parsed.AlreadyPending
                        ? "כבר נשלחה בקשה, היא ממתינה לאישור"
                        : "הבקשה נשלחה למנהל הקהילה";
                    row.RequestOpen = false;
                    row.RequestExplanation = "";
                    LogText = row.RequestSentText;
                    // Resyncing hides the request button now that RequestSentText is set and shows
                    // that text as the note.
                    SyncRow(row);
                }
                else
                {
                    // The reason prefers the client's JSON error, then the first stderr or stdout
                    // line, then a generic retry hint.
                    var reason = parsed != null && !string.IsNullOrWhiteSpace(parsed.Error)
                                    ? parsed.Error : TorvavoError(r) ?? "נסו שוב.";
                    LogText = "הבקשה לא נשלחה — " + reason;
                    row.Note = LogText;
                }
            });
        }

        private bool _protectAllVisible;
        /// <summary>
        /// Connected flag from the last doctor report; either this or IsConnected lets the
        /// protect-all button show.
        /// </summary>
        private bool _reportConnected;
        public bool ProtectAllVisible { get => _protectAllVisible; set => Set(ref _protectAllVisible, value); }
        public RelayCommand ProtectAllCommand { get; }

        /// <summary>The tools that are granted but not switched on.</summary>
        public List<string> ToolsToProtect() =>
            _toolState.Values
                      .Where(t => t != null && t.Entitled && !t.On && !string.IsNullOrEmpty(t.Id))
                      .Select(t => t.Id)
                      .ToList();

        private void SyncProtectAll()
        {
            // Shown only when connected, not in bypass, and at least one tool is still to be
            // switched on.
            ProtectAllVisible = (_reportConnected || IsConnected) && !_bypassed && ToolsToProtect().Count > 0;
        }

        /// <summary>One click that switches on protection for every granted tool.</summary>
        private Task ProtectAllAsync()
        {
            // The list is taken before the overlay opens, so an empty list returns at once without
            // flashing the overlay.
            var ids = ToolsToProtect();
            if (ids.Count == 0) return Task.CompletedTask;

            return RunBusyAsync("מפעיל הגנה על כל הכלים", async () =>
            {
                if (!IsConnected) { LogText = "התחבר תחילה כדי להפעיל את ההגנה."; return; }

                // `torvavo tool <id> on` switches on one tool; run it for each.
                var failed = new List<string>();
                // Tools are switched one at a time and a failure does not stop the rest; each
                // failure is stored with the tool's name and the client's first error line.
                foreach (var id in ids)
                {
                    var r = await _torvavo.RunAsync(new[] { "tool", id, "on", "--json" });
                    if (!r.Ok)
                        failed.Add((ToolState(id)?.Name ?? id) + " — " + (TorvavoError(r) ?? "נסה שוב"));
                }

                // The refresh comes before the check below so the result is judged from the
                // machine's new state, not from the exit codes alone.
                await RefreshStateAsync();

                // A tool whose exit code was fine may still be missing if the refreshed report
                // does not show it as on.
                var missing = ids.Where(id => ToolState(id)?.On != true)
                                 .Select(id => ToolState(id)?.Name ?? id)
                                 .ToList();

                // Failures with reasons take precedence over the bare missing list; success with
                // only stale sessions left adds a hint to restart them.
                LogText = missing.Count == 0 && failed.Count == 0
                    ? (RiskIsStaleOnly ? "ההגנה הופעלה על כל הכלים ✓ — יש סשנים פתוחים שלא קיבלו את השינוי; הפעל אותם מחדש." : "ההגנה הופעלה על כל הכלים ✓")
                    : "לא הצלחנו להפעיל את ההגנה על: " + string.Join(", ", failed.Count > 0 ? failed : missing);
            }, slowHint: "מזהים את מסלולי היציאה ברשת הזו ומתקינים את האישור. אפשר להמתין.");
        }

        private Task ToolSwitchAsync(string id, bool on)
        {
            // The name is read before the action so the caption does not change if the refresh
            // drops the tool.
            var name = ToolState(id)?.Name ?? id;
            return RunBusyAsync(on ? $"מפעיל הגנה על {name}" : $"מכבה הגנה על {name}", async () =>
            {
                if (!IsConnected) { LogText = "התחבר תחילה כדי להפעיל את ההגנה."; return; }
                // The exit code is kept, but success is judged from the refreshed state below.
                var r = await _torvavo.RunAsync(new[] { "tool", id, on ? "on" : "off", "--json" });

                // Refresh first, then report from the refreshed state.
                await RefreshStateAsync();

                var after = ToolState(id);
                if (!on)
                {
                    // Switching off counts as done only when the command succeeded and the tool is
                    // no longer on, or no longer listed.
                    LogText = r.Ok && (after == null || !after.On)
                        ? $"ההגנה על {name} כובתה. סשנים פתוחים של הכלי ימשיכו במצב הקודם עד שיופעלו מחדש."
                        : $"לא הצלחנו לכבות את ההגנה על {name} — {TorvavoError(r) ?? "נסה שוב."}";
                    return;
                }
                // Switching on is graded from worst to best: not on, on but not yet active, active
                // with stale sessions, active with another risk, fully active.
                if (after == null || !after.On)
                    LogText = $"לא הצלחנו להפעיל את ההגנה על {name} — {TorvavoError(r) ?? "נסה שוב."}";
                else if (!after.Active)
                    LogText = $"ההגנה על {name} הופעלה, והמחשב משלים את ההגדרה — אם זה נמשך, לחץ \"סנכרן עכשיו\" בהגדרות.";
                else if (RiskIsStaleOnly)
                    LogText = $"ההגנה על {name} פעילה ✓ — יש סשנים פתוחים שלא קיבלו את השינוי; הפעל אותם מחדש.";
                else if (IsAtRisk)
                    LogText = $"ההגנה על {name} הופעלה, אך יש בעיה שדורשת טיפול — ראה פרטים למעלה.";
                else
                    LogText = $"ההגנה על {name} פעילה ✓";
            }, slowHint: on ? "מזהים את מסלולי היציאה ברשת הזו ומתקינים את האישור. אפשר להמתין." : null);
        }

        /// <summary>
        /// Returns null for a missing or successful result; otherwise the first non-empty line of
        /// stderr, or of stdout when stderr is empty, cut to 160 characters with an ellipsis, so a
        /// 200-character line becomes 160 characters plus the ellipsis.
        /// </summary>
        private static string TorvavoError(TorvavoResult r)
        {
            if (r == null || r.Ok) return null;
            var text = (r.StdErr ?? "").Trim();
            if (text.Length == 0) text = (r.StdOut ?? "").Trim();
            if (text.Length == 0) return null;
            var line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
            return line.Length <= 160 ? line : line.Substring(0, 160) + "…";
        }

        // --- First check / readiness ----------------------------------------
        private bool _isChecking = true;
        public bool IsChecking { get => _isChecking; set { if (Set(ref _isChecking, value)) { Raise(nameof(ReadyToAct)); RaiseIntro(); } } }
        public bool ReadyToAct => !_isChecking;

        // --- Order-winning guards --------------------------------------------
        // Several timers call RefreshStateAsync; a refresh requested while one runs
        // is queued behind it instead of racing it.
        private bool _refreshGuard;
        /// <summary>
        /// Set by any caller that arrives during a refresh; the running loop then probes once more
        /// for all of them together.
        /// </summary>
        private bool _refreshPending;
        /// <summary>
        /// Keeps a slow poll tick from overlapping the next one fired by the 2.5-second timer.
        /// </summary>
        private bool _tickBusy;

        // Set once the window has started; state changes before that do not refresh.
        private bool _uiReady;

        // Set on the first report; claims the connection-mode default exactly once.
        private bool _modeInitialized;

        /// <summary>
        /// Wires every command, builds the tool rows and creates the timers, but starts none of
        /// them and runs no command; InitAsync does the first work.
        /// </summary>
        public MainViewModel(ITorvavoClient torvavo)
        {
            _torvavo = torvavo;
            PrimaryCommand = new RelayCommand(_ => OnPrimaryAsync());
            // The can-execute predicate follows DisconnectVisible, whose setter raises
            // CanExecuteChanged so the button state updates.
            DisconnectCommand = new RelayCommand(_ => OnDisconnectAsync(), _ => DisconnectVisible);
            ToggleCommunityCommand = new RelayCommand(_ => SetModeAsync(!IsCommunity));
            PaygCommand = new RelayCommand(_ => OnPaygAsync());
            SaveCapCommand = new RelayCommand(_ => OnSaveCapAsync());
            SaveKeyCommand = new RelayCommand(_ => OnSaveKeyAsync());
            RemoveKeyCommand = new RelayCommand(_ => OnRemoveKeyAsync());
            BypassCommand = new RelayCommand(_ => OnBypassAsync());
            UpdateCommand = new RelayCommand(_ => OnUpdateAsync());
            CheckUpdateCommand = new RelayCommand(_ => ManualCheckUpdateAsync());
            SaveLogsCommand = new RelayCommand(_ => OnSaveLogsAsync());
            OpenChatCommand = new RelayCommand(_ => OpenUrl(string.IsNullOrEmpty(_chatUrl) ? Urls().chat : _chatUrl));
            OpenAccountCommand = new RelayCommand(_ => OpenUrl(Urls().account));
            BuyCommand = new RelayCommand(_ => OpenUrl(BuyUrl));
            RenewRootCommand = new RelayCommand(_ => OnRenewRootAsync());
            OpenPricingCommand = new RelayCommand(_ => OpenUrl(_community ? "https://my.community.example/librechat/pricing" : "https://account.portal.example/librechat/pricing"));
            LogoClickCommand = new RelayCommand(_ => OnLogoClick());
            // Advances 1 to 2 to 3 and then to 0, which ends the carousel and shows sign-in.
            IntroNextCommand = new RelayCommand(_ => { IntroStep = _introStep >= 3 ? 0 : _introStep + 1; });
            IntroSkipCommand = new RelayCommand(_ => { IntroStep = 0; });
            GoHubCommand = new RelayCommand(_ => { CurrentView = "hub"; });
            GoAccountCommand = new RelayCommand(_ => { CurrentView = "account"; });
            GoSettingsCommand = new RelayCommand(_ => { CurrentView = "settings"; });
            // Opening the tools view loads app status without the slower update check; OpenAppPage
            // asks for updates only for the Code rows.
            GoToolsCommand = new RelayCommand(_ => { CurrentView = "tools"; _ = RefreshAppsAsync(checkUpdates: false); });
            DiagnoseCommand = new RelayCommand(_ => OnDiagnoseAsync());
            DownloadDesktopCommand = new RelayCommand(_ => StartDesktopDownload());
            SyncCommand = new RelayCommand(_ => OnSyncAsync());
            SwitchAccountCommand = new RelayCommand(_ => OnSwitchAccountAsync());
            HelpSupportCommand = new RelayCommand(_ => OnHelpSupportAsync());
            TraceCommand = new RelayCommand(_ => OnTraceAsync());
            LogoutCommand = new RelayCommand(_ => LogoutAsync());
            LogoutRetryCommand = new RelayCommand(_ => RetryLogoutAsync());
            CopyLoginUrlCommand = new RelayCommand(_ => CopyLoginUrl());
            ProtectAllCommand = new RelayCommand(_ => ProtectAllAsync());

            BuildToolRows();

            // The poll timer is started only by StartInstall and StartConnect and stopped when
            // their flow ends.
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
            _pollTimer.Tick += (s, e) => PollTick();
            _dlTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _dlTimer.Tick += (s, e) => DownloadTick();
            _acctTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            // Each 20-second tick runs a full refresh; if one is already running, it is only
            // queued behind it.
            _acctTimer.Tick += async (s, e) => await RefreshStateAsync();

            // A one-shot timer: it stops itself on the first tick, so the slow hint appears once,
            // six seconds into the busy spell.
            _busySlowTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _busySlowTimer.Tick += (s, e) => { _busySlowTimer.Stop(); BusyHint = _busySlowHint; };

            // A busy overlay that stands too long offers a way out.
            _busyEscapeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
            // Also one-shot; it shows the escape button only if the overlay is still up after 25
            // seconds.
            _busyEscapeTimer.Tick += (s, e) => { _busyEscapeTimer.Stop(); BusyEscapeVisible = IsBusy; };
            BusyEscapeCommand = new RelayCommand(_ => { DismissBusy(); return Task.CompletedTask; });
        }

        /// <summary>
        /// Runs an async action with the window-wide busy overlay up for its whole
        /// duration.
        /// </summary>
        public async Task RunBusyAsync(string caption, Func<Task> work, string slowHint = null)
        {
            var scope = BeginBusy(caption, slowHint);
            try { await work(); }
            finally { EndBusy(scope); }
        }

        /// <summary>
        /// Bumped by DismissBusy; each busy scope records the value it started under, so EndBusy
        /// can tell an abandoned action from a current one.
        /// </summary>
        private int _busyGeneration;

        /// <summary>
        /// Starts the busy state. Nested calls keep the outer caption — the overlay
        /// stays up until the depth returns to zero.
        /// </summary>
        private int BeginBusy(string caption, string slowHint)
        {
            _busyDepth++;
            if (_busyDepth > 1) return _busyGeneration;

            BusyText = caption;
            BusyHint = "";
            _busySlowHint = slowHint ?? "פעולה זו יכולה לקחת עד דקה. אפשר להמתין.";
            IsBusy = true;
            BusyEscapeVisible = false;
            // Stopping before starting restarts both timers, so their delays count from this
            // spell's start rather than an earlier one.
            _busySlowTimer.Stop();
            _busySlowTimer.Start();
            _busyEscapeTimer.Stop();
            _busyEscapeTimer.Start();
            return _busyGeneration;
        }

        /// <summary>
        /// Example: depth 2 drops to 1 and returns; the next EndBusy drops it to 0 and only then
        /// are the timers stopped and the overlay cleared.
        /// </summary>
        private void EndBusy(int scope)
        {
            // After DismissBusy, a late finally from the abandoned action must not
            // decrement a new action's depth.
            if (scope != _busyGeneration) return;
            // The check keeps the depth from going negative when more ends arrive than begins.
            if (_busyDepth > 0) _busyDepth--;
            if (_busyDepth > 0) return;
            _busySlowTimer.Stop();
            _busyEscapeTimer.Stop();
            IsBusy = false;
            BusyText = "";
            BusyHint = "";
            BusyEscapeVisible = false;
        }

        /// <summary>
        /// The spinner shows only when busy and no determinate bar is in use; the bar hides it.
        /// </summary>
        public bool ShowBusySpinner => _isBusy && !_busyDeterminate;
        public bool ShowBusyBar => _busyDeterminate;

        /// <summary>
        /// Clears the overlay at once and zeroes the depth; BusyText is left as it is, and the next
        /// BeginBusy overwrites it.
        /// </summary>
        public void DismissBusy()
        {
            // The action may still be running behind this; bumping the generation
            // makes its eventual EndBusy a no-op.
            _busyGeneration++;
            _busyDepth = 0;
            _busySlowTimer.Stop();
            _busyEscapeTimer.Stop();
            BusyEscapeVisible = false;
            IsBusy = false;
            BusyHint = "";
        }

        public RelayCommand PrimaryCommand { get; }
        public RelayCommand DisconnectCommand { get; }
        public RelayCommand ToggleCommunityCommand { get; }
        public RelayCommand PaygCommand { get; }
        public RelayCommand SaveCapCommand { get; }
        public RelayCommand SaveKeyCommand { get; }
        public RelayCommand RemoveKeyCommand { get; }
        public RelayCommand BypassCommand { get; }
        public RelayCommand UpdateCommand { get; }
        public RelayCommand CheckUpdateCommand { get; }
        public RelayCommand SaveLogsCommand { get; }
        public RelayCommand OpenChatCommand { get; }
        public RelayCommand OpenAccountCommand { get; }
        public RelayCommand BuyCommand { get; }
        public RelayCommand RenewRootCommand { get; }
        public RelayCommand OpenPricingCommand { get; }
        public RelayCommand LogoClickCommand { get; }
        public RelayCommand IntroNextCommand { get; }
        public RelayCommand IntroSkipCommand { get; }
        public RelayCommand GoHubCommand { get; }
        public RelayCommand GoAccountCommand { get; }
        public RelayCommand GoSettingsCommand { get; }
        public RelayCommand GoToolsCommand { get; }
        public RelayCommand DiagnoseCommand { get; }
        public RelayCommand DownloadDesktopCommand { get; }
        public RelayCommand SyncCommand { get; }
        public RelayCommand SwitchAccountCommand { get; }
        public RelayCommand HelpSupportCommand { get; }
        public RelayCommand TraceCommand { get; }
        public RelayCommand LogoutCommand { get; }
        public RelayCommand LogoutRetryCommand { get; }
        public RelayCommand CopyLoginUrlCommand { get; }
        /// <summary>
        /// Both captions come from LogoutReport, so the button wording lives in one place.
        /// </summary>
        public string LogoutText => LogoutReport.ActionText;
        public string LogoutRetryText => LogoutReport.RetryText;
        public RelayCommand BusyEscapeCommand { get; }

        private bool _busyEscapeVisible;
        public bool BusyEscapeVisible { get => _busyEscapeVisible; set => Set(ref _busyEscapeVisible, value); }

        /// <summary>
        /// Starts visible; each render sets it from StateMapper's ShowLogout.
        /// </summary>
        private bool _logoutVisible = true;
        public bool LogoutVisible { get => _logoutVisible; set => Set(ref _logoutVisible, value); }

        private bool _logoutRetryVisible;
        public bool LogoutRetryVisible { get => _logoutRetryVisible; set => Set(ref _logoutRetryVisible, value); }

        /// <summary>
        /// Set when a fresh sign-in still leaves the server refusing the connection; StateMapper
        /// reads it, and a render with an accepted token, a successful sign-in or a logout that
        /// lands on sign-in clears it.
        /// </summary>
        private bool _reconnectDidNotHelp;

        /// <summary>
        /// How long logout may run before it is given up on. A property so tests
        /// can shorten it.
        /// </summary>
        public TimeSpan LogoutTimeout { get; set; } = TimeSpan.FromMinutes(3);
        /// <summary>
        /// Replaceable so tests can answer without a dialog; the default returns true only for Yes,
        /// with No as the preselected button.
        /// </summary>
        public Func<string, string, bool> Confirm { get; set; } = (m, t) =>
            MessageBox.Show(m, t, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

        /// <summary>
        /// Disconnects the current account only, leaving the machine's filtering
        /// and settings as they are, so another account can sign in.
        /// </summary>
        public Task SwitchAccountAsync()
        {
            // A null Confirm or a No leaves the machine untouched; keepRouting true keeps the
            // machine's filtering and settings.
            if (Confirm == null || !Confirm(LogoutReport.SwitchConfirmMessage, LogoutReport.SwitchTitle))
                return Task.CompletedTask;
            return RunLogoutAsync(keepRouting: true);
        }

        private Task OnSwitchAccountAsync() => SwitchAccountAsync();

        private bool _logoutInFlight;
        /// <summary>
        /// Remembered so RetryLogoutAsync repeats the same kind of logout without asking again.
        /// </summary>
        private bool _logoutKeepRouting;

        /// <summary>
        /// Returns the machine to its state before the first sign-in: removes the
        /// account connection, the filtering and the settings this program added.
        /// </summary>
        public Task LogoutAsync()
        {
            // keepRouting false also removes the filtering and settings, so a stronger
            // confirmation text is used.
            if (Confirm == null || !Confirm(LogoutReport.ConfirmMessage, LogoutReport.ConfirmTitle))
                return Task.CompletedTask;
            return RunLogoutAsync(keepRouting: false);
        }

        /// <summary>
        /// A retry skips the confirmation, since the user already confirmed the logout that was cut
        /// off.
        /// </summary>
        public Task RetryLogoutAsync() => RunLogoutAsync(_logoutKeepRouting);

        private Task RunLogoutAsync(bool keepRouting)
        {
            // A second click while a logout runs must not start another one.
            if (_logoutInFlight) { LogText = "ההתנתקות כבר פועלת — רגע אחד."; return Task.CompletedTask; }
            // Set before the overlay opens and cleared in the work's finally, so a failed logout
            // still allows another try.
            _logoutInFlight = true;
            _logoutKeepRouting = keepRouting;

            // The caption and slow hint differ between switching accounts and a full reset.
            return RunBusyAsync(keepRouting ? "מתנתק מהחשבון" : "מתנתק ומאפס את המחשב", async () =>
            {
                try
                {
                    await LogoutCoreAsync(keepRouting);
                }
                finally { _logoutInFlight = false; }
            }, slowHint: keepRouting
                ? "מוחקים את החיבור לחשבון — הגדרות המחשב נשארות."
                : "מוחקים את החיבור ומחזירים את ההגדרות — זה יכול לקחת כמה שניות.");
        }

        private async Task LogoutCoreAsync(bool keepRouting)
        {
            // A sign-in still running would write a token after the logout removed it.
            if (_flowMode == "connect")
            {
                // Stopping the poll, clearing the flow and killing the sign-in process together
                // end the connect flow before the logout starts.
                _pollTimer.Stop(); _flowMode = ""; KillConnectProc();
                PrimaryBrush = Palette.Teal;
            }

            LogText = keepRouting ? "מתנתק כדי להחליף חשבון…" : "מתנתק ומאפס…";

            // --keep-routing asks the client to remove only the account connection.
            var args = keepRouting ? new[] { "logout", "--keep-routing", "--json" } : new[] { "logout", "--json" };
            TorvavoResult r;
            try
            {
                // The token is passed to RunAsync and disposed once it returns; the catch below
                // expects a cancelled run to surface as OperationCanceledException.
                using (var deadline = new CancellationTokenSource(LogoutTimeout))
                {
                    r = await _torvavo.RunAsync(args, null, deadline.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // The logout was cut off; part of it may have run, so offer to run it again.
                LogoutRetryVisible = true;
                LogText = LogoutReport.TimedOutMessage;
                return;
            }
            // Parsing and summarising are left to LogoutResult and LogoutReport; this method only
            // acts on the outcome's flags and message.
            var parsed = Json.Parse<LogoutResult>(r.StdOut);
            var outcome = LogoutReport.Summarize(r, parsed, keepRouting);

            // The retry button shows only when the outcome says part of the logout was left
            // undone.
            LogoutRetryVisible = outcome.Incomplete;

            // Landing on sign-in clears both repair flags so the next account starts with a fresh
            // heal attempt.
            if (outcome.LandOnSignIn) { _reconnectDidNotHelp = false; _healTried = false; CurrentView = "onboarding"; }
            // The outcome message is written after the refresh because a render can set LogText
            // itself, for example during a heal.
            await RefreshStateAsync();
            LogText = outcome.Message;
        }

        // --- Status header ---------------------------------------------------
        private string _statusText = "בודק מערכת…";
        public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
        private Brush _statusBrush = Palette.Muted;
        public Brush StatusBrush { get => _statusBrush; set => Set(ref _statusBrush, value); }
        private string _detailText = "";
        public string DetailText { get => _detailText; set => Set(ref _detailText, value); }
        private Brush _detailBrush = Palette.Muted;
        public Brush DetailBrush { get => _detailBrush; set => Set(ref _detailBrush, value); }
        private string _primaryText = "";
        public string PrimaryText { get => _primaryText; set => Set(ref _primaryText, value); }
        private bool _primaryEnabled = true;
        public bool PrimaryEnabled { get => _primaryEnabled; set { if (Set(ref _primaryEnabled, value)) PrimaryCommand.RaiseCanExecuteChanged(); } }
        private Brush _primaryBrush = Palette.Teal;
        public Brush PrimaryBrush { get => _primaryBrush; set => Set(ref _primaryBrush, value); }
        private bool _disconnectVisible;
        public bool DisconnectVisible { get => _disconnectVisible; set { if (Set(ref _disconnectVisible, value)) DisconnectCommand.RaiseCanExecuteChanged(); } }

        private bool _disconnectEnabled = true;
        public bool DisconnectEnabled { get => _disconnectEnabled; set { if (Set(ref _disconnectEnabled, value)) DisconnectCommand.RaiseCanExecuteChanged(); } }

        private bool _modeToggleVisible;
        public bool ModeToggleVisible { get => _modeToggleVisible; set => Set(ref _modeToggleVisible, value); }
        private bool _isCommunity;
        public bool IsCommunity { get => _isCommunity; set => Set(ref _isCommunity, value); }

        private bool _supportLogs;
        /// <summary>
        /// Set while the checkbox is being matched to the stored value, so the setter does not send
        /// that value back to the client.
        /// </summary>
        private bool _supportLogsSyncing;
        /// <summary>
        /// The local crash-report opt-in. Changing it is saved through the client.
        /// </summary>
        public bool SupportLogsEnabled
        {
            get => _supportLogs;
            set
            {
                if (Set(ref _supportLogs, value) && !_supportLogsSyncing)
                    _ = SetSupportLogsAsync(value);
            }
        }

        private async Task SetSupportLogsAsync(bool on)
        {
            var r = await _torvavo.RunAsync(new[] { "support-logs", on ? "on" : "off" });
            // Success requires both an Ok exit and a parsable status; either failure takes the
            // error path.
            var status = r.Ok ? Json.Parse<SupportLogsStatus>(r.StdOut) : null;
            if (status == null)
            {
                LogText = "לא הצלחנו לשמור את ההגדרה. נסו שוב.";
                await SyncSupportLogsAsync();   // snap the checkbox back to disk
                return;
            }
            LogText = status.Enabled
                ? "דיווח אוטומטי על תקלות הופעל. התמיכה של TORVAVO תוכל לבקש את יומני המחשב בעת הצורך."
                : "דיווח אוטומטי על תקלות כובה. שום דבר לא יישלח מהמחשב.";
            // Syncing even on success makes the checkbox show what the client actually stored.
            await SyncSupportLogsAsync();
        }

        private async Task SyncSupportLogsAsync()
        {
            var r = await _torvavo.RunAsync(new[] { "support-logs" });
            // A failed or unparsable read shows the option as off.
            var s = r.Ok ? Json.Parse<SupportLogsStatus>(r.StdOut) : null;
            _supportLogsSyncing = true;
            try { SupportLogsEnabled = s != null && s.Enabled; }
            finally { _supportLogsSyncing = false; }
        }
        private bool _connectionModeVisible;
        public bool ConnectionModeVisible { get => _connectionModeVisible; set => Set(ref _connectionModeVisible, value); }

        /// <summary>
        /// Starts true and is overwritten once by the first report in DeriveHub; after that only
        /// the user changes it.
        /// </summary>
        private bool _useSubscription = true;
        private bool _modeSwitchBusy;
        /// <summary>
        /// The setter starts a mode switch only after InitAsync, so startup and DeriveHub's first
        /// assignment, which bypasses the setter, never run connect.
        /// </summary>
        public bool UseSubscription
        {
            get => _useSubscription;
            set { if (Set(ref _useSubscription, value)) { if (_uiReady) OnModeChangedAsync(); } }
        }

        private async Task OnModeChangedAsync()
        {
            // Not connected, or at risk — revert the visible toggle to the real state.
            if (!IsConnected || IsAtRisk) { await RefreshStateAsync(); return; }

            // A quick double flip must not run two overlapping connects.
            if (_modeSwitchBusy) return;
            _modeSwitchBusy = true;

            // BeginBusy and EndBusy are called by hand rather than through RunBusyAsync so one
            // finally can also release _modeSwitchBusy.
            var scope = BeginBusy(_useSubscription ? "מעביר למצב מנוי Claude" : "מעביר למצב מודלי TORVAVO", null);
            try
            {
                LogText = _useSubscription ? "מעביר למצב מנוי Claude…" : "מעביר למצב מודלי TORVAVO…";
                // The client is asked to connect again; the chosen mode itself is not passed in
                // the arguments.
                var r = await _torvavo.RunAsync(new[] { "connect", "--json" });
                await RefreshStateAsync();
                // On success the user is told to restart the terminal or VS Code so the new mode
                // takes effect.
                if (r.Ok) { LogText = "שיטת החיבור עודכנה ✓ — הפעל מחדש טרמינל/\u200FVS Code כדי שהשינוי ייכנס לתוקף."; return; }
                // The field is flipped back and the property raised by hand, so the setter does
                // not start another switch for the revert.
                _useSubscription = !_useSubscription; Raise(nameof(UseSubscription)); LogText = "לא הצלחנו לעדכן את שיטת החיבור — נסה שוב.";
            }
            finally
            {
                _modeSwitchBusy = false;
                EndBusy(scope);
            }
        }

        private bool _egressOptionsVisible;
        public bool EgressOptionsVisible { get => _egressOptionsVisible; set => Set(ref _egressOptionsVisible, value); }
        private string _egressItInstructions = "";
        public string EgressItInstructions { get => _egressItInstructions; set => Set(ref _egressItInstructions, value); }
        /// <summary>
        /// Maps a probe status to a word for the blocked-route message; a null flag reads as
        /// unknown and any unlisted status as not reachable.
        /// </summary>
        private static string CapWord(CapFlag c)
        {
            if (c == null) return "לא ידוע";
            switch (c.Status) { case "ok": return "תקין"; case "dropped": return "נחסם (timeout)"; case "inspected": return "בבדיקת SSL"; case "blocked": return "חסום"; case "refused": return "לא זמין"; default: return "לא נגיש"; }
        }
        /// <summary>
        /// Without an egress report a generic relay message is used; with one, the relay and direct
        /// probe results are spelled out through CapWord.
        /// </summary>
        private static string EgressBlockedDetail(EgressReport eg)
        {
            if (eg == null) return "ההגנה פעילה, אך השרת המאובטח (ממסר) אינו נגיש מהמכונה — עד שהחיבור יתאושש, תעבורת ה-AI חסומה לחלוטין (ולא עוברת ללא סינון).";
            return "ההגנה פעילה, אך לא נמצא נתיב מסונן ל-AI ברשת הזו: השרת המאובטח (ממסר) " + CapWord(eg.RelayPinned) + ", והחיבור הישיר " + CapWord(eg.DirectAnthropic) + ". עד שיימצא נתיב תקין, תעבורת ה-AI חסומה לחלוטין — ולא עוברת ללא סינון.";
        }
        /// <summary>
        /// An inspected relay gets a request to exempt it from SSL inspection; any other status
        /// gets a request to allow it; both end with the re-check hint.
        /// </summary>
        private static string EgressItText(EgressReport eg) =>
            ((eg?.RelayPinned?.Status ?? "") == "inspected"
                ? "הרשת מבצעת בדיקת SSL על השרת המאובטח. בקשו ממנהל הרשת/IT להחריג את השרת המאובטח (פורט 8443) מבדיקת ה-SSL."
                : "הרשת חוסמת את השרת המאובטח. בקשו ממנהל הרשת/IT לאשר תעבורה לשרת המאובטח (פורט 8443).")
            + " לאחר שינוי ברשת — לחצו \"בדוק שוב\".";
        private bool _dashboardVisible;
        public bool DashboardVisible { get => _dashboardVisible; set => Set(ref _dashboardVisible, value); }
        /// <summary>
        /// 460 wide for onboarding and plain states, 780 when the connected dashboard is shown.
        /// </summary>
        private double _windowWidth = 460;
        public double WindowWidth { get => _windowWidth; set => Set(ref _windowWidth, value); }
        private bool _isConnected;
        /// <summary>
        /// The protect-all button depends on connection, so it is resynced when this changes.
        /// </summary>
        public bool IsConnected { get => _isConnected; set { if (Set(ref _isConnected, value)) { Raise(nameof(NotConnected)); SyncProtectAll(); } } }
        public bool NotConnected => !_isConnected;

        private string _dashEmail = "";
        public string DashEmail { get => _dashEmail; set => Set(ref _dashEmail, value); }
        private string _dailyText = "";
        public string DailyText { get => _dailyText; set => Set(ref _dailyText, value); }
        private string _monthlyText = "";
        public string MonthlyText { get => _monthlyText; set => Set(ref _monthlyText, value); }
        private string _creditsText = "";
        public string CreditsText { get => _creditsText; set => Set(ref _creditsText, value); }
        private string _reserveText = "";
        public string ReserveText { get => _reserveText; set => Set(ref _reserveText, value); }
        private bool _reserveVisible;
        public bool ReserveVisible { get => _reserveVisible; set => Set(ref _reserveVisible, value); }

        private string _paygText = "";
        public string PaygText { get => _paygText; set => Set(ref _paygText, value); }
        private Brush _paygBrush = Palette.Muted;
        public Brush PaygBrush { get => _paygBrush; set => Set(ref _paygBrush, value); }
        private string _capInfoText = "";
        public string CapInfoText { get => _capInfoText; set => Set(ref _capInfoText, value); }
        private bool _paygSectionVisible;
        public bool PaygSectionVisible { get => _paygSectionVisible; set => Set(ref _paygSectionVisible, value); }
        private string _capText = "";
        public string CapText { get => _capText; set => Set(ref _capText, value); }
        private string _paygButtonText = "";
        public string PaygButtonText { get => _paygButtonText; set => Set(ref _paygButtonText, value); }
        private Brush _paygButtonBrush = Palette.Teal;
        public Brush PaygButtonBrush { get => _paygButtonBrush; set => Set(ref _paygButtonBrush, value); }

        private bool _byokTabVisible;
        public bool ByokTabVisible { get => _byokTabVisible; set => Set(ref _byokTabVisible, value); }
        public ObservableCollection<ProviderVm> Providers { get; } = new ObservableCollection<ProviderVm>();
        private string _byokStatusText = "";
        public string ByokStatusText { get => _byokStatusText; set => Set(ref _byokStatusText, value); }
        private Brush _byokStatusBrush = Palette.Muted;
        public Brush ByokStatusBrush { get => _byokStatusBrush; set => Set(ref _byokStatusBrush, value); }
        private string _keyText = "";
        public string KeyText { get => _keyText; set => Set(ref _keyText, value); }
        private bool _removeKeyVisible;
        public bool RemoveKeyVisible { get => _removeKeyVisible; set => Set(ref _removeKeyVisible, value); }

        private ProviderVm _selectedProvider;
        private bool _byokControlsVisible;

        /// <summary>
        /// Choosing a provider redraws the key status and scope checkboxes from that provider's
        /// model.
        /// </summary>
        public ProviderVm SelectedProvider { get => _selectedProvider; set { if (Set(ref _selectedProvider, value)) ShowByokProvider(); } }
        public bool ByokControlsVisible { get => _byokControlsVisible; set => Set(ref _byokControlsVisible, value); }

        private bool _chkCode, _chkChat, _scopesEnabled;
        /// <summary>
        /// Set while ShowByokProviderFrom loads the checkboxes, so loading does not send scope
        /// changes to the client.
        /// </summary>
        private bool _byokSuppress;
        /// <summary>
        /// A user change sends the scope to the client at once; the setter does not wait for the
        /// result.
        /// </summary>
        public bool ChkCode { get => _chkCode; set { if (Set(ref _chkCode, value) && !_byokSuppress) _ = SetByokScopeAsync("code", value); } }
        public bool ChkChat { get => _chkChat; set { if (Set(ref _chkChat, value) && !_byokSuppress) _ = SetByokScopeAsync("chat", value); } }
        public bool ScopesEnabled { get => _scopesEnabled; set => Set(ref _scopesEnabled, value); }

        private bool _devVisible;
        public bool DevVisible { get => _devVisible; set => Set(ref _devVisible, value); }
        /// <summary>
        /// Bound as a radio pair: only a true value acts, and after InitAsync the switch triggers a
        /// refresh.
        /// </summary>
        public bool IsProdEnv { get => _env == "prod"; set { if (value) { _env = "prod"; Raise(nameof(IsProdEnv)); Raise(nameof(IsDevEnv)); if (_uiReady) _ = RefreshStateAsync(); } } }
        public bool IsDevEnv { get => _env == "dev"; set { if (value) { _env = "dev"; Raise(nameof(IsDevEnv)); Raise(nameof(IsProdEnv)); if (_uiReady) _ = RefreshStateAsync(); } } }

        private string _bypassText = "כבה סינון (מפתחים)";
        public string BypassText { get => _bypassText; set => Set(ref _bypassText, value); }
        private Brush _bypassBrush = Palette.Red;
        public Brush BypassBrush { get => _bypassBrush; set => Set(ref _bypassBrush, value); }

        private bool _updateVisible;
        public bool UpdateVisible { get => _updateVisible; set => Set(ref _updateVisible, value); }
        private string _updateText = "";
        public string UpdateText { get => _updateText; set => Set(ref _updateText, value); }

        private bool _progressVisible;
        public bool ProgressVisible { get => _progressVisible; set => Set(ref _progressVisible, value); }
        private string _progressText = "";
        public string ProgressText { get => _progressText; set => Set(ref _progressText, value); }
        private string _logText = "";
        public string LogText { get => _logText; set => Set(ref _logText, value); }

        private string _loginUrl = "";
        /// <summary>
        /// Null becomes empty so LoginUrlVisible can read the length safely.
        /// </summary>
        public string LoginUrl { get => _loginUrl; set { if (Set(ref _loginUrl, value ?? "")) Raise(nameof(LoginUrlVisible)); } }
        public bool LoginUrlVisible => _loginUrl.Length > 0;
        private string _loginUrlCopyText = "העתקה";
        public string LoginUrlCopyText { get => _loginUrlCopyText; set => Set(ref _loginUrlCopyText, value); }

        private string _footerText = "TORVAVO · portal.example";
        public string FooterText { get => _footerText; set => Set(ref _footerText, value); }
        private string _version = "";

        /// <summary>Everything at once: status, account panel, update prompt.</summary>
        public async Task InitAsync()
        {
            // Set first so property changes during startup may already start refreshes.
            _uiReady = true;
            var v = await _torvavo.RunAsync(new[] { "version" });
            // A failed version call leaves the version empty, and UpdateFooter then shows no
            // version.
            _version = v.Ok ? (v.StdOut ?? "").Trim() : "";
            await SyncModeToggleAsync();
            await SyncSupportLogsAsync();
            UpdateFooter();
            LogText = "בודק מערכת…";
            await RefreshStateAsync();
            // The startup update check stays silent when no update is found.
            await CheckUpdateAsync();
            // Clears the checking message, unless a later step already replaced it with its own.
            LogText = "";
        }

        public async Task RefreshStateAsync()
        {
            // A second caller only queues a pass and returns at once; it does not wait for the
            // running probe.
            if (_refreshGuard) { _refreshPending = true; return; }   // a probe is running — re-probe after it
            _refreshGuard = true;
            try
            {
                // Each pass clears the pending flag before probing, so a request that arrives
                // mid-probe causes exactly one more pass.
                do
                {
                    _refreshPending = false;
                    var doc = await ProbeAsync();
                    // A late answer must not blank screens that already show a known state.
                    if (doc == null && _checkTimedOut && _everAnswered)
                    {
                        LogText = CheckLateText;
                        // In a do-while, continue jumps to the condition, so a late result ends
                        // the loop unless another pass is pending.
                        continue;
                    }
                    // The late-check text is cleared only if it is still the current message, so
                    // newer messages are kept.
                    if (doc != null) { _everAnswered = true; if (LogText == CheckLateText) LogText = ""; }
                    await RenderStateAsync(doc);
                }
                while (_refreshPending);
            }
            finally
            {
                // Released in finally so a throwing render cannot lock refreshes out for good.
                _refreshGuard = false;
            }
        }

        /// <summary>
        /// The caption for a check that did not return in time: the panel keeps
        /// the last state it knows and checks again.
        /// </summary>
        public const string CheckLateText = "בדיקת המחשב מתעכבת, כנראה בגלל עומס. מוצג המצב האחרון הידוע, והבדיקה תחזור מעצמה.";
        /// <summary>
        /// Set by ProbeAsync for the current probe only; a timeout is told apart from a probe that
        /// ran and failed.
        /// </summary>
        private bool _checkTimedOut;
        /// <summary>
        /// Becomes true on the first report and stays true; until then a timeout is rendered as a
        /// failed check.
        /// </summary>
        private bool _everAnswered;

        /// <summary>How long the doctor check may run before the panel gives up on it.</summary>
        public TimeSpan DoctorTimeout { get; set; } = TimeSpan.FromSeconds(60);

        private async Task<DoctorReport> ProbeAsync()
        {
            // Reset at the start of each probe so an earlier timeout never colours this result.
            _checkTimedOut = false;
            TorvavoResult r;
            try
            {
                using (var deadline = new CancellationTokenSource(DoctorTimeout))
                {
                    r = await _torvavo.RunAsync(new[] { "doctor", "--json" }, null, deadline.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // Timed out — which is not the same as "could not be checked".
                _checkTimedOut = true;
                return null;
            }
            // A failed run or unparsable output yields null, which RenderStateAsync draws as a
            // failed check.
            return r != null && r.Ok ? Json.Parse<DoctorReport>(r.StdOut) : null;
        }

        /// <summary>Turns one doctor report (or its absence) into the whole panel.</summary>
        private async Task RenderStateAsync(DoctorReport d)
        {
            // A working account again lifts the "reconnecting did not help" state.
            if (d != null && d.Account != null && d.Account.Connected && AccountToken.IsAccepted(d.Account.TokenStatus))
                _reconnectDidNotHelp = false;

            // All header texts, tones and button choices come from StateMapper, given the report,
            // the chosen mode and both repair flags.
            var v = StateMapper.Map(d, _useSubscription, _healTried, _reconnectDidNotHelp);

            StatusText = v.StatusText;
            StatusBrush = Palette.Of(v.StatusTone);
            DetailText = v.DetailText ?? "";
            // On a timeout the mapped detail is replaced by advice to retry or restart the
            // computer.
            if (d == null && _checkTimedOut)
                DetailText = "בדיקת המחשב לא הסתיימה בזמן. נסה שוב; אם זה חוזר, הפעל מחדש את המחשב.";
            DetailBrush = Palette.Of(v.DetailTone);
            PrimaryText = v.PrimaryText ?? "";
            PrimaryEnabled = v.PrimaryEnabled;
            // Resets the muted cancel colour a sign-in flow may have left on the primary button.
            PrimaryBrush = Palette.Teal;
            _primary = v.PrimaryAction;
            DisconnectVisible = v.ShowDisconnect;
            // Re-enables the disconnect button that OnDisconnectCoreAsync disables while it runs.
            DisconnectEnabled = true;
            ModeToggleVisible = v.ShowModeToggle;
            ConnectionModeVisible = v.ShowConnectionMode;
            LogoutVisible = v.ShowLogout;
            IsConnected = v.IsConnected;
            // A null report counts as a failed check, which skips the carousel and offers sign-in.
            CheckFailed = d == null;

            // The hub is derived before IsChecking turns false, so the first screen the user sees
            // is already complete.
            DeriveHub(d);
            IsChecking = false;

            // A good state re-arms the one allowed repair.
            if (v.State == AppState.Connected || v.State == AppState.Ready)
                _healTried = false;

            // The heal flag is set before the attempt, so the inner refresh does not trigger
            // another heal until a good state re-arms it.
            if (v.TriggerHeal)
            {
                _healTried = true;
                // A reconnect is tried only when filtering is active; otherwise the branch only
                // refreshes.
                if (d?.Filtering?.Active == true)
                {
                    LogText = "מזהה בעיית חיבור — מנסה לתקן…";
                    var fix = await _torvavo.RunAsync(new[] { "connect", "--json" });
                    var ok = fix.Ok && Json.Parse<OpResult>(fix.StdOut)?.Ok == true;
                    LogText = ok ? "החיבור תוקן ✓" : "תיקון החיבור נכשל — נסה ללחוץ \"התחבר\" שוב.";
                }
                // Called inside a running refresh, this only queues a pass; the outer loop then
                // probes again and redraws.
                await RefreshStateAsync();
            }
            else if (v.State == AppState.Connected)
            {
                DashboardVisible = true;
                WindowWidth = 780;
                DashEmail = v.Email;
                // The account timer runs only while connected; every other state stops it.
                _acctTimer.Start();
                await RefreshAccountAsync();
            }
            else
            {
                DashboardVisible = false;
                WindowWidth = 460;
                _acctTimer.Stop();
            }
        }

        /// <summary>
        /// Allows one automatic repair per bad spell; set by a heal and cleared by a good state or
        /// a logout that lands on sign-in.
        /// </summary>
        private bool _healTried;

        // --- Hub state --------------------------------------------------------
        private string _protectionTitle = "בודק…";
        public string ProtectionTitle { get => _protectionTitle; set => Set(ref _protectionTitle, value); }
        private string _protectionSub = "";
        public string ProtectionSub { get => _protectionSub; set => Set(ref _protectionSub, value); }
        private Brush _protectionBrush = Palette.Teal;
        public Brush ProtectionBrush { get => _protectionBrush; set => Set(ref _protectionBrush, value); }
        private bool _isAtRisk;
        public bool IsAtRisk { get => _isAtRisk; set { if (Set(ref _isAtRisk, value)) Raise(nameof(ShowRiskBanner)); } }
        /// <summary>
        /// True only when the only remaining risk is sessions opened before the last change; the
        /// switch messages use it to ask for a restart instead of reporting a fault.
        /// </summary>
        public bool RiskIsStaleOnly { get; private set; }
        private string _riskDetail = "";
        public string RiskDetail { get => _riskDetail; set => Set(ref _riskDetail, value); }

        private string _accountEmail = "";
        public string AccountEmail { get => _accountEmail; set { if (Set(ref _accountEmail, value)) Raise(nameof(AccountInitials)); } }
        private string _accountName = "";
        public string AccountName { get => _accountName; set => Set(ref _accountName, value); }
        private string _accountPlan = "TORVAVO";
        public string AccountPlan { get => _accountPlan; set => Set(ref _accountPlan, value); }
        private bool _planInactive;
        /// <summary>
        /// Either value change affects the risk banner, which hides when the plan is inactive.
        /// </summary>
        public bool PlanInactive { get => _planInactive; private set { if (Set(ref _planInactive, value)) Raise(nameof(ShowRiskBanner)); } }
        public string PlanInactiveText => "המנוי שלך ל-TORVAVO אינו פעיל, ולכן Claude והכלים המוגנים חסומים במחשב זה. לחידוש המנוי לחצו על הכפתור — אין צורך להתחבר מחדש, והחסימה תוסר לבד דקה לאחר הרכישה.";

        private string _buyUrl = "";
        /// <summary>
        /// The report's buy link wins; otherwise it is built from the environment and the community
        /// mode.
        /// </summary>
        public string BuyUrl => !string.IsNullOrEmpty(_buyUrl)
            ? _buyUrl
            : "https://" + (_env == "dev" ? "code-dev." : "code.") + (_community ? "community.example" : "portal.example") + "/api/telvalor/buy";

        /// <summary>
        /// The name is used when non-blank, else the email; its first character is uppercased, so
        /// an email starting with m gives M, and with neither the fixed product label is shown.
        /// </summary>
        public string AccountInitials
        {
            get
            {
                var s = (_accountName?.Trim().Length ?? 0) > 0 ? _accountName : _accountEmail;
                return string.IsNullOrEmpty(s) ? "TORVAVO" : s.Substring(0, 1).ToUpper();
            }
        }

        private string _codePill = "מוגן";
        public string CodePill { get => _codePill; set => Set(ref _codePill, value); }
        private bool _codeProtected = true;
        /// <summary>
        /// Both the action flag and the infrastructure text depend on this value, so they are
        /// raised with it.
        /// </summary>
        public bool CodeProtected { get => _codeProtected; set { if (Set(ref _codeProtected, value)) { Raise(nameof(CodeNeedsAction)); Raise(nameof(InfraRoutingText)); } } }
        public bool CodeNeedsAction => !_codeProtected;

        private bool _desktopActivated;
        public bool DesktopActivated { get => _desktopActivated; set { if (Set(ref _desktopActivated, value)) { Raise(nameof(DesktopPill)); Raise(nameof(DesktopNeedsAction)); } } }
        /// <summary>
        /// Three states: not installed takes precedence, then protected or not active.
        /// </summary>
        public string DesktopPill => !_desktopInstalled ? "לא מותקן" : _desktopActivated ? "מוגן" : "לא פעיל";
        public bool DesktopNeedsAction => _desktopInstalled && !_desktopActivated;

        /// <summary>
        /// Starts true so the infrastructure text reads as covered until the first report says
        /// otherwise.
        /// </summary>
        private bool _anyProtected = true;
        private bool _infraRouting;
        public bool InfraRouting { get => _infraRouting; set { if (Set(ref _infraRouting, value)) Raise(nameof(InfraRoutingText)); } }
        /// <summary>
        /// When some tool is active, infrastructure routing is covered by it; otherwise the text
        /// says whether installs and updates still route through the client.
        /// </summary>
        public string InfraRoutingText => _anyProtected
            ? "כלול בהגנה הפעילה"
            : _infraRouting
                ? "פעיל — התקנות ועדכונים בלבד עוברים דרך TORVAVO, ללא פתיחת תוכן"
                : "לא פעיל — התקנות ועדכונים עלולים להיחסם ברשת מסוננת";

        /// <summary>
        /// Capabilities default to allowed until a balance says otherwise; RenderBalance also
        /// treats a missing capability block as allowed.
        /// </summary>
        private bool _mayUseClaudeDesktop = true;
        private bool _mayUseClaudeSubscription = true;
        private bool _mayChangeChannel = true;
        private bool _mayDisableFiltering = true;

        /// <summary>
        /// Whether this account may change the update channel; without it the
        /// developer tools are hidden.
        /// </summary>
        public bool MayChangeChannel
        {
            get => _mayChangeChannel;
            // Losing the capability hides the developer tools and locks them again.
            set { if (Set(ref _mayChangeChannel, value) && !value) { DevVisible = false; _devUnlocked = false; } }
        }

        public bool MayDisableFiltering
        {
            get => _mayDisableFiltering;
            // The rows' off buttons depend on this capability, so they are redrawn when it
            // changes.
            set { if (Set(ref _mayDisableFiltering, value)) SyncToolRows(); }
        }

        /// <summary>
        /// The Desktop card stays visible but says it is off.
        /// </summary>
        public bool DesktopCardVisible => true;

        /// <summary>
        /// Desktop follows the tool access map when it lists `desktop`, else the
        /// account's capability flag.
        /// </summary>
        public bool DesktopBlocked => Access("desktop") is ToolAccessInfo acc ? !acc.Allowed : !_mayUseClaudeDesktop;
        public bool SubscriptionBlocked => !_mayUseClaudeSubscription;
        public string DesktopBlockedText => "אינו מאושר לחשבון שלך — פנה למנהל הקהילה או הארגון";
        private bool _desktopInstalled;
        public bool DesktopInstalled
        {
            get => _desktopInstalled;
            set { if (Set(ref _desktopInstalled, value)) { Raise(nameof(DesktopPill)); Raise(nameof(DesktopNeedsAction)); Raise(nameof(DesktopMissing)); } }
        }
        public bool DesktopMissing => !_desktopInstalled;
        private StaleApp[] _staleApps = new StaleApp[0];
        public StaleApp[] StaleApps
        {
            get => _staleApps;
            // Null becomes an empty array, and every property derived from the stale list is
            // raised together.
            set { _staleApps = value ?? new StaleApp[0]; Raise(nameof(StaleApps)); Raise(nameof(HasStaleNotice)); Raise(nameof(ShowRiskBanner)); Raise(nameof(StaleAppsText)); }
        }

        // Stale sessions and an inactive plan are explained in their own blocks,
        // not in a second banner.
        public bool ShowRiskBanner => IsAtRisk && !HasStaleNotice && !PlanInactive;

        /// <summary>
        /// Whether this account may use Claude Desktop at all.
        /// </summary>
        public bool MayUseClaudeDesktop
        {
            get => _mayUseClaudeDesktop;
            set
            {
                // Only a real change raises the Desktop properties.
                if (Set(ref _mayUseClaudeDesktop, value))
                {
                    Raise(nameof(DesktopCardVisible));
                    Raise(nameof(DesktopBlockedText));
                    Raise(nameof(DesktopBlocked));
                }
            }
        }

        /// <summary>
        /// Whether this account may use Claude Code on its own Claude subscription.
        /// </summary>
        public bool MayUseClaudeSubscription
        {
            get => _mayUseClaudeSubscription;
            set
            {
                if (Set(ref _mayUseClaudeSubscription, value))
                {
                    Raise(nameof(SubscriptionBlocked));
                }
            }
        }

        /// <summary>
        /// Whether the account's capabilities are enforced.
        /// </summary>
        public bool CapabilitiesEnforced { get; set; }

        // ---- Claude restart hint --------------------------------------------
        // An update was installed while Claude kept running the previous version.
        public bool ClaudeRestartPending
        {
            get => _claudeRestartPending;
            private set { if (Set(ref _claudeRestartPending, value)) Raise(nameof(ClaudeRestartText)); }
        }

        public string ClaudeRestartText
        {
            get
            {
                // Empty when no restart is pending; the version is added in parentheses when it is
                // known.
                if (!_claudeRestartPending) return "";
                var v = string.IsNullOrWhiteSpace(_claudeRestartVersion) ? "" : " (" + _claudeRestartVersion + ")";
                return "העדכון האחרון" + v + " הותקן, אבל Claude פתוח מאז לפני העדכון וממשיך לפעול בגרסה הקודמת. סגרו ופתחו את Claude כדי שהעדכון יחול גם עליו.";
            }
        }

        private void ApplyClaudeRestart(ClaudeRestart r)
        {
            // A null restart block clears both the version and the pending flag.
            _claudeRestartVersion = r?.Version ?? "";
            ClaudeRestartPending = r != null && r.Pending;
            Raise(nameof(ClaudeRestartText));
        }

        // ---- Root-certificate renewal ----------------------------------------
        private bool _caRenewNeeded;
        public bool CaRenewNeeded { get => _caRenewNeeded; private set => Set(ref _caRenewNeeded, value); }

        public string CaRenewText =>
            "כדי שהתמונות ב-Claude Design ייבדקו ויוצגו דרך TORVAVO, צריך לעדכן את תעודת האבטחה במחשב. Windows יבקש אישור.";

        /// <summary>
        /// The third argument of RunBusyAsync is the slow hint, here asking the user to answer the
        /// system prompt.
        /// </summary>
        private Task OnRenewRootAsync()
        {
            return RunBusyAsync("מעדכן את תעודת האבטחה",
                async () =>
                {
                    // A failed renewal leaves the current certificate working, so the message says
                    // so rather than reporting a loss of protection.
                    var r = await _torvavo.RunAsync(new[] { "renew-root" });
                    LogText = r != null && r.Ok
                        ? "תעודת האבטחה עודכנה."
                        : "תעודת האבטחה לא עודכנה, והתעודה הקיימת ממשיכה לפעול. אפשר לנסות שוב ולאשר את הבקשה של Windows.";
                    await RefreshStateAsync();
                },
                "יש לאשר את הבקשה של Windows שנפתחה.");
        }

        /// <summary>Testing seam: apply a Claude restart state without a full check.</summary>
        public void ApplyClaudeRestartForTest(bool pending, string version)
        {
            // Passing null for the not-pending case matches what a report without a restart block
            // produces.
            ApplyClaudeRestart(pending ? new ClaudeRestart { Pending = true, Version = version } : null);
            SyncToolRows();
        }
        /// <summary>
        /// A notice shows when stale sessions are known or when the scan could not be completed.
        /// </summary>
        public bool HasStaleNotice => _staleApps.Length != 0 || StaleScanUncertain;

        private string _claudeRestartVersion = "";
        private bool _claudeRestartPending;

        private string _staleScan = "";
        private string _staleScanDetail = "";
        /// <summary>
        /// "failed" means no session could be checked and "partial" means only some could; any
        /// other value, including empty, is certain.
        /// </summary>
        public bool StaleScanUncertain => _staleScan == "failed" || _staleScan == "partial";

        /// <summary>Testing seam: apply a scan outcome to a synthesized status.</summary>
        public void ApplyStaleScanForTest(StaleApp[] apps, string scan, string detail)
        {
            // Sets the scan fields directly, then raises the derived properties the StaleApps
            // setter raised before they changed.
            StaleApps = apps ?? new StaleApp[0];
            _staleScan = scan ?? "";
            _staleScanDetail = detail ?? "";
            Raise(nameof(StaleScanUncertain));
            Raise(nameof(StaleAppsText));
            Raise(nameof(HasStaleNotice));
        }

        public string StaleAppsText
        {
            get
            {
                // Known stale apps come first; the uncertainty sentence for a failed or partial
                // scan follows after a blank line.
                var known = _staleApps.Length == 0 ? "" : StaleAppsDetail(_staleApps);
                if (!StaleScanUncertain) return known;
                var uncertain = _staleScan == "failed"
                    ? "לא הצלחנו לבדוק אם יש סשנים של Claude Code שנפתחו לפני השינוי האחרון בהגדרות הסינון. סשן כזה לא מקבל את השינוי — הוא יחול רק על סשנים חדשים."
                    : "בדקנו רק חלק מהסשנים — חלקם לא אפשרו לקרוא את זמן הפתיחה (למשל סשן שרץ כמנהל). סשן שנפתח לפני השינוי האחרון לא מקבל אותו — רק סשנים חדשים.";
                return known.Length == 0 ? uncertain : known + Environment.NewLine + Environment.NewLine + uncertain;
            }
        }

        /// <summary>
        /// Skips null entries and blank labels; with nothing left it returns an empty string.
        /// </summary>
        private static string StaleAppsDetail(StaleApp[] apps)
        {
            var parts = new List<string>();
            foreach (var a in apps ?? new StaleApp[0])
            {
                if (a == null || string.IsNullOrWhiteSpace(a.Label)) continue;
                // A label with a count above 1 gets the count in parentheses, so apps A with 3
                // sessions and B with 1 read as A with its count of 3, then B.
                parts.Add(a.Count > 1 ? a.Label + " (" + a.Count + " סשנים)" : a.Label);
            }
            return parts.Count == 0 ? ""
                : "סשנים שנפתחו לפני השינוי האחרון בהגדרות הסינון: "
                  + string.Join(", ", parts) + ". השינוי לא יחול עליהם — רק על סשנים חדשים.";
        }

        private string _healthTitle = "";
        public string HealthTitle
        {
            get => _healthTitle;
            set => Set(ref _healthTitle, value);
        }

        private string _lastChecked = "";
        public string LastChecked
        {
            get => _lastChecked;
            set => Set(ref _lastChecked, value);
        }

        /// <summary>Testing seam: drive the hub indicators from a report.</summary>
        public void DeriveHubForTest(DoctorReport d) => DeriveHub(d);

        private void DeriveHub(DoctorReport d)
        {
            // Every read of the report goes through null-conditional access, because a failed
            // probe passes null here.
            bool connected = d?.Account?.Connected == true;
            _reportConnected = connected;
            // A rejected token forces onboarding even when the account still reports connected.
            bool rejected = AccountToken.IsRejected(d);
            var hasEmail = !string.IsNullOrEmpty(d?.Account?.Email);
            RiskIsStaleOnly = false;

            // A signed-in account skips the introduction.
            if (hasEmail)
                IntroStep = 0;

            // The local named onboarding is true only when connected and not rejected; when false
            // the view goes to onboarding, and when true the onboarding view moves on to the hub
            // while other views stay put.
            bool onboarding = connected && !rejected;
            if (!onboarding)
                CurrentView = "onboarding";
            else if (_currentView == "onboarding")
                CurrentView = "hub";

            // AccountName is cleared each time, so AccountInitials falls back to the email.
            AccountEmail = d?.Account?.Email ?? "";
            AccountName = "";
            // An empty buy link makes BuyUrl build the fallback address.
            _buyUrl = d?.Account?.BuyUrl ?? "";
            Raise(nameof(BuyUrl));

            // The connected check comes first, which guarantees d and its account are non-null
            // when PlanStatus is read.
            PlanInactive = onboarding && d.Account.PlanStatus == "inactive";

            var f = d?.Filtering;
            // Hidden by default; only the blocked-route branches below show the network options.
            EgressOptionsVisible = false;

            // Only on the first report — after that the toggle is the user's choice.
            if (!_modeInitialized && d != null)
            {
                _modeInitialized = true;
                // With no filtering section, or TORVAVO models off, the toggle starts on
                // "subscription". Later reports never override the user's choice.
                _useSubscription = f == null || !f.TorvavoModels;
                // The field is set directly and the property raised, so the setter does not start
                // a mode switch for this first assignment.
                Raise(nameof(UseSubscription));
            }

            // The tool map is rebuilt from this report alone, so a tool the report drops loses its
            // row state.
            _toolState.Clear();
            foreach (var t in ToolReports.Of(d))
                if (t != null && !string.IsNullOrEmpty(t.Id))
                    _toolState[t.Id] = t;

            // Until the account balance has been read, the report's tool access is used.
            if (!_toolAccessFromBalance)
            {
                // Until a balance has arrived, the report's access map is used as is, including
                // null.
                _toolAccess = d?.Account?.Tools;
                Raise(nameof(ToolAccessKnown));
                Raise(nameof(DesktopBlocked));
            }
            // Bypass overrides the protection summary and the row statuses below.
            _bypassed = f != null && f.Bypassed;
            ApplyClaudeRestart(f?.ClaudeRestart);
            CaRenewNeeded = f != null && f.CaRenew;
            // Only the tools ToolReports.Relevant returns count toward the any, all and missing
            // checks below.
            var relevant = ToolReports.Relevant(_toolState.Values);

            var cc = ToolState("claude");
            bool claudeActive = cc != null && cc.Active;
            bool any = relevant.Any(t => t.Active);
            // all needs at least one relevant tool, so an empty list never reads as fully
            // protected.
            bool all = relevant.Count > 0 && relevant.All(t => t.Active);
            var missing = relevant.Where(t => !t.Active).Select(t => t.Name).ToList();

            _anyProtected = any;
            Raise(nameof(InfraRoutingText));

            // The protection summary is chosen in priority order: not connected, plan inactive,
            // bypass, nothing active, then the network and coverage checks of the final branch.
            if (!connected)
            {
                ProtectionTitle = "לא מחובר"; ProtectionSub = "התחבר כדי להפעיל את הסינון";
                ProtectionBrush = Palette.Muted;
                IsAtRisk = false;
                CodeProtected = false; CodePill = "לא פעיל";
            }
            else if (PlanInactive)
            {
                ProtectionTitle = "המנוי אינו פעיל"; ProtectionSub = "Claude חסום עד לחידוש המנוי";
                ProtectionBrush = Palette.Red;
                IsAtRisk = true;
                RiskDetail = PlanInactiveText;
                CodeProtected = false; CodePill = "מנוי לא פעיל";
            }
            else if (_bypassed)
            {
                ProtectionTitle = "מצב עקיפה פעיל"; ProtectionSub = "הסינון כבוי כרגע (מצב מפתחים)";
                ProtectionBrush = Palette.Amber;
                IsAtRisk = true;
                RiskDetail = "מצב עקיפה למפתחים פעיל — הסינון כבוי עד שיוחזר.";
                CodeProtected = false; CodePill = "עקיפה";
            }
            else if (!any)
            {
                if (f != null && !f.ProxyAlive)
                {
                    // A proxy that is not alive while some relevant tool is enabled starts a
                    // background repair, which TryHealProxyAsync limits to one per minute.
                    if (relevant.Any(t => t.Enabled))
                    {
                        _ = TryHealProxyAsync();
                    }
                }
                ProtectionTitle = "ההגנה אינה פעילה";
                ProtectionSub = "הסינון כבוי כרגע";
                ProtectionBrush = Palette.Red;
                IsAtRisk = true;
                // The risk text separates tools switched on but not yet active from tools that are
                // all off.
                RiskDetail = relevant.Any(t => t.On)
                    ? "ההגנה מופעלת אך אינה פעילה — המחשב משלים את ההגדרה. אם זה נמשך, לחץ \"סנכרן עכשיו\" בהגדרות."
                    : "ההגנה כבויה — הפעל אותה לכל כלי בשורה שלו ב-TORVAVO Store.";
                CodeProtected = false; CodePill = "לא פעיל";
            }
            else
            {
                // In the active branch the Claude card follows the Claude tool alone, even when
                // other tools are the active ones.
                CodeProtected = claudeActive;
                CodePill = claudeActive ? "מוגן" : "לא פעיל";

                var eg = f?.Egress;
                var plans = relevant.Where(t => t.Active).Select(t => t.Plan ?? "").ToList();
                // Any active tool with a blocked plan, or an egress plan of blocked, marks the
                // route as blocked.
                var blocked = plans.Any(p => p == "blocked") || (eg?.Plan ?? "") == "blocked";
                var directFallback = !blocked &&
                    (plans.Any(p => p == "filtered-direct") ||
                     (eg?.Plan ?? "") == "filtered-direct");
                // Only a configured relay that is unreachable, with no egress report
                // and no route plan, counts as a dead relay.
                bool relayDead = f != null
                    && f.RelayConfigured && !f.RelayReachable
                    && eg == null
                    && plans.All(p => p == "");
                // A relay counts as dead only when it is configured, unreachable, has no egress
                // report and no active tool has a plan; hasStale comes straight from the report's
                // stale list.
                bool hasStale = f != null && f.StaleApps != null && f.StaleApps.Length > 0;

                var gateway = d?.Gateway;
                // A gateway reported as filtered takes precedence over every other check, because
                // nothing can pass until it is allowed.
                if (gateway != null && gateway.Status == "filtered")
                {
                    ProtectionTitle = "הסינון אינו תקין";
                    ProtectionSub = "הרשת חוסמת את שער הסינון של TORVAVO";
                    ProtectionBrush = Palette.Red;
                    IsAtRisk = true;
                    RiskDetail = "הרשת חוסמת את שער הסינון של TORVAVO (code.community.example) — כרגע TORVAVO Desktop אינו יכול לעבוד, והבקשות נחסמות (ולא עוברות ללא סינון). יש לאשר בפילטר את שער הסינון ואת השרת המאובטח.";
                    EgressOptionsVisible = true;
                    EgressItInstructions = "בקשו ממנהל הרשת/IT לאשר בפילטר את שער הסינון (code.community.example) ואת השרת המאובטח (relay, פורט 8443), וללא בדיקת SSL עליהם. לאחר מכן לחצו \"בדוק שוב\".";
                }
                else if (blocked || relayDead)
                {
                    // A blocked route or a dead relay both mean AI traffic is blocked, and the IT
                    // instructions are chosen from the relay's probe status.
                    ProtectionTitle = "הסינון אינו תקין";
                    ProtectionSub = "אין נתיב מסונן ל-AI — התעבורה חסומה";
                    ProtectionBrush = Palette.Red;
                    IsAtRisk = true;
                    RiskDetail = EgressBlockedDetail(eg);
                    EgressOptionsVisible = true;
                    EgressItInstructions = EgressItText(eg);
                }
                else if (!all)
                {
                    // Example: with three relevant tools of which two are active, the name of the
                    // third is listed as unprotected.
                    ProtectionTitle = "הגנה חלקית";
                    ProtectionSub = string.Join(", ", missing) + " ללא הגנה";
                    ProtectionBrush = Palette.Amber;
                    IsAtRisk = true;
                    RiskDetail = "ההגנה על " + string.Join(" ו-", missing) + " אינה פעילה — הפעל אותה בשורה של הכלי ב-TORVAVO Store.";
                }
                else if (hasStale)
                {
                    // Reached only when every relevant tool is active; stale sessions alone lower
                    // the state to partial and set RiskIsStaleOnly.
                    ProtectionTitle = "הגנה חלקית";
                    ProtectionSub = "סשנים פתוחים של Claude Code לא קיבלו את השינוי";
                    ProtectionBrush = Palette.Amber;
                    IsAtRisk = true;
                    RiskDetail = StaleAppsDetail(f.StaleApps);
                    RiskIsStaleOnly = true;
                }
                else
                {
                    // A direct fallback still counts as protected, and only the subtitle notes
                    // that the relay is blocked.
                    ProtectionTitle = "המכשיר מוגן";
                    ProtectionSub = directFallback ? "מחובר ישירות — הרשת חוסמת את השרת המאובטח, התוכן מסונן" : "כל פעילות ה-AI במכשיר מסוננת";
                    ProtectionBrush = Palette.TealDk;
                    IsAtRisk = false;
                }
            }

            // These card flags are read from the filtering section after the summary, whatever
            // branch was taken.
            DesktopActivated = f != null && f.DesktopEnabled;
            DesktopInstalled = f != null && f.DesktopInstalled;
            InfraRouting = f != null && f.InfraRouting;
            // StaleApps and the scan fields are set together so HasStaleNotice and StaleAppsText
            // see a consistent pair.
            StaleApps = f != null && f.StaleApps != null ? f.StaleApps : new StaleApp[0];
            _staleScan = f != null && f.StaleScan != null ? f.StaleScan : "";
            _staleScanDetail = f != null && f.StaleScanDetail != null ? f.StaleScanDetail : "";
            Raise(nameof(StaleScanUncertain));

            HealthTitle = IsAtRisk ? "דרושה תשומת לב" : "הכל תקין";
            // Local time in 24-hour form, so a check at quarter past two in the afternoon reads
            // 14:15.
            LastChecked = "נבדק ב-" + DateTime.Now.ToString("HH:mm");
            // Rows are synced last so they see this report's tool state, bypass flag and restart
            // state.
            SyncToolRows();
        }

        private async Task OnDiagnoseAsync()
        {
            await RunBusyAsync("מריץ בדיקת תקינות ומתקן", async () =>
            {
                LogText = "מריץ בדיקת תקינות…";
                // The repair's own result is ignored; the refreshed risk state decides the
                // message.
                await _torvavo.RunAsync(new[] { "doctor", "--repair", "--json" });
                await RefreshStateAsync();
                LogText = IsAtRisk ? "נמצאה בעיה — ראה פרטים למעלה" : "הכל תקין ✓";
            }, slowHint: "הבדיקה פונה לרשת ולשרתי TORVAVO — זה יכול לקחת עד דקה.");
        }

        // --- Desktop installer download --------------------------------------
        public void StartDesktopDownload()
        {
            // A running action or download blocks a second start, so one click cannot open two
            // installers.
            if (_isBusy || _downloading) return;   // a second click must not open a second download
            try { _downloadProc = _torvavo.Start(new[] { "desktop", "download", "--progress" }, true); }
            catch { _downloadProc = null; }
            // A null handle or a throwing Start both end here with the same message on the event
            // and in the log.
            if (_downloadProc == null) { DownloadResult?.Invoke("לא ניתן להתחיל את ההורדה. נסה שוב.", false); LogText = "לא ניתן להתחיל את ההורדה. נסה שוב."; return; }

            _downloading = true;
            _dlStallTicks = 0; _dlLastBytes = -1;
            // The overlay is raised directly instead of through BeginBusy, so the busy depth and
            // its slow and escape timers are not used for the download.
            IsBusy = true;
            BusyDeterminate = false; BusyPercent = 0;
            BusyText = "מוריד את Claude Desktop…";
            BusyHint = "";
            // From here the 500 ms download timer owns the overlay until FinishDownload.
            _dlTimer.Start();
        }

        /// <summary>One tick of the download timer.</summary>
        public void DownloadTick()
        {
            // The handle is copied first because FinishDownload clears the field during the tick.
            var p = _downloadProc;
            if (p == null) { FinishDownload(); return; }

            // Progress is parsed from all stderr so far on every tick; the last progress line
            // wins.
            var (percent, determinate, bytesNow, caption) = ParseDownloadProgress(p.StdErr);
            if (caption != null) BusyText = caption;
            // With a known total the overlay shows a bar; otherwise the spinner stays.
            if (determinate) { BusyDeterminate = true; BusyPercent = percent; }

            // The exit is handled after the caption update so the final progress reading is shown
            // once.
            if (p.HasExited)
            {
                var (msg, ok) = DownloadOutcome(p.ExitCode, p.StdErr);
                FinishDownload();
                DownloadResult?.Invoke(msg, ok);
                LogText = ok ? "ההורדה הושלמה ✓" : "ההורדה נכשלה — נסה שוב.";
                // The refresh runs in the background so the tick itself never waits on the doctor
                // probe.
                _ = RefreshStateAsync();
                return;
            }

            // Any byte increase resets the stall counter; equal or missing readings count as a
            // stalled tick.
            if (bytesNow > _dlLastBytes) { _dlStallTicks = 0; _dlLastBytes = bytesNow; }
            else _dlStallTicks++;

            // No progress for the whole wait means the download is stuck.
            if (_dlStallTicks > 900)
            {
                // Kill may throw if the process has just ended, and that is ignored since the
                // download is finished either way.
                try { p.Kill(); } catch { }
                FinishDownload();
                DownloadResult?.Invoke("ההורדה נתקעה ולא התקדמה. נסה שוב.", false);
                LogText = "ההורדה נתקעה — נסה שוב.";
                _ = RefreshStateAsync();
            }
        }

        private void FinishDownload()
        {
            // Stopping the timer first keeps a later tick from acting on the cleared handle.
            _dlTimer.Stop();
            _downloading = false;
            _downloadProc = null;
            IsBusy = false;
            BusyDeterminate = false; BusyPercent = 0;
            BusyText = "";
            BusyHint = "";
        }

        /// <summary>
        /// Turns an exit into the message the user reads, and whether it succeeded.
        /// </summary>
        public static (string message, bool ok) DownloadOutcome(int exitCode, string stderr)
        {
            // Exit code 0 is success and tells the user to finish the installer window; any other
            // code is a failure.
            if (exitCode == 0)
                return ("ההורדה הושלמה. חלון ההתקנה של Claude נפתח — עקוב אחריו עד הסוף, ואז חזור לכאן להפעיל הגנה.", true);

            // The reason is the last non-progress stderr line without its error prefix; an empty
            // stderr gives a plain failure message.
            var reason = LastMeaningfulLine(stderr);
            return ((string.IsNullOrEmpty(reason) ? "ההורדה נכשלה." : "ההורדה נכשלה: " + reason)
                    + "\n\nאפשר לנסות שוב.", false);
        }

        /// <summary>
        /// Reads the `progress <bytes> <total>` lines the client streams on stderr.
        /// </summary>
        public static (double percent, bool determinate, long bytes, string caption) ParseDownloadProgress(string stderr)
        {
            // Empty stderr means no reading: bytes -1 and no caption.
            if (string.IsNullOrEmpty(stderr))
                return (0, false, -1, null);

            long bytes = -1, total = -1;
            foreach (var raw in stderr.Split('\n'))
            {
                var line = raw.Trim();
                if (!line.StartsWith("progress ")) continue;
                var w = line.Split(' ');
                // Lines with fewer than three words or non-numeric counts are ignored, so a broken
                // line does not reset an earlier reading.
                if (w.Length >= 3 && long.TryParse(w[1], out var b) && long.TryParse(w[2], out var t))
                {
                    bytes = b; total = t;
                }
            }
            // Stderr without any valid progress line also means no reading.
            if (bytes < 0) return (0, false, -1, null);

            var mb = bytes / (1024.0 * 1024.0);
            if (total > 0)
            {
                var totalMb = total / (1024.0 * 1024.0);
                // Example: progress 52428800 104857600 gives 50 percent, determinate, and a
                // caption of 50 of 100 MB; the percent is clamped to 0 through 100.
                return (Math.Max(0, Math.Min(100, bytes * 100.0 / total)), true, bytes,
                    $"מוריד את Claude Desktop… {mb:0} מתוך {totalMb:0} מ״ב");
            }
            // A zero or negative total cannot give a percent, so only the megabytes so far are
            // shown and the spinner stays.
            return (0, false, bytes, $"מוריד את Claude Desktop… {mb:0} מ״ב");
        }

        /// <summary>
        /// Returns the last non-empty line that is not a progress line, or an empty string.
        /// </summary>
        private static string LastMeaningfulLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var line = (s.Split('\n').Select(x => x.Trim())
                          .LastOrDefault(x => x.Length > 0 && !x.StartsWith("progress "))) ?? "";
            // The error prefix is removed so the message reads as a plain reason.
            if (line.StartsWith("error: ")) line = line.Substring("error: ".Length);
            return line;
        }

        // --- Sync ------------------------------------------------------------
        private async Task OnSyncAsync()
        {
            // Unlike TryHealProxyAsync, the manual sync reports its steps and runs under the
            // overlay.
            await RunBusyAsync("מסנכרן הגדרות", () => OnSyncCoreAsync(),
                slowHint: "בודקים מחדש את הממסר, האישור והחשבון מול הרשת הנוכחית.");
        }

        // --- Heal: route the client through the proxy again ------------------
        private bool _healInFlight;
        /// <summary>
        /// Starts at DateTime.MinValue so the first heal is never held back by the cooldown.
        /// </summary>
        private DateTime _lastHealAttempt = DateTime.MinValue;
        /// <summary>
        /// At most one background heal per 60 seconds, measured in UTC so clock changes do not
        /// shorten it.
        /// </summary>
        private static readonly TimeSpan HealCooldown = TimeSpan.FromSeconds(60);

        private async Task TryHealProxyAsync()
        {
            // A heal already running or one less than 60 seconds ago returns without doing
            // anything.
            if (_healInFlight) return;
            if (DateTime.UtcNow - _lastHealAttempt < HealCooldown) return;
            _healInFlight = true;
            _lastHealAttempt = DateTime.UtcNow;
            // Exceptions are swallowed, so a failed heal only waits for the cooldown before
            // another try.
            try { await _torvavo.RunAsync(new[] { "sync" }); await RefreshStateAsync(); }
            catch { /* try again after the cooldown */ }
            finally { _healInFlight = false; }
        }

        private async Task OnSyncCoreAsync()
        {
            LogText = "מסנכרן…";
            var r = await _torvavo.RunAsync(new[] { "sync" });
            if (r != null && r.Ok)
            {
                // Show the steps sync reported as done.
                var lines = (r.StdOut ?? "").Split('\n');
                var done = new List<string>();
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    // Only lines starting with a check mark are collected, with the mark and
                    // spaces stripped.
                    if (line.StartsWith("✓")) done.Add(line.TrimStart('✓', ' '));
                }
                // No completed steps means nothing needed changing; otherwise the steps are joined
                // with a middle dot.
                LogText = done.Count == 0 ? "הכל מעודכן — לא נדרש שינוי." : "סונכרן: " + string.Join(" · ", done);
            }
            else LogText = "הסנכרון נכשל. הרץ אבחון לפרטים.";
            await RefreshStateAsync();
        }

        // --- Account panel ---------------------------------------------------
        private async Task RefreshAccountAsync()
        {
            // Balance and payg are read one after the other; a failed call renders that section as
            // unavailable.
            var bal = await _torvavo.RunAsync(new[] { "balance" });
            RenderBalance(bal.Ok ? Json.Parse<Balance>(bal.StdOut) : null);
            var payg = await _torvavo.RunAsync(new[] { "payg" });
            RenderPayg(payg.Ok ? Json.Parse<Payg>(payg.StdOut) : null);
            // Personal keys load only for beta accounts, a flag taken from the balance just
            // rendered.
            if (_beta)
                await RefreshByokAsync();
        }

        private void RenderBalance(Balance b)
        {
            // The chat link is kept only from a balance without an error; anything else clears it.
            _chatUrl = b != null && string.IsNullOrEmpty(b.Error) && !string.IsNullOrEmpty(b.ChatUrl) ? b.ChatUrl : "";
            // Runs in the background and may switch the community mode to match the chat link's
            // host.
            _ = AutoDetectCommunityAsync();

            if (b != null && string.IsNullOrEmpty(b.Error) && b.Daily != null)
            {
                // An unlimited plan shows a fixed label; a limited one is replaced below by a
                // version with the percent used.
                DailyText = b.Daily.Unlimited
                    ? "ללא הגבלה"
                    : string.Format("{0:N0} מתוך {1:N0} נותרו", b.Daily.Remaining, b.Daily.Limit);

                var since = "";
                // The period start is shown as day and month when it parses; otherwise the monthly
                // line has no date.
                if (b.Monthly != null && !string.IsNullOrEmpty(b.Monthly.PeriodStart) && DateTime.TryParse(b.Monthly.PeriodStart, out var start))
                    since = " · מאז " + start.ToString("dd/MM");
                MonthlyText = string.Format("{0:N0} טוקנים", b.Monthly != null ? b.Monthly.Used : 0d) + since;
                CreditsText = string.Format("{0:N0} טוקנים", b.TokenCredits);

                // The reserve line shows only for a positive reserve.
                if (b.PaygReserve > 0)
                {
                    ReserveText = string.Format("רזרבת תשלום לפי שימוש: {0:N0}", b.PaygReserve);
                    ReserveVisible = true;
                }
                else ReserveVisible = false;

                if (!b.Daily.Unlimited && b.Daily.Limit > 0)
                {
                    double used = b.Daily.Used;
                    double limit = b.Daily.Limit;
                    // Usage going down means the daily quota was reset.
                    if (_prevDailyUsed >= 0 && used < _prevDailyUsed)
                        _lastQuotaAlert = 0;
                    // Storing the reading after the drop check lets the next balance compare
                    // against this one.
                    _prevDailyUsed = used;
                    // Example: 8,200 used of 10,000 gives 82; the cast truncates, so 94.9 percent
                    // reads as 94 and does not reach the 95 alert.
                    int pct = (int)(100 * used / limit);
                    DailyText = string.Format("נותרו {0:N0} מתוך {1:N0} ({2}% נוצל)", b.Daily.Remaining, limit, pct);
                    // Thresholds are checked from high to low, so a jump from 50 to 96 percent
                    // alerts once at 95 and records 95, skipping the 80 alert.
                    foreach (var threshold in new[] { 95, 80 })
                    {
                        if (pct >= threshold && _lastQuotaAlert < threshold)
                        {
                            _lastQuotaAlert = threshold;
                            var title = threshold >= 95 ? "המכסה היומית כמעט נגמרה" : "מתקרב למכסה היומית";
                            var body = "ניצלת " + pct + "% מהמכסה היומית של TORVAVO Desktop.";
                            if (!_paygEnabled)
                                body += " שקול להפעיל תשלום לפי שימוש.";
                            QuotaAlert?.Invoke(title, body);
                            // One alert per balance reading at most.
                            break;
                        }
                    }
                }
                else
                {
                    // An unlimited or zero-limit plan clears the alert state, so alerts start
                    // fresh if a limit returns.
                    _prevDailyUsed = -1;
                    _lastQuotaAlert = 0;
                }
            }
            else
            {
                // A failed balance shows the inactive-plan text when the plan is inactive,
                // otherwise a load error.
                DailyText = PlanInactive ? "המנוי אינו פעיל" : "לא ניתן לטעון מאזן";
                MonthlyText = "";
                CreditsText = "";
                ReserveVisible = false;
            }

            // Capabilities and tool access are updated only from a balance without an error, so a
            // failed read keeps the last known grants.
            if (b != null && string.IsNullOrEmpty(b.Error))
            {
                _beta = b.BetaAccess;
                ByokTabVisible = _beta;
                Raise(nameof(EstateText));
                var caps = b.Capabilities;
                CapabilitiesEnforced = caps != null && caps.Enforced;
                // From this point DeriveHub stops using the report's access map.
                _toolAccessFromBalance = true;
                SetToolAccess(b.Tools, b.OrgMember);
                // A missing capability block allows everything; with a block, each flag decides
                // its own capability.
                MayUseClaudeSubscription = caps == null || caps.ClaudeSubscription;
                MayUseClaudeDesktop = caps == null || caps.ClaudeDesktop;
                MayDisableFiltering = caps == null || caps.AllowDisableFiltering;
                MayChangeChannel = caps == null || caps.AllowChannelChange;

                // Mirror the account's capabilities to the local client.
                var args = new[]
                {
                    "capabilities",
                    "--allow-disable=" + (MayDisableFiltering ? "true" : "false"),
                    "--desktop-chat=" + (caps == null || caps.DesktopChat ? "true" : "false"),
                    "--channel-change=" + (MayChangeChannel ? "true" : "false"),
                    "--claude-subscription=" + (MayUseClaudeSubscription ? "true" : "false"),
                    "--claude-desktop=" + (MayUseClaudeDesktop ? "true" : "false"),
                    "--torvavo-models=" + (caps == null || caps.TorvavoModels ? "true" : "false"),
                    "--claude-models=" + (caps == null || caps.ClaudeModels ? "true" : "false"),
                }.Concat(b.CursorAllowed.HasValue
                    ? new[] { "--cursor=" + (b.CursorAllowed.Value ? "true" : "false") }
                    : new string[0]).ToArray();
                // The capabilities are passed on without waiting, and the result is not checked;
                // --cursor is sent only when the balance states a Cursor grant.
                _ = _torvavo.RunAsync(args);
            }
        }

        private void RenderPayg(Payg p)
        {
            _paygEligible = p != null && p.Eligible;
            _paygEnabled = p != null && p.Enabled;
            // The cap editor shows only while pay-as-you-go is on.
            PaygSectionVisible = _paygEnabled;
            if (!_paygEligible)
            {
                PaygText = "תשלום לפי שימוש: אינו זמין במסלול הנוכחי";
                PaygBrush = Palette.Muted;
                PaygButtonText = "שדרג מסלול";
                PaygButtonBrush = Palette.Border;
                return;
            }
            if (_paygEnabled)
            {
                PaygText = "תשלום לפי שימוש: פעיל";
                PaygBrush = Palette.TealDk;
                // The cap and this month's spending are both shown as whole shekels.
                CapInfoText = string.Format("תקרה חודשית: ₪{0:N0} · נוצל החודש: ₪{1:N0}", p.Cap, p.spent_this_month);
                CapText = string.Format("{0:0}", p.Cap);
                PaygButtonText = "כבה תשלום לפי שימוש";
                PaygButtonBrush = Palette.Red;
                return;
            }
            PaygText = "תשלום לפי שימוש: כבוי";
            PaygBrush = Palette.Muted;
            PaygButtonText = "הפעל תשלום לפי שימוש";
            PaygButtonBrush = Palette.Teal;
        }

        // --- Personal API keys -----------------------------------------------
        private async Task RefreshByokAsync()
        {
            // A failed call, unparsable output or an ineligible account all hide the key controls.
            var r = await _torvavo.RunAsync(new[] { "byok", "status" });
            var status = r.Ok ? Json.Parse<ByokStatus>(r.StdOut) : null;
            if (status == null || !status.Eligible)
            {
                ByokStatusText = "שימוש במפתח אישי אינו זמין בחשבון זה";
                ByokStatusBrush = Palette.Muted;
                ByokControlsVisible = false;
                return;
            }
            ByokControlsVisible = true;

            // The selected provider is remembered by id so it survives the list being rebuilt.
            var keepId = SelectedProvider?.Id;
            var fresh = (status.Providers ?? new ByokProvider[0]).Select(x => new ProviderVm(x)).ToList();
            // The list is rebuilt only when the sequence of labels changes, so an unchanged list
            // keeps its items and the combo box selection.
            if (!fresh.Select(x => x.Label).SequenceEqual(Providers.Select(x => x.Label)))
            {
                Providers.Clear();
                foreach (var p in fresh)
                    Providers.Add(p);
                // The field is set directly so the setter does not redraw the provider before the
                // refresh finishes.
                _selectedProvider = Providers.FirstOrDefault(x => x.Id == keepId) ?? Providers.FirstOrDefault();
                Raise(nameof(SelectedProvider));
            }
            else
                _selectedProvider = Providers.FirstOrDefault(x => x.Id == keepId) ?? Providers.FirstOrDefault();

            // The fresh model for the selected id is taken, so the status shown comes from this
            // refresh even when the list items were kept.
            var sel = fresh.FirstOrDefault(x => x.Id == (SelectedProvider?.Id ?? keepId)) ?? fresh.FirstOrDefault();
            _selectedProvider = sel == null ? null : Providers.FirstOrDefault(x => x.Id == sel.Id) ?? sel;
            Raise(nameof(SelectedProvider));
            // Drawn from the fresh model, not from the possibly older list item.
            ShowByokProviderFrom(sel);
        }

        private void ShowByokProvider() => ShowByokProviderFrom(SelectedProvider);

        private void ShowByokProviderFrom(ProviderVm pvm)
        {
            var p = pvm?.Model;
            // No provider leaves the controls as they are.
            if (p == null) return;
            ByokControlsVisible = true;
            if (p.Configured)
            {
                var text = "מפתח פעיל ••••" + p.Last4;
                // A saved key is shown by its last four characters, with a note when it must be
                // entered again.
                if (p.NeedsReentry)
                    text += " — נדרשת הזנה מחדש";
                ByokStatusText = text;
                ByokStatusBrush = Palette.TealDk;
                RemoveKeyVisible = true;
            }
            else
            {
                ByokStatusText = "לא הוגדר מפתח עבור " + p.Label + ". הדבק מפתח כדי להשתמש בו.";
                ByokStatusBrush = Palette.Muted;
                RemoveKeyVisible = false;
            }
            // The suppress flag keeps loading the checkboxes from sending scope changes back to
            // the client.
            _byokSuppress = true;
            ChkCode = p.Scopes != null && p.Scopes.Code;
            ChkChat = p.Scopes != null && p.Scopes.Chat;
            ScopesEnabled = p.Configured;
            _byokSuppress = false;
        }

        private async Task SetByokScopeAsync(string surface, bool on)
        {
            var p = SelectedProvider?.Model;
            // Scopes are sent only for a provider with a saved key; otherwise the checkbox change
            // stays local.
            if (p == null || !p.Configured) return;
            var r = await _torvavo.RunAsync(new[] { "byok", "scopes", p.Id, "--" + surface + "=" + (on ? "on" : "off") });
            var ok = r.Ok && Json.Parse<OpResult>(r.StdOut)?.Ok == true;
            if (!ok)
                LogText = "לא ניתן לעדכן את ההגדרה כעת.";
            // Reloading the account redraws the checkboxes from what the client stored, which
            // undoes a failed change.
            await RefreshAccountAsync();
        }

        private Task OnSaveKeyAsync() => RunBusyAsync("מאמת ושומר את המפתח", () => OnSaveKeyCoreAsync());

        private async Task OnSaveKeyCoreAsync()
        {
            var p = SelectedProvider?.Model;
            if (p == null) return;
            var key = (KeyText ?? "").Trim();
            // An empty or whitespace key is refused before any call.
            if (key.Length == 0) { LogText = "הדבק מפתח API."; return; }

            // The key goes to the client on stdin, not on the command line.
            var res = Json.Parse<OpResult>((await _torvavo.RunAsync(new[] { "byok", "set", p.Id }, key)).StdOut);
            // Each known error code from the client gets its own message; anything else, including
            // unparsable output, gets a generic one.
            if (res != null && res.Ok)
            {
                LogText = "המפתח של " + p.Label + " נשמר ✓";
                KeyText = "";
            }
            else if (res != null && res.Error == "invalid_key") LogText = "מפתח לא תקין.";
            else if (res != null && res.Error == "unsupported_provider") LogText = "ספק לא נתמך.";
            else if (res != null && res.Error == "not_eligible") LogText = "החשבון אינו זכאי למפתח אישי.";
            else if (res != null && res.Error == "cooldown") LogText = "נסה שוב בעוד רגע.";
            else if (res != null && res.Error == "validation_unavailable") LogText = "אימות לא זמין כעת, נסה שוב.";
            else LogText = "לא ניתן לשמור את המפתח כעת.";
            await RefreshAccountAsync();
        }

        /// <summary>
        /// The confirmation comes before the overlay, so a No never shows the overlay.
        /// </summary>
        private async Task OnRemoveKeyAsync()
        {
            var p = SelectedProvider?.Model;
            if (p == null) return;
            if (MessageBox.Show("להסיר את המפתח של " + p.Label + "? הבקשות יחזרו להשתמש במכסת TORVAVO.", "הסרת מפתח",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            await RunBusyAsync("מסיר את המפתח", async () =>
            {
                var r = await _torvavo.RunAsync(new[] { "byok", "remove", p.Id });
                var ok = r.Ok && Json.Parse<OpResult>(r.StdOut)?.Ok == true;
                LogText = ok ? "המפתח הוסר ✓" : "לא ניתן להסיר את המפתח כעת.";
                await RefreshAccountAsync();
            });
        }

        // --- Pay as you go ---------------------------------------------------
        private async Task OnPaygAsync()
        {
            // An ineligible account is sent to the account page to upgrade instead.
            if (!_paygEligible) { OpenUrl(Urls().account); return; }
            // Turning pay-as-you-go off needs no confirmation and does not check the command's
            // result.
            if (_paygEnabled)
            {
                await RunBusyAsync("מכבה תשלום לפי שימוש", async () =>
                {
                    await _torvavo.RunAsync(new[] { "payg", "disable" });
                    LogText = "תשלום לפי שימוש כובה.";
                    await RefreshAccountAsync();
                });
                return;
            }
            // Turning it on first asks for consent to automatic charges up to the monthly cap, and
            // --consent is sent only after a Yes.
            if (MessageBox.Show("הפעלת תשלום לפי שימוש מאשרת חיוב אוטומטי של אמצעי התשלום השמור כאשר המכסה היומית נגמרת, עד התקרה החודשית.\n\nלהמשיך?",
                    "תשלום לפי שימוש", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            await RunBusyAsync("מפעיל תשלום לפי שימוש", async () =>
            {
                // A "no_token" status means there is no saved payment method, so the subscriptions
                // page opens for adding one.
                var res = Json.Parse<Payg>((await _torvavo.RunAsync(new[] { "payg", "enable", "--consent" })).StdOut);
                if (res != null && res.Status == "enabled")
                    LogText = "תשלום לפי שימוש הופעל ✓";
                else if (res != null && res.Status == "no_token")
                {
                    LogText = "אין אמצעי תשלום שמור — הוסף בפורטל.";
                    OpenUrl(Urls().subscriptions);
                }
                else
                    LogText = "לא ניתן להפעיל תשלום לפי שימוש כעת.";
                await RefreshAccountAsync();
            });
        }

        private async Task OnSaveCapAsync()
        {
            // The text is parsed with the current culture; a negative or unparsable value is
            // refused before any call.
            if (!double.TryParse((CapText ?? "").Trim(), out var val) || val < 0)
            {
                LogText = "תקרה לא תקינה — הזן מספר (₪).";
                return;
            }
            await RunBusyAsync("מעדכן תקרה חודשית", async () =>
            {
                // The cap is sent rounded to a whole number, so 149.6 is sent as 150.
                var res = Json.Parse<Payg>((await _torvavo.RunAsync(new[] { "payg", "cap", string.Format("{0:0}", val) })).StdOut);
                LogText = res != null && res.Status == "cap_set" ? "התקרה החודשית עודכנה ✓" : "לא ניתן לעדכן את התקרה כעת.";
                await RefreshAccountAsync();
            });
        }

        // --- Primary action: install / connect -------------------------------
        private async Task OnPrimaryAsync()
        {
            // During sign-in the primary button is Cancel, so a click stops the flow.
            if (_flowMode == "connect") { StopConnect("ההתחברות בוטלה."); return; }
            // During an install the click is ignored; PrimaryEnabled is also false then.
            if (_flowMode != "") return;
            // Any other primary action value does nothing.
            switch (_primary)
            {
                case PrimaryAction.Recheck:
                    LogText = "בודק…";
                    await RefreshStateAsync();
                    break;
                case PrimaryAction.Install:
                    StartInstall();
                    break;
                case PrimaryAction.Connect:
                    StartConnect();
                    break;
                case PrimaryAction.Logout:
                    await LogoutAsync();
                    break;
            }
        }

        private void StartInstall()
        {
            // The install log is emptied first so the progress view does not show an earlier run.
            try { File.WriteAllText(InstallLogPath, ""); } catch { }
            ProgressText = "";
            ProgressVisible = true;
            try { _installProc = _torvavo.Start(new[] { "install" }, true); }
            catch
            {
                ProgressVisible = false;
                LogText = "לא ניתן להפעיל את ההתקנה. נסה שוב.";
                return;
            }
            // The flow state is set only after Start succeeds, so a failed start leaves the window
            // idle.
            _flowMode = "install";
            _ticks = 0;
            PrimaryEnabled = false;
            PrimaryText = "מתקין…";
            DetailText = "";
            LogText = "מתקין Node.js ו-Claude Code — מציג התקדמות:";
            // Each poll tick reads the install log and a doctor report until the install is judged
            // done, failed or too slow.
            _pollTimer.Start();
        }

        private void StartConnect()
        {
            // The environment flag chooses the account system the browser sign-in uses.
            try { _connectProc = _torvavo.Start(new[] { "activate", "--env", _env }, true); }
            catch
            {
                LogText = "לא ניתן להפעיל את ההתחברות. נסה שוב.";
                return;
            }
            _flowMode = "connect";
            _ticks = 0;
            // The primary button stays enabled as a cancel button, in a muted colour until the
            // flow ends.
            PrimaryEnabled = true;
            PrimaryText = "ביטול";
            PrimaryBrush = Palette.Muted;
            var envName = _env == "dev" ? "פיתוח" : "ייצור";
            LogText = "פותח דפדפן להתחברות (" + envName + ")… השלם בדפדפן, או לחץ ביטול.";
            _pollTimer.Start();
        }

        // --- Apps: install, update, open -------------------------------------
        private void OpenAppPage(ToolRowVm row)
        {
            // The selected row drives the app view; app status loads in the background.
            SelectedTool = row;
            CurrentView = "app";
            // Update checks are asked for only on the two Code app pages.
            _ = RefreshAppsAsync(row.AppId == "claude-code" || row.AppId == "claude-code-vscode");
        }

        public async Task RefreshAppsAsync(bool checkUpdates)
        {
            // --check-updates is added only when asked, since it makes the status call slower.
            var args = checkUpdates ? new[] { "app", "status", "--check-updates", "--json" } : new[] { "app", "status", "--json" };
            var r = await _torvavo.RunAsync(args);
            ApplyApps(r.Ok ? Json.Parse<AppStatusReport>(r.StdOut) : null);
        }

        public void ApplyApps(AppStatusReport rep)
        {
            // A missing report, or a call before the rows exist, changes nothing.
            if (rep?.Apps == null || _rowClaude == null) return;
            foreach (var app in rep.Apps)
            {
                // Every row with a matching AppId is updated, so one app entry can fill two rows.
                foreach (var row in new[] { _rowClaude, _rowVSCode, _rowClaudeSub, _rowDesktop, _rowDesign, _rowOffice, _rowCursor }.Where(x => x.AppId == app.Id))
                    row.ApplyApp(app.Installed, app.Version, app.Latest, app.UpdateAvailable, app.CanInstall, app.InstallNote, app.CanOpen);
            }
        }

        private void StartAppInstall(ToolRowVm row, string verb)
        {
            // A row already installing ignores further clicks, but other rows may install at the
            // same time.
            if (row.InstallBusy) return;
            ITorvavoProcess proc;
            try { proc = _torvavo.Start(new[] { "app", verb, row.AppId, "--progress" }, true); }
            catch
            {
                row.InstallMessage = "לא ניתן להתחיל את ההתקנה. נסו שוב.";
                return;
            }
            row.InstallBusy = true;
            row.InstallPercent = 0;
            row.InstallMessage = "מתחבר דרך הממסר המאובטח…";

            // Each install gets its own 500 ms timer that captures the row and the process, so
            // several installs can run side by side.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += async (s, e) =>
            {
                // The same progress parser as the Desktop download reads the app's stderr.
                var (percent, determinate, bytes, _) = ParseDownloadProgress(proc.StdErr);
                if (bytes >= 0)
                {
                    // Without a total the percent stays 0 and the message shows megabytes instead.
                    row.InstallPercent = determinate ? percent : 0;
                    row.InstallMessage = determinate
                        ? string.Format("מוריד את {0}… {1:0}%", row.Name, percent)
                        : string.Format("מוריד את {0}… {1:0} מ״ב", row.Name, bytes / (1024.0 * 1024.0));
                }
                // While the process runs, the tick only updates progress.
                if (!proc.HasExited) return;

                // The timer stops before the awaits below so a later tick cannot finish the same
                // install twice.
                timer.Stop();
                row.InstallBusy = false;
                // On success the message depends on the app: the Desktop installer window opens,
                // and the VS Code extension needs a window reload.
                if (proc.ExitCode == 0)
                {
                    row.InstallPercent = 100;
                    row.InstallMessage = row.AppId == "claude-desktop"
                        ? "ההורדה הושלמה — חלון ההתקנה של Claude Desktop נפתח."
                        : row.AppId == "claude-code-vscode"
                            ? row.Name + " הותקן ✓ — בחלון VS Code פתוח בוחרים \"Reload Window\" כדי לטעון אותו."
                            : row.Name + " הותקן ✓";
                }
                else
                {
                    var reason = LastMeaningfulLine(proc.StdErr);
                    row.InstallMessage = string.IsNullOrEmpty(reason) ? "ההתקנה נכשלה. נסו שוב." : reason;
                }
                // App status and the main state are both refreshed so the row's install and
                // protection states update.
                await RefreshAppsAsync(false);
                await RefreshStateAsync();
            };
            timer.Start();
        }

        /// <summary>
        /// Async void because the command lambda ignores its return; the outcome is shown on the
        /// row's install message.
        /// </summary>
        private async void OpenAppAsync(ToolRowVm row)
        {
            var r = await _torvavo.RunAsync(new[] { "app", "open", row.AppId });
            if (r.Ok) { row.InstallMessage = ""; return; }
            var reason = LastMeaningfulLine(r.StdErr);
            // The reason is the last meaningful stderr line; with none, a generic message naming
            // the app is shown.
            row.InstallMessage = reason.Length > 0 ? reason : "לא ניתן לפתוח את " + row.Name;
        }

        // --- Sign-in link ----------------------------------------------------
        private void CopyLoginUrl()
        {
            // With no link there is nothing to copy.
            if (!LoginUrlVisible) return;
            try
            {
                // Clipboard access can fail when another program holds the clipboard, so the
                // failure text asks the user to copy by hand.
                Clipboard.SetText(LoginUrl);
                LoginUrlCopyText = "הועתק ✓";
            }
            catch
            {
                LoginUrlCopyText = "ההעתקה נכשלה — סמנו את הקישור והעתיקו";
            }
        }

        /// <summary>The sign-in link the client prints on stderr, if any.</summary>
        public static string LoginUrlFrom(string stderr)
        {
            // Returns the first line carrying the prefix whose link starts with http or https;
            // other schemes are ignored and the search goes on.
            if (string.IsNullOrEmpty(stderr)) return "";
            foreach (var raw in stderr.Split('\n'))
            {
                var line = raw.Trim();
                // Ordinal comparison matches the prefix exactly as the client writes it.
                if (!line.StartsWith(LoginUrlPrefix, StringComparison.Ordinal)) continue;
                var url = line.Substring(LoginUrlPrefix.Length).Trim();
                if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    return url;
            }
            return "";
        }

        private void KillConnectProc()
        {
            // Kill errors are ignored, and the handle is cleared either way.
            try { _connectProc?.Kill(); } catch { }
            _connectProc = null;
        }

        /// <summary>
        /// Used for cancel, failure and timeout; unlike a successful sign-in, it refreshes in the
        /// background and writes the message afterwards.
        /// </summary>
        private void StopConnect(string message)
        {
            _pollTimer.Stop();
            _flowMode = "";
            LoginUrl = "";
            LoginUrlCopyText = "העתקה";
            KillConnectProc();
            PrimaryBrush = Palette.Teal;
            // The refresh is not awaited, so the message below appears at once.
            _ = RefreshStateAsync();
            if (!string.IsNullOrEmpty(message))
                LogText = message;
        }

        // --- Flow polling ----------------------------------------------------
        private async void PollTick() => await PollOnceAsync();

        public async Task PollOnceAsync()
        {
            // The tick counter advances even when the tick is skipped below, so timeouts count
            // real time rather than completed polls.
            _ticks++;
            // A tick is skipped while a refresh or an earlier tick is running, so the poll never
            // races RefreshStateAsync.
            if (_refreshGuard || _tickBusy) return;
            _tickBusy = true;
            try
            {
                var r = await _torvavo.RunAsync(new[] { "doctor", "--json" });
                var d = r.Ok ? Json.Parse<DoctorReport>(r.StdOut) : null;
                await TimerTickAsync(d);
            }
            finally { _tickBusy = false; }
        }

        private async Task TimerTickAsync(DoctorReport d)
        {
            if (_flowMode == "connect")
            {
                // The sign-in link is read from stderr until one is found, then kept.
                if (!LoginUrlVisible && _connectProc != null)
                    LoginUrl = LoginUrlFrom(_connectProc.StdErr);
                bool exited = _connectProc != null && _connectProc.HasExited;
                int exitCode = _connectProc != null ? _connectProc.ExitCode : 0;
                // ConnectFlow.Decide judges the tick from the report, the process exit and the
                // tick count; any result not handled below keeps the flow running.
                switch (ConnectFlow.Decide(d, exited, exitCode, _ticks))
                {
                    case ConnectTick.Connected:
                        _pollTimer.Stop();
                        _flowMode = "";
                        KillConnectProc();
                        PrimaryBrush = Palette.Teal;
                        LoginUrl = "";
                        LoginUrlCopyText = "העתקה";
                        // A successful sign-in also clears the failed-reconnect flag and any
                        // leftover logout retry.
                        _reconnectDidNotHelp = false;
                        LogoutRetryVisible = false;
                        LogText = "התחברת! ✓ כעת אפשר להפעיל את ההגנה.";
                        await RefreshStateAsync();
                        break;
                    case ConnectTick.StillExpired:
                        _pollTimer.Stop();
                        _flowMode = "";
                        KillConnectProc();
                        PrimaryBrush = Palette.Teal;
                        // The flag makes StateMapper offer the full reset instead of another
                        // sign-in.
                        _reconnectDidNotHelp = true;
                        await RefreshStateAsync();
                        // The message is written after the refresh so the render cannot overwrite
                        // it.
                        LogText = "ההתחברות מחדש לא עזרה — השרת עדיין דוחה את החיבור. בחר \"התנתקות ואיפוס\" כדי להתחיל מההתחלה.";
                        break;
                    case ConnectTick.Failed:
                        // The error line is read before StopConnect, which kills the process and
                        // clears _connectProc.
                        var err = LastLine(_connectProc.StdErr);
                        StopConnect("ההתחברות נכשלה — נסה שוב.");
                        if (!string.IsNullOrEmpty(err))
                        {
                            DetailText = err;
                            DetailBrush = Palette.Red;
                        }
                        break;
                    case ConnectTick.TimedOut:
                        StopConnect("תם הזמן. נסה שוב.");
                        break;
                }
                return;
            }

            // The install flow shows the growing log and ends on the first of: both components
            // reported working, the process exited, or the time limit.
            if (_flowMode == "install")
            {
                var log = "";
                // The log is re-read on every tick; read errors are ignored and the previous text
                // stays.
                try { if (File.Exists(InstallLogPath)) log = File.ReadAllText(InstallLogPath); } catch { }
                if (!string.IsNullOrEmpty(log) && log != ProgressText)
                    ProgressText = log;

                bool exited = _installProc != null && _installProc.HasExited;
                // Success is judged from the doctor report, not the exit code, so an install
                // counts as done once both components check as working.
                if (d != null && d.Node != null && d.Node.Ok && d.Claude != null && d.Claude.Ok)
                {
                    _pollTimer.Stop();
                    _flowMode = "";
                    ProgressVisible = false;
                    await RefreshStateAsync();
                    LogText = "ההתקנה הושלמה ✓";
                }
                else if (exited)
                {
                    _pollTimer.Stop();
                    _flowMode = "";
                    ProgressVisible = false;
                    // The last log line starting with the error prefix becomes the red detail
                    // text.
                    var reason = log.Split('\n').Reverse().FirstOrDefault(l => l.TrimStart().StartsWith("שגיאה:"));
                    await RefreshStateAsync();
                    if (!string.IsNullOrEmpty(reason))
                    {
                        DetailText = reason.Trim();
                        DetailBrush = Palette.Red;
                    }
                    LogText = "ההתקנה נכשלה — לחץ \"שמור לוגים\" ושלח לתמיכה";
                }
                else if (_ticks >= 200)
                {
                    // Reached after 200 ticks of 2.5 seconds, about 500 seconds, while the
                    // installer is still running.
                    _pollTimer.Stop();
                    _flowMode = "";
                    ProgressVisible = false;
                    await RefreshStateAsync();
                    LogText = "ההתקנה ארכה זמן רב. בדוק את החיבור.";
                }
            }
        }

        // --- Disconnect ------------------------------------------------------
        private Task OnDisconnectAsync() => RunBusyAsync("מנתק ומבטל את המפתח", () => OnDisconnectCoreAsync());

        private async Task OnDisconnectCoreAsync()
        {
            DisconnectEnabled = false;
            // In subscription mode both disconnect and disable run, and success needs both;
            // otherwise only disable runs.
            if (_useSubscription)
            {
                LogText = "מנתק סינון ומבטל מפתח…";
                var dr = await _torvavo.RunAsync(new[] { "disconnect" });
                var r = await _torvavo.RunAsync(new[] { "disable" });
                LogText = dr.Ok && r.Ok ? "התנתקת — המפתח בוטל, הסינון הוסר." : "הניתוק לא הושלם — ייתכן שהמפתח או הסינון עדיין פעילים. נסה שוב.";
            }
            else
            {
                LogText = "מנתק ומבטל את המפתח…";
                var r = await _torvavo.RunAsync(new[] { "disable" });
                LogText = r.Ok ? "התנתקת — המפתח בוטל וכל סשני Claude נחסמו." : "הניתוק לא הושלם — ייתכן שהמפתח עדיין פעיל. נסה שוב.";
            }
            // The refresh redraws the header and re-enables the disconnect button.
            await RefreshStateAsync();
        }

        // --- Community mode --------------------------------------------------
        private async Task SetModeAsync(bool community)
        {
            // The mode command's result is not checked; the local state switches regardless.
            await _torvavo.RunAsync(new[] { "mode", community ? "community" : "regular" });
            _community = community;
            IsCommunity = community;
            UpdateFooter();
            if (_uiReady)
                await RefreshStateAsync();
        }

        private async Task AutoDetectCommunityAsync()
        {
            // A chat link on the community host turns community mode on; any other non-empty link
            // turns it off; an empty link leaves it alone.
            if (_chatUrl.Contains("community.example") && !_community)
                await SetModeAsync(true);
            else if (!string.IsNullOrEmpty(_chatUrl) && !_chatUrl.Contains("community.example") && _community)
                await SetModeAsync(false);
        }

        private async Task SyncModeToggleAsync()
        {
            var r = await _torvavo.RunAsync(new[] { "mode" });
            var m = r.Ok ? Json.Parse<ModeStatus>(r.StdOut) : null;
            // A failed or unparsable read means regular mode.
            _community = m != null && m.Community;
            IsCommunity = _community;
        }

        // --- Developer bypass ------------------------------------------------
        private async Task SyncBypassButtonAsync()
        {
            // The button wording follows the client's bypass status, and a failed read shows it as
            // not bypassed.
            var r = await _torvavo.RunAsync(new[] { "bypass", "status" });
            var s = r.Ok ? Json.Parse<BypassStatus>(r.StdOut) : null;
            if (s != null && s.Bypassed)
            {
                BypassText = "החזר סינון (מצב עקיפה פעיל)";
                BypassBrush = Palette.Teal;
            }
            else
            {
                BypassText = "כבה סינון (מפתחים)";
                BypassBrush = Palette.Red;
            }
        }

        private Task OnBypassAsync() => RunBusyAsync("מחליף מצב עקיפה", () => OnBypassCoreAsync());

        private async Task OnBypassCoreAsync()
        {
            // The status is read fresh before each toggle, so the button always flips the real
            // state rather than its own label.
            var r = await _torvavo.RunAsync(new[] { "bypass", "status" });
            var s = r.Ok ? Json.Parse<BypassStatus>(r.StdOut) : null;
            if (s != null && s.Bypassed)
            {
                var off = await _torvavo.RunAsync(new[] { "bypass", "off" });
                LogText = off.Ok ? "הסינון הוחזר." : "לא הצלחנו להחזיר את הסינון — נסה שוב.";
            }
            else
            {
                var on = await _torvavo.RunAsync(new[] { "bypass", "on" });
                LogText = on.Ok ? "מצב עקיפה (dev): הסינון כבוי, התעבורה ישירה ולא מסוננת." : "לא הצלחנו להיכנס למצב עקיפה — נסה שוב.";
            }
            await SyncBypassButtonAsync();
            await RefreshStateAsync();
        }

        private void OnLogoClick()
        {
            _logoClicks++;
            // The seventh click reveals the tools, and a count past seven while they are shown
            // does nothing.
            if (_logoClicks >= 7 && !DevVisible)
            {
                _logoClicks = 0;
                // Without the channel-change capability the tools stay hidden and the counter
                // starts over.
                if (!MayChangeChannel)
                {
                    LogText = "כלי הפיתוח אינם מאושרים לחשבון שלך.";
                    return;
                }
                DevVisible = true;
                LogText = "כלי הפיתוח מוצגים.";
                // The bypass button is synced in the background so it shows the real state.
                _ = SyncBypassButtonAsync();
            }
        }

        // --- Updates ---------------------------------------------------------
        private async Task CheckUpdateAsync()
        {
            // Startup check: only an available update is shown, and failures stay silent.
            var r = await _torvavo.RunAsync(new[] { "check-update", "--json" });
            var u = r.Ok ? Json.Parse<UpdateInfo>(r.StdOut) : null;
            if (u != null && u.Available)
            {
                UpdateText = "עדכון זמין: " + u.Latest;
                UpdateVisible = true;
            }
        }

        private async Task ManualCheckUpdateAsync()
        {
            LogText = "בודק עדכונים…";
            var r = await _torvavo.RunAsync(new[] { "check-update", "--json" });
            var u = r.Ok ? Json.Parse<UpdateInfo>(r.StdOut) : null;
            // An unparsable answer is a failure; an error field without an update means the check
            // could not reach the server.
            if (u == null) { LogText = "בדיקת עדכון נכשלה"; return; }
            if (u.Available)
            {
                UpdateText = "עדכון זמין: " + u.Latest;
                UpdateVisible = true;
                LogText = "עדכון זמין: " + u.Latest;
            }
            else if (!string.IsNullOrEmpty(u.Error))
                LogText = "בדיקת עדכון נכשלה — בדוק חיבור";
            else
                LogText = "מותקנת הגרסה העדכנית (" + u.Current + ") ✓";
        }

        private Task OnUpdateAsync() => RunBusyAsync("מוריד ומתקין עדכון", () => OnUpdateCoreAsync(),
            "מורידים את כל רכיבי TORVAVO Desktop ומחליפים אותם. אין לסגור את החלון.");

        private async Task OnUpdateCoreAsync()
        {
            UpdateText = "מעדכן…";
            // On success the window asks to be relaunched through RelaunchRequested; a failure
            // leaves the update prompt visible.
            if ((await _torvavo.RunAsync(new[] { "update" })).Ok)
            {
                UpdateVisible = false;
                LogText = "עודכן — מפעיל מחדש…";
                RelaunchRequested?.Invoke();
            }
            else
            {
                UpdateText = "העדכון נכשל";
                LogText = "העדכון נכשל — נסו שוב. אם התקלה נמשכת, בדקו את החיבור לרשת.";
            }
        }

        // --- Support: traffic trace and logs ---------------------------------
        private bool _tracing;
        /// <summary>
        /// The same button starts and ends a trace, so its text follows _tracing.
        /// </summary>
        public string TraceButtonText => _tracing ? "סיים בדיקה ושמור" : "בדיקת תעבורה";

        private async Task OnTraceAsync()
        {
            if (!_tracing)
            {
                // The first click only starts tracing; the report is taken on the second.
                await _torvavo.RunAsync(new[] { "trace", "start" });
                _tracing = true;
                Raise(nameof(TraceButtonText));
                LogText = "המעקב פועל — שחזר עכשיו את הבעיה (למשל שלח הודעה ב-Claude Desktop), ואז לחץ \"סיים בדיקה ושמור\".";
                return;
            }
            LogText = "אוסף את נתיב התעבורה…";
            // The report is read before the trace is stopped.
            var r = await _torvavo.RunAsync(new[] { "trace", "report" });
            await _torvavo.RunAsync(new[] { "trace", "stop" });
            _tracing = false;
            Raise(nameof(TraceButtonText));

            var text = r.StdOut;
            if (string.IsNullOrWhiteSpace(text))
                text = "(לא נרשמו קריאות)";
            // The trace goes to a fixed file name on the desktop, replacing an earlier one.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "telvalor-trace.txt");
            bool saved = false, copied = false;
            // UTF8Encoding(true) writes a byte order mark, which helps editors detect the
            // encoding; saving and copying are tried separately so either one can succeed.
            try { File.WriteAllText(path, text, new UTF8Encoding(true)); saved = true; } catch { }
            try { Clipboard.SetText(text); copied = true; } catch { }
            if (saved)
            {
                LogText = "בדיקת התעבורה נשמרה לשולחן העבודה (telvalor-trace.txt) והועתקה ללוח — שלח לתמיכה.";
                // After saving, the file is selected in Explorer.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            }
            else if (copied)
                LogText = "בדיקת התעבורה הועתקה ללוח — הדבק בהודעה לתמיכה.";
            else
                LogText = "לא ניתן לאסוף את בדיקת התעבורה.";
        }

        private async Task OnSaveLogsAsync()
        {
            LogText = "אוסף לוגים…";
            var text = (await _torvavo.RunAsync(new[] { "logs" })).StdOut;
            // An empty output is replaced by a placeholder so the file is never empty.
            if (string.IsNullOrWhiteSpace(text))
                text = "(no diagnostics output)";
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "telvalor-logs.txt");
            bool saved = false, copied = false;
            try { File.WriteAllText(path, text, new UTF8Encoding(true)); saved = true; } catch { }
            try { Clipboard.SetText(text); copied = true; } catch { }
            if (saved)
            {
                LogText = "לוגים נשמרו לשולחן העבודה (telvalor-logs.txt) — שלח אותם לתמיכה";
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            }
            else if (copied)
                LogText = "הלוגים הועתקו ללוח — הדבק בהודעה לתמיכה";
            else
                LogText = "לא ניתן לאסוף לוגים";
        }

        /// <summary>
        /// Logs are saved and copied before the mail opens, since a mailto link cannot attach a
        /// file.
        /// </summary>
        private async Task OnHelpSupportAsync()
        {
            if (MessageBox.Show("לפתיחת פנייה לתמיכה ניצור קובץ לוגים (יישמר בשולחן העבודה) ונפתח הודעת אימייל ל-support@portal.example. להמשיך?",
                    "עזרה ותמיכה", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            LogText = "אוסף לוגים…";
            var text = (await _torvavo.RunAsync(new[] { "logs" })).StdOut;
            if (string.IsNullOrWhiteSpace(text))
                text = "(no diagnostics output)";
            bool saved = false;
            try
            {
                File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "telvalor-logs.txt"), text, new UTF8Encoding(true));
                saved = true;
            }
            catch { }
            // A clipboard failure is ignored here; the file on the desktop is the main copy.
            try { Clipboard.SetText(text); } catch { }

            // Subject and body are escaped so spaces, line breaks and non-Latin text survive in
            // the mailto link.
            var subject = Uri.EscapeDataString("פנייה לתמיכה — TORVAVO Desktop");
            var body = Uri.EscapeDataString("שלום,\n\nאשמח לעזרה. תיאור הבעיה:\n\n\n---\nקובץ הלוגים (telvalor-logs.txt) נשמר בשולחן העבודה והועתק ללוח — נא לצרף אותו להודעה.");
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@portal.example?subject=" + subject + "&body=" + body) { UseShellExecute = true });
            }
            catch { }
            LogText = saved ? "נפתחה הודעת אימייל לתמיכה — צרף את קובץ הלוגים מהשולחן." : "נפתחה הודעת אימייל לתמיכה.";
        }

        /// <summary>
        /// Only the sign-in process is killed on close; other child processes are left running.
        /// </summary>
        public void OnClosing() => KillConnectProc();

        // --- Footer and links ------------------------------------------------
        public string EstateText => _community ? "קהילה" : _beta ? "גרסת בטא" : "מחובר";

        /// <summary>
        /// The footer names the community or regular host and adds the version when known.
        /// </summary>
        private void UpdateFooter()
        {
            var host = _community ? "community.example" : "portal.example";
            // An empty version or the "dev" version is left out of the footer.
            bool showVersion = !string.IsNullOrEmpty(_version) && _version != "dev";
            FooterText = showVersion ? "TORVAVO Desktop " + _version + " · " + host : "TORVAVO Desktop · " + host;
            Raise(nameof(EstateText));
        }

        /// <summary>
        /// Returns the account page, subscriptions page and chat links for the environment and
        /// mode; dev uses separate hosts.
        /// </summary>
        private (string account, string subscriptions, string chat) Urls()
        {
            if (_env == "dev")
            {
                var devAccount = _community ? "https://my-dev.community.example" : "https://account-dev.portal.example";
                var devChat = _community ? "https://chat-dev.community.example" : "https://chat-dev.portal.example";
                return (devAccount + "/my", devAccount + "/my/subscriptions", devChat);
            }
            var account = _community ? "https://my.community.example" : "https://account.portal.example";
            var chat = _community ? "https://community.example" : "https://portal.example";
            return (account + "/my", account + "/my/subscriptions", chat);
        }

        /// <summary>
        /// Opening goes through the shell, and failures are ignored.
        /// </summary>
        private static void OpenUrl(string u)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Returns the last non-empty line that is not the sign-in link line, used as the detail
        /// for a failed sign-in.
        /// </summary>
        private static string LastLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Split('\n').Select(x => x.Trim())
                    .LastOrDefault(x => x.Length > 0 && !x.StartsWith(LoginUrlPrefix, StringComparison.Ordinal)) ?? "";
        }

        /// <summary>
        /// A fixed file in the temp folder: StartInstall empties it and the install poll reads it
        /// on each tick.
        /// </summary>
        private static string InstallLogPath => Path.Combine(Path.GetTempPath(), "telvalor-install.log");
    }
}
