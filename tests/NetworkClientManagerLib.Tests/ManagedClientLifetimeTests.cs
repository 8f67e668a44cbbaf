using System;
using System.ServiceModel;
using System.Threading;
using PRIRORA.CmdInterp;
using PRIRORA.NetworkUtils;
using PRIRORA.UtilsLib;
using Xunit;

namespace PRIRORA.NetworkClientManagerLib.Tests
{
    public class ManagedClientLifetimeTests
    {
        /// <summary>
        /// Subclass only to reach the protected factory so its state can be checked.
        /// </summary>
        private class FactoryProbe : SimplexManagedClient<ICalculator>
        {
            public FactoryProbe(Uri address) : base(address, false)
            {
            }

            public ChannelFactory Factory => m_factory;
        }

        private static string ShowClients() =>
            TestHosts.Console(() => Singleton<Interp>.Instance.Execute("Network Clients Show"));

        [Fact]
        public void FailedKeepAliveClosesAndUnregistersClient()
        {
            var host = TestHosts.Start<ICalculator>(new CalculatorService(), 45401);
            var binding = DefaultBindings.MakeDefaultTcpBinding();
            // A short send timeout makes the keep-alive to the aborted host fail well within the
            // 30 s wait.
            binding.SendTimeout = TimeSpan.FromSeconds(2);
            using (var client = new SimplexManagedClient<ICalculator>(TestHosts.Address(45401), true, binding))
            {
                var faulted = new ManualResetEventSlim();
                client.HasFaultedOrClosed += (sender, args) => faulted.Set();
                Assert.True(client.ConnectedOk);
                Assert.Contains(TestHosts.Address(45401).ToString(), ShowClients());

                // With the host gone, the next keep-alive fails; the client must fault and leave
                // the manager's list.
                host.Abort();
                Assert.True(faulted.Wait(30000));
                Assert.False(client.ConnectedOk);
                Assert.DoesNotContain(TestHosts.Address(45401).ToString(), ShowClients());
            }
        }

        [Fact]
        public void DisposeAndAbortTearTheChannelDown()
        {
            var host = TestHosts.Start<ICalculator>(new CalculatorService(), 45402);
            try
            {
                var client = new FactoryProbe(TestHosts.Address(45402));
                Assert.Equal(5, client.Client.Add(2, 3));
                Assert.Contains("Addr=" + TestHosts.Address(45402) + " State=Opened", client.ToString());
                var channel = (ICommunicationObject)client.Client;
                var factory = client.Factory;

                client.Dispose();
                // Dispose closes both the channel and its factory.
                Assert.Equal(CommunicationState.Closed, channel.State);
                Assert.Equal(CommunicationState.Closed, factory.State);
                Assert.False(client.ConnectedOk);
                Assert.DoesNotContain(TestHosts.Address(45402).ToString(), ShowClients());
                // A second Dispose must not throw.
                client.Dispose();

                using (var aborted = new SimplexManagedClient<ICalculator>(TestHosts.Address(45402), true))
                {
                    channel = (ICommunicationObject)aborted.Client;
                    // Abort also ends in the Closed state, without a graceful close.
                    aborted.Abort();
                    Assert.Equal(CommunicationState.Closed, channel.State);
                    Assert.False(aborted.ConnectedOk);
                }
            }
            finally
            {
                host.Abort();
            }
        }
    }
}
