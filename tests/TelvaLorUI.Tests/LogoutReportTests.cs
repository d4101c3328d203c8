/*
 * Checks how LogoutReport.Summarize turns a logout run into an outcome: whether the app returns to
 * sign-in, whether the logout counts as incomplete, and the message to show. It takes the process
 * result, the parsed JSON result and a flag that chooses between two success messages.
 */
using TelvaLor.Ui.Models;
using TelvaLor.Ui.Services;
using Xunit;

namespace TelvaLor.Ui.Tests
{
    public class LogoutReportTests
    {
        /// <summary>
        /// Builds a parsed result with a nullable overall Ok and named steps copied in order from
        /// the tuples.
        /// </summary>
        static LogoutResult Steps(bool? ok, params (string name, bool ok)[] steps)
        {
            var result = new LogoutResult { Ok = ok, Steps = new LogoutStep[steps.Length] };
            for (int i = 0; i < steps.Length; i++) result.Steps[i] = new LogoutStep { Name = steps[i].name, Ok = steps[i].ok };
            return result;
        }

        [Fact]
        public void NoResultIsIncompleteOnlyWhenItRan()
        {
            Assert.True(LogoutReport.Summarize(new TorvavoResult(), null, false).Incomplete);
            // A null process result means logout never ran, so the missing parse is not reported
            // as incomplete.
            Assert.False(LogoutReport.Summarize(null, null, false).Incomplete);
        }

        [Fact]
        public void FailedStepLandsOnSignInOnlyOnceTheAccountIsWiped()
        {
            // With overall Ok null, a successful wipe-account step is enough to land on sign-in
            // despite the failed stop-proxy step.
            LogoutReport.Outcome wiped = LogoutReport.Summarize(new TorvavoResult(), Steps(null, ("wipe-account", true), ("stop-proxy", false)), false);
            Assert.True(wiped.Incomplete);
            Assert.True(wiped.LandOnSignIn);
            Assert.Contains("עצירת רכיב הסינון המקומי", wiped.Message);
            Assert.Contains("החיבור לחשבון כבר נמחק מהמחשב.", wiped.Message);

            LogoutReport.Outcome kept = LogoutReport.Summarize(new TorvavoResult(), Steps(null, ("wipe-account", false)), false);
            Assert.True(kept.Incomplete);
            Assert.False(kept.LandOnSignIn);
            Assert.Contains("ייתכן שהחיבור לחשבון עדיין קיים במחשב.", kept.Message);
        }

        [Fact]
        public void SuccessSaysWhatWasKeptAndAFailedRevocation()
        {
            LogoutResult done = Steps(true, ("wipe-account", true));
            Assert.StartsWith("התנתקת מהחשבון.", LogoutReport.Summarize(new TorvavoResult(), done, true).Message);
            LogoutReport.Outcome reset = LogoutReport.Summarize(new TorvavoResult(), done, false);
            Assert.True(reset.LandOnSignIn);
            Assert.False(reset.Incomplete);
            Assert.Equal("התנתקת והמחשב אופס — אפשר להתחבר מחדש.", reset.Message);

            // A failed server revocation adds a closing sentence to the success message.
            done.Revoked = "failed";
            Assert.EndsWith("החיבור לא בוטל בשרת כרגע, אבל הוא נמחק מהמחשב.", LogoutReport.Summarize(new TorvavoResult(), done, false).Message);
        }
    }
}
