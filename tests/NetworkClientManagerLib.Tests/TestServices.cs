using System;
using System.Collections.Concurrent;
using System.IO;
using System.ServiceModel;
using PRIRORA.NetworkUtils;

namespace PRIRORA.NetworkClientManagerLib.Tests
{
    [ServiceContract]
    public interface ICalculator : IKeepAlive
    {
        [OperationContract]
        int Add(int a, int b);
    }

    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IKeepAlive))]
    public interface IDuplexCalculator : IKeepAlive
    {
        [OperationContract]
        int Add(int a, int b);
    }

    /// <summary>
    /// The service the clients talk to; it records each keep-alive as "operation: message".
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CalculatorService : KeepAliveService, ICalculator, IDuplexCalculator
    {
        /// <summary>
        /// Keep-alives arrive on service threads; tests wait for them with TryTake and a timeout.
        /// </summary>
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

        public CalculatorService()
        {
            KeepAliveReceived += (sender, args) =>
            {
                // Keeps the operation name after the last '/' of the action, e.g. ".../KeepAlive"
                // gives "KeepAlive".
                var action = OperationContext.Current.IncomingMessageHeaders.Action;
                Received.Add(action.Substring(action.LastIndexOf('/') + 1) + ": " + args.KeepAliveMessage);
            };
        }

        public int Add(int a, int b) => a + b;
    }

    public static class TestHosts
    {
        private static readonly object s_consoleLock = new object();

        /// <summary>
        /// All hosts share the path; the port alone keeps parallel tests apart.
        /// </summary>
        public static Uri Address(int port) => new Uri($"net.tcp://localhost:{port}/calculator");

        /// <summary>
        /// The host is returned open; callers must Abort it.
        /// </summary>
        public static ServiceHost Start<TContract>(object service, int port)
        {
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(TContract), DefaultBindings.MakeDefaultTcpBinding(), Address(port));
            host.Open();
            return host;
        }

        /// <summary>
        /// What the action writes to the console; test classes run in parallel, so captures take turns.
        /// </summary>
        public static string Console(Action action)
        {
            lock (s_consoleLock)
            {
                // Console.Out is process-wide, so it is swapped only under the lock and restored
                // in finally even if the action throws.
                var old = System.Console.Out;
                var writer = new StringWriter();
                System.Console.SetOut(writer);
                try
                {
                    action();
                }
                finally
                {
                    System.Console.SetOut(old);
                }
                // Read after restoring, so nothing else writes into this capture.
                return writer.ToString();
            }
        }
    }
}
