/*
 * Checks how ConnectFlow.Decide ranks one polling tick of a sign-in from the latest doctor report,
 * whether the sign-in process has exited, its exit code and the tick count.
 */
using TelvaLor.Ui.Models;
using TelvaLor.Ui.Services;
using Xunit;

namespace TelvaLor.Ui.Tests
{
    public class ConnectFlowTests
    {
        /// <summary>
        /// Builds a report with only the account part set, which is all these cases vary.
        /// </summary>
        static DoctorReport Account(bool connected, string token) =>
            new DoctorReport { Account = new AccountInfo { Connected = connected, TokenStatus = token } };

        [Fact]
        public void DecidesInPriorityOrder()
        {
            // A good connection wins over a failed exit, and a failed exit over the timeout.
            Assert.Equal(ConnectTick.Connected, ConnectFlow.Decide(Account(true, "valid"), true, 1, ConnectFlow.TimeoutTicks));
            Assert.Equal(ConnectTick.Failed, ConnectFlow.Decide(Account(false, null), true, 1, ConnectFlow.TimeoutTicks));
            // Exit code 0 with the token still invalid gives StillExpired at tick 1, which is
            // below the timeout.
            Assert.Equal(ConnectTick.StillExpired, ConnectFlow.Decide(Account(true, "invalid"), true, 0, 1));
            Assert.Equal(ConnectTick.TimedOut, ConnectFlow.Decide(null, false, 0, ConnectFlow.TimeoutTicks));
            Assert.Equal(ConnectTick.Waiting, ConnectFlow.Decide(Account(true, "invalid"), false, 0, 1));
        }
    }
}
