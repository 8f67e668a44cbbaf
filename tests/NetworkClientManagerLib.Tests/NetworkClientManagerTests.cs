using System;
using PRIRORA.CmdInterp;
using PRIRORA.UtilsLib;
using Xunit;

namespace PRIRORA.NetworkClientManagerLib.Tests
{
    public class NetworkClientManagerTests
    {
        [Fact]
        public void ShowCommandPrintsEveryClient()
        {
            // No service listens at these addresses; the listing only needs the clients to exist
            // while undisposed.
            using (var first = new SimplexManagedClient<ICalculator>(new Uri("http://localhost:45201/first"), false))
            using (var second = new SimplexManagedClient<ICalculator>(new Uri("http://localhost:45201/second"), false))
            {
                var output = TestHosts.Console(() => Singleton<Interp>.Instance.Execute("Network Clients Show"));

                Assert.Contains("Clients in use by this application:", output);
                Assert.Contains("Address \"http://localhost:45201/first\"", output);
                Assert.Contains("Address \"http://localhost:45201/second\"", output);
                Assert.Contains("Client for " + typeof(ICalculator), output);
                Assert.Contains("Number ", output);
            }
        }

        [Fact]
        public void InterpMatchesWordsByLevelAndReportsUnknownOnes()
        {
            // The manager adds its commands when it is first made.
            Assert.NotNull(NetworkClientManager.Instance);
            // Words match regardless of case; stopping at a level lists its subcommands instead of
            // running one.
            var level = TestHosts.Console(() => Singleton<Interp>.Instance.Execute("network CLIENTS"));
            Assert.Contains("Show - Show information on all the clients we have.", level);
            Assert.DoesNotContain("Clients in use", level);

            // A misspelled last word is named in the error, followed by the valid choices at that
            // level.
            var error = TestHosts.Console(() => Singleton<Interp>.Instance.Execute("Network Clients Shwo"));
            Assert.Contains("Unknown command \"Shwo\"", error);
            Assert.Contains("Show - Show information on all the clients we have.", error);
        }
    }
}
