/*
 * Turns the outcome of a logout run into user-facing text and a landing decision. Summarize reads
 * the process result and the parsed logout result, maps failed step names through StepLabel into
 * readable labels, and returns an Outcome with the message to show. The constants supply the texts
 * for the confirmation, retry and timeout prompts of the logout and account-switch dialogs.
 */
using System.Collections.Generic;
using System.Linq;
using TelvaLor.Ui.Services;

namespace TelvaLor.Ui.Models
{
    public static class LogoutReport
    {
        public const string ActionText = "התנתקות ואיפוס";
        public const string ConfirmTitle = "התנתקות ואיפוס";
        public const string RetryText = "נסה שוב";
        public const string SwitchTitle = "החלפת חשבון";
        public const string SwitchConfirmMessage = "הפעולה תנתק את החשבון הנוכחי מהמחשב הזה.\n\nיימחק:\n• החיבור לחשבון הנוכחי, והמפתח שלו יבוטל בשרת\n\nיישאר כפי שהוא:\n• הסינון והגדרות המחשב\n• בחירת הקהילה וערוץ העדכון\n• מצב המודלים שבחרת — הוא לא ישתנה בהתחברות הבאה\n\nאחר כך אפשר להתחבר עם חשבון אחר. להמשיך?";
        public const string ConfirmMessage = "הפעולה מחזירה את המחשב למצב שלפני ההתחברות הראשונה.\n\nיימחקו מהמחשב הזה:\n• החיבור לחשבון שלך\n• הסינון\n• ההגדרות שהתוכנה הוסיפה לקלוד קוד\n\nיישארו:\n• התוכנה המותקנת\n• בחירת הקהילה והגדרות הרשת שנדרשות כדי להתחבר שוב\n• החשבון שלך בשרת — אפשר להתחבר אליו שוב\n\nלהמשיך?";
        public const string TimedOutMessage = "ההתנתקות לא הסתיימה בזמן. ייתכן שחלק מהפעולה כבר בוצע — לחץ \"נסה שוב\" כדי להשלים.";

        /// <summary>
        /// Maps a step name to a display label. Any unknown or null name falls back to one generic
        /// label, so several unknown failed steps collapse into a single entry after Distinct in
        /// Summarize.
        /// </summary>
        public static string StepLabel(string name)
        {
            switch (name)
            {
                case "wipe-account":
                    return "מחיקת פרטי החשבון מהמחשב";
                case "stop-proxy":
                    return "עצירת רכיב הסינון המקומי";
                case "restore-pac":
                    return "החזרת הגדרות הרשת של המחשב";
                case "restore-https-proxy":
                    return "החזרת הגדרת הפרוקסי";
                case "unmirror-proxy-pointer":
                    return "ניקוי הפניית הפרוקסי מהגדרות קלוד קוד";
                case "keep-ca-trust":
                    return "שמירת אישור האבטחה";
                case "reset-claude-policy":
                    return "החזרת סגנון הפלט המקורי של קלוד קוד";
                case "clean-settings":
                    return "ניקוי ההגדרות שהתוכנה הוסיפה לקלוד קוד";
                case "remove-state-files":
                    return "מחיקת קבצי המצב";
                default:
                    return "שלב נוסף";
            }
        }

        public static Outcome Summarize(TorvavoResult run, LogoutResult result, bool keptSetup)
        {
            // A missing run counts as OK, so only an explicit failed run blocks success; hasRun
            // separately records whether any process result exists.
            bool hasRun = run != null;
            bool runOk = run == null || run.Ok;

            // With no parsed result the outcome is incomplete only when a run happened, and
            // LandOnSignIn stays false.
            if (result == null)
            {
                return new Outcome
                {
                    Incomplete = hasRun,
                    Message = "ההתנתקות לא הצליחה — לא התקבלה תשובה תקינה. נסה שוב. אם זה חוזר, לחץ \"שמור לוגים\" ושלח לתמיכה."
                };
            }

            // A null steps array is treated as empty and null entries are skipped; a step whose Ok
            // is null counts neither as failed nor as a successful wipe.
            LogoutStep[] steps = result.Steps ?? new LogoutStep[0];
            List<string> failed = steps
                .Where(s => s != null && s.Ok == false)
                .Select(s => StepLabel(s.Name))
                .Distinct()
                .ToList();
            bool accountWiped = steps.Any(s => s != null && s.Name == "wipe-account" && s.Ok.GetValueOrDefault());

            // An explicit result.Ok overrides the step check, but a failed run always vetoes
            // success. Example: result.Ok true, one failed step and runOk true succeeds, and the
            // failed label is added as a partial note. With result.Ok null, the same failed step
            // makes the logout fail.
            bool succeeded = (result.Ok ?? (runOk && failed.Count == 0)) && runOk;
            if (!succeeded)
            {
                List<string> parts = new List<string>
                {
                    "ההתנתקות לא הושלמה עד הסוף" + (failed.Count > 0 ? ": " + string.Join(", ", failed) : "") + "."
                };
                parts.Add(accountWiped ? "החיבור לחשבון כבר נמחק מהמחשב." : "ייתכן שהחיבור לחשבון עדיין קיים במחשב.");
                parts.Add("עד שקובץ ההגדרות של קלוד קוד יתוקן, קלוד קוד עדיין עלול להמשיך לפנות לשרת שלנו.");
                parts.Add("לחץ \"נסה שוב\" כדי להשלים. אם זה חוזר, לחץ \"שמור לוגים\" ושלח לתמיכה.");
                return new Outcome
                {
                    LandOnSignIn = accountWiped,
                    Incomplete = true,
                    Message = string.Join(" ", parts)
                };
            }

            List<string> lines = new List<string>
            {
                keptSetup
                    ? "התנתקת מהחשבון. הגדרות המחשב נשארו כפי שהיו — אפשר להתחבר עם חשבון אחר."
                    : "התנתקת והמחשב אופס — אפשר להתחבר מחדש."
            };
            if (failed.Count > 0)
            {
                lines.Add("חלק מהשלבים לא הושלמו: " + string.Join(", ", failed) + ".");
            }
            // A failed server revocation adds an extra note but does not change the successful
            // outcome.
            if (result.Revoked == "failed")
            {
                lines.Add("החיבור לא בוטל בשרת כרגע, אבל הוא נמחק מהמחשב.");
            }
            return new Outcome
            {
                LandOnSignIn = true,
                Message = string.Join(" ", lines)
            };
        }

        /// <summary>
        /// Result of Summarize: whether to show sign-in, whether a retry is needed, and the message
        /// to display.
        /// </summary>
        public sealed class Outcome
        {
            public bool LandOnSignIn;
            public bool Incomplete;
            public string Message;
        }
    }
}
