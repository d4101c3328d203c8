using System;
using System.IO;
using System.Threading.Tasks;
using TelvaLor.Ui.Services;
using Xunit;

namespace TelvaLor.Ui.Tests
{
    /// <summary>The tests that run the telvalor stand-in share one environment variable, so they run one at a time.</summary>
    [CollectionDefinition("telvalor", DisableParallelization = true)]
    public class TelvalorCollection { }

    /// <summary>
    /// Talks to the stand-in beside the tests through TorvavoClient, as the app does, with a state
    /// file of the test's own.
    /// </summary>
    [Collection("telvalor")]
    public abstract class StubTest : IDisposable
    {
        protected readonly TorvavoClient Client = new TorvavoClient(TorvavoClient.DefaultExePath());
        private readonly string _state = Path.Combine(Path.GetTempPath(), "telvalor-" + Guid.NewGuid().ToString("N") + ".json");

        protected StubTest()
        {
            Environment.SetEnvironmentVariable("TELVALOR_STATE", _state);
        }

        protected void Given(string json) => File.WriteAllText(_state, json);

        protected Task<TorvavoResult> Run(params string[] args) => Client.RunAsync(args);

        protected async Task<T> Ask<T>(params string[] args) where T : class => Json.Parse<T>((await Run(args)).StdOut);

        protected static async Task Until(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++) await Task.Delay(20);
            Assert.True(done());
        }

        public void Dispose() => File.Delete(_state);
    }
}
