/*
 * Checks TorvavoClient against the executable found by DefaultExePath, through StubTest: stdin as
 * UTF-8, exit codes and stderr on failure or a missing executable, cancellation ending the child,
 * stderr gathered live by Start, and BuildArgs quoting.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelvaLor.Ui.Services;
using Xunit;

namespace TelvaLor.Ui.Tests
{
    public class TorvavoClientTests : StubTest
    {
        [Fact]
        public async Task StdinReachesTheChildAsUtf8WithoutAByteOrderMark()
        {
            // The second argument goes to the child's stdin, and the short key must come back
            // whole as Last4.
            Assert.True((await Client.RunAsync(new[] { "byok", "set", "anthropic" }, "קוד")).Ok);
            ByokStatus status = await Ask<ByokStatus>("byok", "status");
            Assert.Equal("קוד", status.Providers.Single(p => p.Id == "anthropic").Last4);
        }

        [Fact]
        public async Task FailingCommandGivesItsExitCodeAndErrorLine()
        {
            // No state file has been written, so the account is signed out and the command fails.
            TorvavoResult r = await Run("tool", "claude", "on", "--json");
            Assert.Equal(1, r.ExitCode);
            Assert.Equal("error: not signed in", r.StdErr.Trim());
        }

        [Fact]
        public async Task MissingExecutableGivesMinusOneAndTheMessage()
        {
            // Starting fails on this path, and the client returns -1 with the error text in StdErr
            // instead of throwing.
            TorvavoResult r = await new TorvavoClient("/nonexistent/telvalor.exe").RunAsync(new[] { "version" });
            Assert.Equal(-1, r.ExitCode);
            Assert.NotEqual("", r.StdErr);
        }

        [Fact]
        public async Task CancellingEndsTheChildAndThrows()
        {
            // The token cancels after 300 ms, before the install would finish.
            using (var cts = new CancellationTokenSource(300))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Client.RunAsync(new[] { "app", "install", "cursor", "--progress" }, null, cts.Token));
            // Left running, the install would have marked the app installed by now.
            await Task.Delay(2500);
            AppStatusReport apps = await Ask<AppStatusReport>("app", "status", "--json");
            Assert.False(apps.Apps.Single(a => a.Id == "cursor").Installed);
        }

        [Fact]
        public async Task StartedProcessGathersStdErrWhileItRuns()
        {
            ITorvavoProcess p = Client.Start(new[] { "app", "install", "cursor", "--progress" });
            await Until(() => p.StdErr.Contains("progress "));
            Assert.False(p.HasExited);
            await Until(() => p.HasExited);
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("progress 50331648 50331648", p.StdErr);
        }

        [Theory]
        [InlineData(new[] { "plain", "a b" }, "plain \"a b\"")]
        [InlineData(new[] { "say \"hi\"" }, "\"say \\\"hi\\\"\"")]
        [InlineData(new[] { "a\\\\\"b c" }, "\"a\\\\\\\\\\\"b c\"")]
        [InlineData(new[] { "C:\\my dir\\" }, "\"C:\\my dir\\\\\"")]
        [InlineData(new[] { "", "x" }, "\"\" x")]
        public void BuildArgsQuotesByTheWindowsRules(string[] args, string expected)
        {
            // Each case shows one rule: quote arguments with spaces or quotes, put a backslash
            // before an inner quote, double backslashes that come before a quote or the closing
            // quote, and write an empty argument as a pair of quotes.
            Assert.Equal(expected, TorvavoClient.BuildArgs(args));
        }
    }
}
