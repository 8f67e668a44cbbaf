using System;
using System.Diagnostics;
using PRIRORA.NetworkUtils.Platform;
using PRIRORA.UtilsLib;
using Xunit;

namespace PRIRORA.NetworkClientManagerLib.Tests
{
    public class SimplexManagedClientTests
    {
        [Fact]
        public void KeepsAliveAndCallsTheService()
        {
            var service = new CalculatorService();
            var host = TestHosts.Start<ICalculator>(service, 45101);
            try
            {
                var watch = Stopwatch.StartNew();
                using (var client = new SimplexManagedClient<ICalculator>(TestHosts.Address(45101), true))
                {
                    Assert.True(client.ConnectedOk);
                    // The first keep-alive is sent on connect and names the host's main or
                    // loopback address.
                    Assert.True(service.Received.TryTake(out var initial, 5000));
                    Assert.Equal("KeepAlive: Initial keep alive from " + typeof(ICalculator) + " (on " +
                                 Singleton<HostNetworkInfo>.Instance.GetMainOrLoopbackIpAddress() + ")", initial);
                    Assert.Equal(42, client.Client.Add(40, 2));

                    // The next keep-alive comes about 10–14 s after start; the 15 s wait exceeds
                    // that range.
                    Assert.True(service.Received.TryTake(out var periodic, 15000));
                    Assert.StartsWith("KeepAlive: Keep alive from " + typeof(ICalculator), periodic);
                    Assert.InRange(watch.Elapsed.TotalSeconds, 10, 14);
                }
            }
            finally
            {
                host.Abort();
            }
        }

        [Fact]
        public void SchemeWithoutBindingLeavesClientUnconnected()
        {
            // No binding exists for the http scheme, so construction succeeds but the client stays
            // unconnected.
            using (var client = new SimplexManagedClient<ICalculator>(new Uri("http://localhost:45102/calculator"), true))
            {
                Assert.False(client.ConnectedOk);
            }
        }
    }
}
