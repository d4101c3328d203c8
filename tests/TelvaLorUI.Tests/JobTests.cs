/*
 * Runs each job of the app end to end through the StubTest helpers, then feeds the JSON output to
 * the same mappers the app uses: StateMapper, ConnectFlow, LogoutReport and the support chat page.
 * Tests that need a session first write a state file with Given, and the others start with no
 * state file.
 */
using System.Linq;
using System.Threading.Tasks;
using TelvaLor.Ui.Models;
using TelvaLor.Ui.Services;
using Xunit;

namespace TelvaLor.Ui.Tests
{
    /// <summary>Each job of the app as far as it runs without WPF, the stand-in being its peer.</summary>
    public class JobTests : StubTest
    {
        /// <summary>
        /// Minimal state file contents that mark the account connected.
        /// </summary>
        private const string SignedIn = "{\"account\":{\"connected\":true}}";

        [Fact]
        public async Task FreshMachineIsReadyToSignIn()
        {
            // The trailing arguments are useSubscription and healTried; with no session the report
            // maps to Ready with Connect as the primary action.
            StateView v = StateMapper.Map(await Ask<DoctorReport>("doctor", "--json"), true, false);
            Assert.Equal(AppState.Ready, v.State);
            Assert.Equal(PrimaryAction.Connect, v.PrimaryAction);
        }

        [Fact]
        public async Task SignInPrintsTheLinkAndConnects()
        {
            ITorvavoProcess login = Client.Start(new[] { "activate", "--env", "prod" });
            // Start returns at once, so the test polls until the process ends before reading the
            // sign-in link from stderr.
            await Until(() => login.HasExited);
            Assert.Contains("login-url: https://", login.StdErr);
            DoctorReport d = await Ask<DoctorReport>("doctor", "--json");
            // Tick 1 is below the timeout, so only the report and the exit status decide the
            // result.
            Assert.Equal(ConnectTick.Connected, ConnectFlow.Decide(d, login.HasExited, login.ExitCode, 1));
        }

        [Fact]
        public async Task SwitchingAToolOnProtectsTheMachine()
        {
            Given(SignedIn);
            Assert.True((await Run("tool", "claude", "on", "--json")).Ok);
            DoctorReport d = await Ask<DoctorReport>("doctor", "--json");
            Assert.True(ToolReports.Of(d).Single(t => t.Id == "claude").Active);
            StateView v = StateMapper.Map(d, true, false);
            Assert.Equal(AppState.Connected, v.State);
            Assert.Equal("המכשיר מוגן — כל פעילות ה-AI מסוננת.", v.DetailText);
        }

        [Fact]
        public async Task LogoutLandsOnSignIn()
        {
            Given(SignedIn);
            TorvavoResult r = await Run("logout", "--json");
            LogoutReport.Outcome outcome = LogoutReport.Summarize(r, Json.Parse<LogoutResult>(r.StdOut), false);
            Assert.True(outcome.LandOnSignIn);
            Assert.False(outcome.Incomplete);
            Assert.Equal(AppState.Ready, StateMapper.Map(await Ask<DoctorReport>("doctor", "--json"), true, false).State);
        }

        [Fact]
        public async Task SupportQuestionIsAnsweredByAChoice()
        {
            // One open session whose only row is a support question with two options and seq 1.
            Given("{\"chat\":{\"open\":true,\"session\":\"s1\",\"rows\":[{\"seq\":1,\"from\":\"support\",\"kind\":\"question\",\"text\":\"Which?\",\"options\":[\"one\",\"two\"]}]}}");
            SupportChatPage page = await Ask<SupportChatPage>("support-chat", "poll", "--after", "0");
            Assert.Equal(new[] { "one", "two" }, Assert.Single(page.Messages).Options);

            // The question's seq and the option both reappear below, as Ref and Option of the new
            // choice row.
            Assert.True((await Run("support-chat", "choose", "1", "1")).Ok);
            // Polling after seq 1 skips the question, so the single row returned must be the
            // choice.
            SupportChatRow choice = Assert.Single((await Ask<SupportChatPage>("support-chat", "poll", "--after", "1")).Messages);
            Assert.Equal("choice", choice.Kind);
            Assert.Equal(1, choice.Ref);
            Assert.Equal(1, choice.Option);
        }
    }
}
