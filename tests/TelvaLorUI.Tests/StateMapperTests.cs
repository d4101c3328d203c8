/*
 * Checks StateMapper.Map, which turns a doctor report, the connection mode, whether a heal was
 * tried and whether reconnecting failed into a StateView: app state, primary action and whether it
 * is enabled, status and detail texts and their tones. Each test starts from a healthy report and
 * changes one field to show which condition wins.
 */
using TelvaLor.Ui.Models;
using TelvaLor.Ui.Services;
using Xunit;

namespace TelvaLor.Ui.Tests
{
    public class StateMapperTests
    {
        /// <summary>
        /// Defaults describe a healthy signed-in machine: gateway ok, token valid, proxy alive, PAC
        /// set, plus the given tools.
        /// </summary>
        static DoctorReport Report(bool connected, string gateway = "ok", string token = "valid", params ToolReport[] tools)
        {
            return new DoctorReport
            {
                Gateway = new GatewayInfo { Url = "https://gw.example/v1", Status = gateway, Detail = "no route" },
                Account = new AccountInfo { Connected = connected, Email = "a@example.com", TokenStatus = token },
                Filtering = new FilterInfo { ProxyAlive = true, PacSet = true },
                Tools = tools,
            };
        }

        /// <summary>
        /// The id is the lower-cased name, and every flag but Active is true, so Active alone
        /// decides whether a tool is listed as unprotected.
        /// </summary>
        static ToolReport Tool(string name, bool active) =>
            new ToolReport { Id = name.ToLowerInvariant(), Name = name, Entitled = true, On = true, Present = true, Active = active };

        [Fact]
        public void NoReportIsACheckError()
        {
            StateView v = StateMapper.Map(null, true, false);
            Assert.Equal(AppState.CheckError, v.State);
            Assert.Equal(PrimaryAction.Recheck, v.PrimaryAction);
        }

        [Fact]
        public void FailedGatewayHealsOnceThenBlocksNamingTheHost()
        {
            StateView first = StateMapper.Map(Report(true, "unreachable"), true, healTried: false);
            Assert.Equal(AppState.Healing, first.State);
            Assert.True(first.TriggerHeal);
            Assert.False(first.PrimaryEnabled);

            // Once a heal was tried, or while signed out, an unreachable gateway goes straight to
            // Blocked with no heal.
            foreach (StateView v in new[] { StateMapper.Map(Report(true, "unreachable"), true, healTried: true),
                                            StateMapper.Map(Report(false, "unreachable"), true, healTried: false) })
            {
                Assert.Equal(AppState.Blocked, v.State);
                Assert.False(v.TriggerHeal);
                // The gateway's own detail comes first, then a line naming the host taken from the
                // gateway URL.
                Assert.Equal("no route\nבקש מהסינון לאשר: gw.example", v.DetailText);
            }
        }

        [Fact]
        public void RejectedTokenOffersReconnectThenLogout()
        {
            // A rejected token counts as not connected even though the account says connected, so
            // the first offer is to connect again.
            StateView v = StateMapper.Map(Report(true, token: "invalid"), true, false);
            Assert.Equal(AppState.Ready, v.State);
            Assert.False(v.IsConnected);
            Assert.Equal(PrimaryAction.Connect, v.PrimaryAction);

            v = StateMapper.Map(Report(true, token: "invalid"), true, false, reconnectDidNotHelp: true);
            Assert.Equal(PrimaryAction.Logout, v.PrimaryAction);
        }

        [Fact]
        public void ConnectedOnSubscriptionShowsBypassRecoveryProtectionAndGaps()
        {
            DoctorReport d = Report(true, tools: Tool("Claude", true));
            // The blocks below mutate the same report in turn, so their order matters: bypass,
            // dead proxy, healthy, then a second tool.
            d.Filtering.Bypassed = true;
            Assert.Equal(Tone.Amber, StateMapper.Map(d, true, false).StatusTone);

            d.Filtering.Bypassed = false;
            d.Filtering.ProxyAlive = false;
            StateView recovering = StateMapper.Map(d, true, false);
            Assert.Equal(Tone.Red, recovering.StatusTone);
            Assert.StartsWith("● מחובר · הסינון מתאושש", recovering.StatusText);

            d.Filtering.ProxyAlive = true;
            StateView ok = StateMapper.Map(d, true, false);
            Assert.Equal(AppState.Connected, ok.State);
            Assert.Equal(Tone.Teal, ok.StatusTone);
            Assert.Equal("המכשיר מוגן — כל פעילות ה-AI מסוננת.", ok.DetailText);

            // Cursor is inactive, so the detail names it in amber.
            d.Tools = new[] { Tool("Claude", true), Tool("Cursor", false) };
            StateView partial = StateMapper.Map(d, true, false);
            Assert.Equal(Tone.Amber, partial.DetailTone);
            Assert.Equal("הגנה חלקית — Cursor ללא הגנה.", partial.DetailText);
        }

        [Fact]
        public void ConnectedOnTorvavoModelsSaysSo()
        {
            // With useSubscription false the status names the TORVAVO models mode and the detail
            // drops the per-tool wording.
            StateView v = StateMapper.Map(Report(true, tools: Tool("Claude", true)), useSubscription: false, healTried: false);
            Assert.Equal("● מחובר (מודלי TORVAVO): a@example.com", v.StatusText);
            Assert.Equal("המכשיר מוגן — הסינון פעיל.", v.DetailText);
        }

        [Fact]
        public void SignedOutIsReadyToSignIn()
        {
            StateView v = StateMapper.Map(Report(false), true, false);
            Assert.Equal(AppState.Ready, v.State);
            Assert.Equal(PrimaryAction.Connect, v.PrimaryAction);
            Assert.True(v.ShowConnectionMode);
        }
    }
}
