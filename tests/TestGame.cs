using System;
using System.IO;
using Fenberio.Host;
using Xunit;

// The stand-in engine is one process-wide world, as Unity's is: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenberio.Tests
{
    /// <summary>The game started as the host starts it, with a fresh data folder, driven by typed commands.</summary>
    public sealed class TestGame : IDisposable
    {
        public string DataDir { get; }
        public GameHost Host { get; }
        public StringWriter Log { get; } = new StringWriter();

        public TestGame(string scene = "Title")
        {
            DataDir = Path.Combine(Path.GetTempPath(), "fenberio-test-" + Guid.NewGuid().ToString("N"));
            // The same rolls each run, so a test's outcome doesn't hang on chance.
            UnityEngine.Random.InitState(1);
            Host = GameHost.Start(DataDir, scene, Log);
        }

        /// <summary>Applies typed commands, as a player at the host's prompt.</summary>
        public TestGame Do(params string[] commands)
        {
            foreach (string command in commands) Host.Apply(command);
            return this;
        }

        public string Screen() => GameHost.DescribeScreen();

        public void Dispose()
        {
            Host.Stop();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
