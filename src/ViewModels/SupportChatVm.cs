/*
 * Keeps the support chat in step with torvavo commands. Each poll asks for rows after the last
 * sequence number seen, folds them into Items, and updates presence, writing rights and the ended
 * state. Choosing, approving, declining, sending, renewing and ending each run one command, and
 * most then poll again so the list shows the result. _last and _session carry the position between
 * polls. A change of session clears the list and replays it from zero, and events tell the host to
 * come forward, close, relaunch, or show a screen note or picture.
 */
using TelvaLor.Ui.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TelvaLor.Ui.ViewModels
{
    /// <summary>
    /// Drives the support chat by running torvavo commands and folding their JSON into Items.
    /// </summary>
    public class SupportChatVm : ObservableObject
    {
        private readonly ITorvavoClient _torvavo;
        /// <summary>
        /// Highest row Seq applied so far. It is sent as --after, so each poll returns only newer
        /// rows.
        /// </summary>
        private int _last;
        /// <summary>
        /// Prevents overlapping polls. A call made while a poll is running returns the current
        /// IsOpen without running a command.
        /// </summary>
        private bool _polling;

        public event Action Attention;
        public event Action Ended;
        public event Action RelaunchRequested;
        public event Action<string> ScreenRequested;
        public event Action<string> PictureRequested;

        public ObservableCollection<SupportChatItemVm> Items { get; } =
            new ObservableCollection<SupportChatItemVm>();
        /// <summary>
        /// Session id from the last page that carried one. It stays "" until the first such page.
        /// </summary>
        private string _session = "";

        private string _draft = "";
        public string Draft
        {
            get => _draft;
            // Re-evaluates SendCommand, whose predicate requires text that is not just whitespace.
            set { if (Set(ref _draft, value ?? "")) (SendCommand as RelayCommand)?.RaiseCanExecuteChanged(); }
        }

        private string _status = "";
        public string Status { get => _status; set => Set(ref _status, value ?? ""); }

        private bool _open = true;
        public bool IsOpen { get => _open; private set { if (Set(ref _open, value)) Raise("IsOver"); } }
        public bool IsOver => !_open;

        private bool _canWrite;
        public bool CanWrite { get => _canWrite; private set => Set(ref _canWrite, value); }
        private bool _writeOnce;
        public bool WriteOnce { get => _writeOnce; private set { if (Set(ref _writeOnce, value)) { Raise("DraftHint"); Raise("DraftMax"); } } }
        public string DraftHint => _writeOnce ? WriteOnceHint : WriteHint;
        /// <summary>
        /// A one-time message is capped at OnceMax (500) characters. Otherwise the cap is 4000.
        /// </summary>
        public int DraftMax => _writeOnce ? OnceMax : 4000;

        private string _presence = "";
        public string PresenceText
        {
            get => _presence;
            private set { if (Set(ref _presence, value ?? "")) Raise("HasPresence"); }
        }
        public bool HasPresence => _presence != "";

        public const string OnlineText   = "נציג התמיכה מחובר";
        public const string WorkingText  = "הסוכן עובד כעת";
        public const string YourTurnText = "ממתינים לתשובה שלך";
        public const string HumanText    = "ממתינים לתשובה מצוות התמיכה האנושי. התשובה תופיע כאן.";
        public const string AwayText =
            "נציג התמיכה לא מחובר כרגע. התשובות שלך נשמרות, והוא יראה אותן כשיחזור.";
        public const string WriteHint = "כתבו הודעה לתמיכה…";
        public const string WriteOnceHint = "אפשר לכתוב כאן הודעה קצרה אחת…";
        public const int OnceMax = 500;

        private bool _online;
        public bool SupportOnline { get => _online; private set => Set(ref _online, value); }
        private string _stage = "";
        public string Stage { get => _stage; private set => Set(ref _stage, value ?? ""); }

        /// <summary>
        /// The stages "human" and "you" take precedence over support presence. Example: support
        /// "away" with stage "you" gives Stage "you" and the your-turn text. Support "online" with
        /// stage "" gives Stage "working" with the online text, and with stage "working" it gives
        /// the working text. Any other combination clears both.
        /// </summary>
        private void ShowTurn(string support, string stage)
        {
            SupportOnline = (support == "online");
            if (stage == "human")             { Stage = "human"; PresenceText = HumanText; }
            else if (stage == "you")          { Stage = "you";   PresenceText = YourTurnText; }
            else if (support == "away")       { Stage = "away";  PresenceText = AwayText; }
            else if (support == "online")     { Stage = "working"; PresenceText = (stage == "working"
                                                 ? WorkingText : OnlineText); }
            else                              { Stage = "";      PresenceText = ""; }
        }

        /// <summary>
        /// By "support" picks one of two texts depending on Resolved. By "customer" has its own
        /// text. Any other By, including null, gets the inactivity text.
        /// </summary>
        private static string HowItEnded(SupportChatClosed c)
        {
            switch (c.By)
            {
                case "support":
                    return c.Resolved
                        ? "התמיכה סגרה את השיחה: הבעיה טופלה. אם היא חוזרת, אפשר לחדש את השיחה."
                        : "התמיכה סגרה את השיחה. אם צריך עוד עזרה, אפשר לחדש אותה.";
                case "customer":
                    return "סיימת את השיחה. אפשר לחדש אותה.";
                default:
                    return "השיחה הסתיימה כי לא הייתה בה פעילות. אפשר לחדש אותה.";
            }
        }

        private string _endedText = "";
        public string EndedText { get => _endedText; private set => Set(ref _endedText, value ?? ""); }
        private bool _canRenew;
        public bool CanRenew { get => _canRenew; private set => Set(ref _canRenew, value); }
        public ICommand SendCommand { get; }
        public ICommand EndCommand { get; }
        public ICommand RenewCommand { get; }
        public ICommand CloseCommand { get; }

        public SupportChatVm(ITorvavoClient torvavo)
        {
            _torvavo = torvavo;
            // Send is enabled only while Draft has non-blank text. Close only raises Ended and
            // runs no command, unlike End.
            SendCommand = new RelayCommand(
                async _ => await SendAsync(), _ => !string.IsNullOrWhiteSpace(Draft));
            EndCommand = new RelayCommand(async _ => await EndAsync());
            RenewCommand = new RelayCommand(async _ => await RenewAsync());
            CloseCommand = new RelayCommand(_ => Ended?.Invoke());
        }

        // One round trip: pick up new rows, remember where we are. A command
        // that fails leaves the chat in its place.
        public async Task<bool> PollAsync()
        {
            // The result is false only when a page reports the chat closed without close details.
            // A failed command and a closed page with details both return true.
            if (_polling) return IsOpen;
            _polling = true;
            try
            {
                TorvavoResult r = await _torvavo.RunAsync(new[] { "support-chat", "poll", "--after", _last.ToString() });
                SupportChatPage page = r.Ok ? Json.Parse<SupportChatPage>(r.StdOut) : null;
                // A failed command or unparsable output leaves Items and _last unchanged, so the
                // next poll asks for the same rows again.
                if (page == null) { Status = "אין כרגע חיבור לתמיכה. מנסים שוב…"; return true; }
                if (!string.IsNullOrEmpty(page.Session) && page.Session != _session)
                {
                    // Only a change away from a known session counts as fresh. The first session
                    // seen is just recorded.
                    bool fresh = _session != "";
                    _session = page.Session;
                    if (fresh)
                    {
                        Items.Clear();
                        _last = 0;
                        // The first page was fetched with the old session's _last, so it may have
                        // skipped rows of the new session. The list is rebuilt from row 0 instead.
                        r = await _torvavo.RunAsync(new[] { "support-chat", "poll", "--after", "0" });
                        page = r.Ok ? Json.Parse<SupportChatPage>(r.StdOut) : null;
                        if (page == null) return true;
                    }
                }
                if (!page.Open)
                {
                    // A closed page with no close details is treated as final. Ended fires just as
                    // it does for EndCommand.
                    if (page.Closed == null) { IsOpen = false; Ended?.Invoke(); return false; }
                    // Rows still arrive for a closed chat. The Seq > _last check applies each row
                    // once.
                    foreach (SupportChatRow row in page.Messages ?? new SupportChatRow[0])
                        if (row.Seq > _last) { _last = row.Seq; Apply(row); }
                    // Attention is raised only on the first poll that sees this close, and never
                    // when the customer closed the chat, so repeated polls of a closed chat stay
                    // quiet.
                    bool mattered = IsOpen || EndedText == "";
                    Status = "";
                    PresenceText = "";
                    EndedText = HowItEnded(page.Closed);
                    CanRenew = page.Renewable;
                    IsOpen = false;
                    if (mattered && page.Closed.By != "customer") Attention?.Invoke();
                    return true;
                }
                // An open page clears any ended text, for example after a renew.
                IsOpen = true;
                EndedText = "";
                Status = "";
                ShowTurn(page.Support, page.Stage);
                // Write "once" allows a single short message, "closed" disables writing, and any
                // other value allows normal writing.
                WriteOnce = (page.Write == "once");
                CanWrite = (page.Write != "closed");
                bool fromService = false;
                foreach (SupportChatRow row in page.Messages ?? new SupportChatRow[0])
                {
                    // Rows at or below _last were already applied, so a re-poll adds no
                    // duplicates.
                    if (row.Seq <= _last) continue;
                    _last = row.Seq;
                    if (Apply(row)) fromService = true;
                }
                // Bring the chat to the front the moment a support message lands.
                if (fromService) Attention?.Invoke();
                return true;
            }
            finally { _polling = false; }
        }

        /// <summary>
        /// Returns true only when the row adds a new support item. "answer" and "choice" rows
        /// update the earlier item whose Seq equals Ref, and they are ignored when no such item
        /// exists.
        /// </summary>
        private bool Apply(SupportChatRow row)
        {
            if (row.Kind == "answer")
            {
                SupportChatItemVm a = Items.FirstOrDefault(i => i.IsAction && i.Seq == row.Ref);
                if (a != null) a.State = row.State;
                return false;
            }
            if (row.Kind == "choice")
            {
                SupportChatItemVm q = Items.FirstOrDefault(i => i.IsQuestion && i.Seq == row.Ref);
                // A choice row without an Option value changes nothing.
                if (q != null && row.Option.HasValue) q.Answer = row.Option.Value;
                return false;
            }
            bool support = (row.From == "support");
            // A question row that does not come from support falls through and becomes a plain
            // item.
            if (row.Kind == "question" && support)
            {
                var q = new SupportChatItemVm
                {
                    Seq = row.Seq, FromSupport = true, IsQuestion = true, Text = row.Text
                };
                int index = 0;
                foreach (string o in row.Options ?? new string[0])
                {
                    var option = new SupportChatOptionVm { Index = index++, Text = o };
                    option.ChooseCommand = new RelayCommand(
                        async _ => await ChooseAsync(q, option.Index),
                        _ => q.CanChoose);
                    q.Options.Add(option);
                }
                Items.Add(q);
                return true;
            }
            if (!support && row.Kind == "text")
            {
                // SendAsync adds an Unsent echo before the message reaches the server. When the
                // poll returns the customer's text row, the first Unsent echo takes that Seq
                // instead of a second bubble being added.
                SupportChatItemVm echo = Items.FirstOrDefault(i => i.Unsent);
                if (echo != null) { echo.Unsent = false; echo.Seq = row.Seq; return false; }
            }
            // An action's row carries the image's path, never its bytes.
            var item = new SupportChatItemVm
            {
                Seq = row.Seq, FromSupport = support, IsAction = (row.Kind == "action" && support),
                Text = (row.Kind == "action" ? row.Label : row.Text), Known = row.Known
            };
            if (item.IsAction)
            {
                item.EnlargeCommand = new RelayCommand(_ =>
                {
                    // The command reads ImagePath when clicked, so it uses an image that
                    // ApproveAsync sets later.
                    if (item.ImagePath != "") PictureRequested?.Invoke(item.ImagePath);
                });
                item.ImagePath = row.Image;
                item.ApproveCommand = new RelayCommand(async _ => await ApproveAsync(item), _ => item.CanApprove);
                item.DeclineCommand = new RelayCommand(async _ => await DeclineAsync(item), _ => item.CanAnswer);
            }
            Items.Add(item);
            // Any new support row counts as a support message for Attention. Customer rows do not.
            return support;
        }

        private async Task ApproveAsync(SupportChatItemVm item)
        {
            // The guard repeats CanApprove because the item's state may have changed since the
            // button was last enabled.
            if (!item.CanApprove) return;
            item.Working = true;
            TorvavoResult r = await _torvavo.RunAsync(new[] { "support-chat", "run", item.Seq.ToString() });
            SupportChatRun run = r.Ok ? Json.Parse<SupportChatRun>(r.StdOut) : null;
            item.Working = false;
            // If the run fails or its output cannot be parsed, the item stays approvable, and a
            // re-poll brings in any state the server recorded.
            if (run == null)
            {
                Status = "הפעולה לא התחילה. אפשר לנסות שוב.";
                await PollAsync();
                return;
            }
            // Example: an empty run.State becomes "failed" and shows the failure text. A "done"
            // state shows the done text.
            item.State = string.IsNullOrEmpty(run.State) ? "failed" : run.State;
            if (!string.IsNullOrEmpty(run.Image)) item.ImagePath = run.Image;
            // Relaunch is requested whatever state the run ended in.
            if (run.Relaunch) RelaunchRequested?.Invoke();
            // A screen note returned for this action is shown once the action is done.
            if (!string.IsNullOrEmpty(run.Ui) && item.State == "done") ScreenRequested?.Invoke(run.Ui);
        }

        private async Task ChooseAsync(SupportChatItemVm item, int option)
        {
            // The guard repeats CanChoose because the question may already be answered or busy.
            if (!item.CanChoose) return;
            item.Working = true;
            TorvavoResult r = await _torvavo.RunAsync(
                new[] { "support-chat", "choose", item.Seq.ToString(), option.ToString() });
            item.Working = false;
            if (!r.Ok) { Status = "התשובה לא נשלחה. אפשר לנסות שוב."; await PollAsync(); return; }
            // Answer is set only after the command succeeds, so after a failure the options stay
            // choosable.
            item.Answer = option;
            Status = "";
            // Once nothing is left to answer, the turn passes back to support.
            if (Stage == "you" && !Items.Any(i => i.CanChoose || i.CanAnswer))
                ShowTurn(SupportOnline ? "online" : "away", "working");
        }

        /// <summary>
        /// Unlike approving, declining does not set Working and does not re-poll when it fails.
        /// </summary>
        private async Task DeclineAsync(SupportChatItemVm item)
        {
            if (!item.CanAnswer) return;
            TorvavoResult r = await _torvavo.RunAsync(new[] { "support-chat", "decline", item.Seq.ToString() });
            if (r.Ok) item.State = "declined";
            else Status = "הסירוב לא נשלח. אפשר לנסות שוב.";
        }

        /// <summary>
        /// Adds the message at once as an Unsent echo and clears Draft before the command runs. The
        /// poll that follows a successful send matches the echo to its stored row in Apply.
        /// </summary>
        private async Task SendAsync()
        {
            string text = (Draft ?? "").Trim();
            if (text == "") return;
            var mine = new SupportChatItemVm { FromSupport = false, Text = text, Unsent = true };
            Items.Add(mine);
            Draft = "";
            Status = "";
            TorvavoResult r = await _torvavo.RunAsync(new[] { "support-chat", "say" }, text);
            if (!r.Ok)
            {
                Items.Remove(mine);
                // The text is restored only if the user has not started a new draft during the
                // send.
                if (Draft == "") Draft = text;
                Status = "ההודעה לא נשלחה. אפשר לנסות שוב.";
                return;
            }
            await PollAsync();
        }

        private async Task RenewAsync()
        {
            // One command for the whole act.
            TorvavoResult r = await _torvavo.RunAsync(new[] { "support-chat", "renew" });
            if (!r.Ok) { Status = "השיחה לא חודשה. אפשר לנסות שוב."; return; }
            // The poll that follows picks up the reopened state and clears the ended text.
            await PollAsync();
        }

        private async Task EndAsync()
        {
            // The command's result is ignored. The chat is marked over and Ended is raised even if
            // the command failed.
            await _torvavo.RunAsync(new[] { "support-chat", "end" });
            IsOpen = false;
            Ended?.Invoke();
        }
    }
}
