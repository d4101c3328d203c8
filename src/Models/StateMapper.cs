/*
 * Derives the whole UI view from one diagnostic report plus the chosen mode and retry flags. Map
 * checks conditions in a fixed priority: no report, unreachable gateway, rejected account token,
 * connected account, then ready to connect. The first match fills a fresh StateView and returns
 * it. For connected accounts Verdict refines the detail line from the relevant tool reports, and
 * HostOf extracts the gateway host shown when the connection is blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelvaLor.Ui.Services;

namespace TelvaLor.Ui.Models
{
    public static class StateMapper
    {
        /// <summary>
        /// healTried stops Healing from repeating. The first gateway failure with a connected
        /// account requests a heal through TriggerHeal; a later one with healTried true falls
        /// through to Blocked. reconnectDidNotHelp only affects the rejected-token case, where it
        /// replaces the reconnect button with Logout.
        /// </summary>
        public static StateView Map(DoctorReport d, bool useSubscription, bool healTried, bool reconnectDidNotHelp = false)
        {
            StateView view = new StateView();
            if (d == null)
            {
                view.State = AppState.CheckError;
                view.StatusText = "⚠ שגיאת אבחון";
                view.StatusTone = Tone.Red;
                view.DetailText = "לא ניתן להריץ את כלי TORVAVO. נסה להפעיל מחדש.";
                view.PrimaryText = "נסה שוב";
                view.PrimaryAction = PrimaryAction.Recheck;
                return view;
            }

            // Only the exact status "ok" counts as reachable; a null gateway or any other status
            // leads to the healing or blocked branch.
            bool gatewayOk = d.Gateway != null && d.Gateway.Status == "ok";
            bool accountConnected = d.Account != null && d.Account.Connected;

            if (!gatewayOk)
            {
                // An absent or unparsable URL gives an empty host, so the approval hint then ends
                // without a host name.
                view.GatewayHost = HostOf(d.Gateway == null ? null : d.Gateway.Url);
                if (accountConnected && !healTried)
                {
                    view.State = AppState.Healing;
                    view.StatusText = "… מתקן את החיבור";
                    view.StatusTone = Tone.Amber;
                    view.PrimaryEnabled = false;
                    view.TriggerHeal = true;
                    return view;
                }
                view.State = AppState.Blocked;
                view.StatusText = "⛔ החיבור חסום";
                view.StatusTone = Tone.Red;
                string detail = d.Gateway != null && !string.IsNullOrEmpty(d.Gateway.Detail) ? d.Gateway.Detail : "";
                view.DetailText = detail + "\nבקש מהסינון לאשר: " + view.GatewayHost;
                view.PrimaryText = "נסה שוב";
                view.PrimaryAction = PrimaryAction.Recheck;
                return view;
            }

            string envSuffix = d.Account != null && d.Account.Env == "dev" ? " · פיתוח" : "";
            string email = d.Account == null ? "" : (d.Account.Email ?? "");

            // The rejected-token check runs before accountConnected. An account that still reports
            // connected but whose token AccountToken.IsRejected flags is therefore shown as not
            // connected, with the mode toggle, rather than as Connected.
            if (AccountToken.IsRejected(d))
            {
                view.State = AppState.Ready;
                view.IsConnected = false;
                view.ShowModeToggle = true;
                view.ShowConnectionMode = true;
                view.Email = email;
                view.StatusTone = Tone.Amber;
                if (reconnectDidNotHelp)
                {
                    view.StatusText = "⚠ ההתחברות מחדש לא עזרה";
                    view.DetailText = "גם אחרי התחברות מחדש השרת עדיין דוחה את החיבור. כנראה נשארו במחשב פרטי חיבור שלא מתאימים לשרת. בחר \"התנתקות ואיפוס\" כדי למחוק אותם ולהתחבר מההתחלה.";
                    view.PrimaryText = "התנתקות ואיפוס";
                    view.PrimaryAction = PrimaryAction.Logout;
                    return view;
                }
                view.StatusText = "⚠ פג תוקף החיבור";
                view.DetailText = "החיבור הזה כבר לא פעיל — ייתכן שהתחברת ממכשיר אחר (חשבון TORVAVO פעיל במכשיר אחד בכל פעם). אפשר להתחבר מחדש, או לבחור \"התנתקות ואיפוס\" כדי להתחיל מההתחלה.";
                view.PrimaryText = "התחבר מחדש";
                view.PrimaryAction = PrimaryAction.Connect;
                return view;
            }

            if (accountConnected)
            {
                view.State = AppState.Connected;
                view.IsConnected = true;
                view.Email = email;
                view.ShowDisconnect = true;
                view.ShowDashboard = true;
                view.PrimaryText = "חבר מחדש";
                view.PrimaryAction = PrimaryAction.Connect;
                FilterInfo filtering = d.Filtering;
                // In subscription mode the filtering state is checked in order: bypass first, then
                // a dead proxy while the PAC is set, and only otherwise the tool-level verdict.
                // The other mode goes straight to the verdict.
                if (useSubscription)
                {
                    if (filtering != null && filtering.Bypassed)
                    {
                        view.StatusText = "● מחובר · עקיפה (dev): " + email + envSuffix;
                        view.StatusTone = Tone.Amber;
                        view.DetailText = "מצב עקיפה פעיל — הסינון כבוי כרגע.";
                    }
                    else if (filtering != null && !filtering.ProxyAlive && filtering.PacSet)
                    {
                        view.StatusText = "● מחובר · הסינון מתאושש: " + email + envSuffix;
                        view.StatusTone = Tone.Red;
                        view.DetailText = "ההגנה אינה פעילה כרגע — תוחזר אוטומטית.";
                    }
                    else
                    {
                        view.StatusText = "● מחובר (מנוי): " + email + envSuffix;
                        view.StatusTone = Tone.Teal;
                        Verdict(view, d, "המכשיר מוגן — כל פעילות ה-AI מסוננת.");
                    }
                }
                else
                {
                    view.StatusText = "● מחובר (מודלי TORVAVO): " + email + envSuffix;
                    view.StatusTone = Tone.Teal;
                    Verdict(view, d, "המכשיר מוגן — הסינון פעיל.");
                }
                return view;
            }

            view.State = AppState.Ready;
            view.ShowModeToggle = true;
            view.ShowConnectionMode = true;
            view.StatusText = "○ מוכן — התחבר";
            view.StatusTone = Tone.Muted;
            view.DetailText = useSubscription
                ? "הכל מוכן. התחבר עם חשבון TORVAVO כדי להפעיל את ההגנה."
                : "הכל מוכן. התחבר עם חשבון TORVAVO לשימוש במודלי TORVAVO.";
            view.PrimaryText = "התחבר עם חשבון TORVAVO";
            view.PrimaryAction = PrimaryAction.Connect;
            return view;
        }

        /// <summary>
        /// Sets the detail line from the relevant tools. None relevant or all inactive gives a red
        /// warning, and some inactive gives an amber partial warning naming them. When all are
        /// active, the allOn text is used and DetailTone keeps its default. Example: Claude active
        /// and Cursor inactive yields the partial warning listing Cursor.
        /// </summary>
        private static void Verdict(StateView v, DoctorReport d, string allOn)
        {
            List<ToolReport> tools = ToolReports.Relevant(ToolReports.Of(d));
            List<string> inactive = tools.Where(t => !t.Active).Select(t => t.Name).ToList();
            if (tools.Count == 0 || inactive.Count == tools.Count)
            {
                v.DetailText = "ההגנה אינה פעילה — הפעל אותה בכלים המוגנים.";
                v.DetailTone = Tone.Red;
                return;
            }
            if (inactive.Count > 0)
            {
                v.DetailText = "הגנה חלקית — " + string.Join(", ", inactive) + " ללא הגנה.";
                v.DetailTone = Tone.Amber;
                return;
            }
            v.DetailText = allOn;
        }

        /// <summary>
        /// Returns the host of an absolute URL, or an empty string for null, empty or unparsable
        /// input, since the Uri constructor throws on the latter.
        /// </summary>
        internal static string HostOf(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }
            try
            {
                return new Uri(url).Host;
            }
            catch
            {
                return "";
            }
        }
    }
}
