using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;
using PRIRORA.NetworkUtils;
using Xunit;

namespace PRIRORA.NetworkClientManagerLib.Tests
{
    public class DuplexManagedClientTests
    {
        /// <summary>
        /// Counts serializer creation to show the client uses the behaviour that the replacer
        /// supplies.
        /// </summary>
        private class CountingSerializerBehavior : DataContractSerializerOperationBehavior
        {
            private readonly Action m_created;

            public CountingSerializerBehavior(OperationDescription operation, Action created) : base(operation)
            {
                m_created = created;
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                m_created();
                return base.CreateSerializer(type, name, ns, knownTypes);
            }
        }

        [Fact]
        public void ServiceKeepAliveSwitchesClientToOneWay()
        {
            var service = new CalculatorService();
            IKeepAlive callback = null;
            service.KeepAliveReceived += (sender, args) =>
                callback = callback ?? OperationContext.Current.GetCallbackChannel<IKeepAlive>();
            var host = TestHosts.Start<IDuplexCalculator>(service, 45301);
            var handler = new KeepAliveService();
            var handled = new ManualResetEventSlim();
            handler.KeepAliveReceived += (sender, args) => handled.Set();
            var serializers = 0;
            var replacer = new OperationBehaviorReplacer(
                operation => new CountingSerializerBehavior(operation, () => Interlocked.Increment(ref serializers)));
            try
            {
                using (var client = new DuplexManagedClient<IDuplexCalculator, KeepAliveService>(
                           handler, TestHosts.Address(45301), replacer))
                {
                    Assert.True(client.ConnectedOk);
                    Assert.True(service.Received.TryTake(out var initial, 5000));
                    Assert.StartsWith("KeepAlive: Initial keep alive from " + typeof(IDuplexCalculator), initial);
                    // Counting from here shows that the Add call itself made serializers through
                    // the replaced behaviour.
                    var before = serializers;
                    Assert.Equal(42, client.Client.Add(40, 2));
                    Assert.True(serializers > before);
                    // Before the service sends any keep-alive, the client uses two-way
                    // keep-alives.
                    Assert.Contains("Use one-way keep-alive False", TestHosts.Console(() => client.Show("")));

                    Task.Run(() => callback.OneWayKeepAlive("Keep alive from the service"));
                    Assert.True(handled.Wait(5000));
                    // After the service's one-way keep-alive, the client's next periodic
                    // keep-alive should be one-way; 15 s covers the period.
                    Assert.True(service.Received.TryTake(out var periodic, 15000));
                    Assert.StartsWith("OneWayKeepAlive: Keep alive from " + typeof(IDuplexCalculator), periodic);
                    Assert.Contains("Use one-way keep-alive True", TestHosts.Console(() => client.Show("")));
                }
            }
            finally
            {
                // Abort does not wait for the duplex session, so cleanup cannot hang after a
                // failed assert.
                host.Abort();
            }
        }
    }
}
