using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using PRIRORA.CmdInterp;
using PRIRORA.NetworkClientManagerLib;
using PRIRORA.NetworkUtils;
using PRIRORA.UtilsLib;

namespace NetworkClientManagerExample
{
    /// <summary>
    /// This contract must match the one the host exposes at the simplex address.
    /// </summary>
    [ServiceContract]
    public interface ICalculator : IKeepAlive
    {
        [OperationContract]
        int Add(int a, int b);
    }

    /// <summary>
    /// A session is required because callbacks to the client go over the session's channel.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IKeepAlive))]
    public interface IDuplexCalculator : IKeepAlive
    {
        [OperationContract]
        int Add(int a, int b);
    }

    /// <summary>
    /// The host's service: it adds, and sends a one-way keep-alive to each duplex client every 3 s.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CalculatorService : KeepAliveService, ICalculator, IDuplexCalculator
    {
        /// <summary>
        /// Shared by the keep-alive handler on operation threads and the timer thread, so every
        /// access holds its lock.
        /// </summary>
        private readonly List<IKeepAlive> m_callbacks = new List<IKeepAlive>();
        private readonly Timer m_timer;

        public CalculatorService()
        {
            KeepAliveReceived += (sender, args) =>
            {
                // Only the duplex contract declares a callback contract, so keep-alives on the
                // simplex endpoint give no channel to keep.
                if (OperationContext.Current.EndpointDispatcher.ContractName != nameof(IDuplexCalculator))
                {
                    return;
                }

                var callback = OperationContext.Current.GetCallbackChannel<IKeepAlive>();
                lock (m_callbacks)
                {
                    // Clients keep sending keep-alives, so a channel already listed is not added
                    // again.
                    if (!m_callbacks.Contains(callback))
                    {
                        m_callbacks.Add(callback);
                    }
                }
            };
            // First fires after 3000 ms, then every 3000 ms; the field keeps the timer referenced
            // for the service's lifetime.
            m_timer = new Timer(SendKeepAlives, null, 3000, 3000);
        }

        public int Add(int a, int b) => a + b;

        private void SendKeepAlives(object state)
        {
            lock (m_callbacks)
            {
                // Callbacks are sent from this timer thread, never from inside an operation.
                foreach (var callback in m_callbacks.ToArray())
                {
                    try
                    {
                        callback.OneWayKeepAlive("Keep alive from the example's service");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Keep alive to a client failed, so it is dropped: {0}", e.Message);
                        m_callbacks.Remove(callback);
                    }
                }
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The service uses two ports; the default gives 45600 and 45601.
            var port = args.Length > 0 ? int.Parse(args[0]) : 45600;
            var simplexAddress = new Uri($"net.tcp://localhost:{port}/calculator");
            // Mono listens once on a port, so each endpoint has its own.
            var duplexAddress = new Uri($"net.tcp://localhost:{port + 1}/duplex");

            // One instance serves both endpoints, matching InstanceContextMode.Single.
            var host = new ServiceHost(new CalculatorService());
            host.AddServiceEndpoint(typeof(ICalculator), DefaultBindings.MakeDefaultTcpBinding(), simplexAddress);
            host.AddServiceEndpoint(typeof(IDuplexCalculator), DefaultBindings.MakeDefaultTcpBinding(), duplexAddress);
            host.Open();

            var simplex = new SimplexManagedClient<ICalculator>(simplexAddress, true);
            var duplex = new DuplexManagedClient<IDuplexCalculator, KeepAliveService>(new KeepAliveService(), duplexAddress, null);
            Console.WriteLine("Simplex client: 2 + 3 = {0}", simplex.Client.Add(2, 3));
            Console.WriteLine("Duplex client: 40 + 2 = {0}", duplex.Client.Add(40, 2));

            Console.WriteLine("Type a command, such as \"Network Clients Show\"; end the input to quit.");
            string line;
            // ReadLine returns null at end of input, which ends the loop.
            while ((line = Console.ReadLine()) != null)
            {
                Singleton<Interp>.Instance.Execute(line);
            }

            // Clients close before the host goes away, while it still listens.
            simplex.Dispose();
            duplex.Dispose();
            // Closing a host can hang under Mono while a duplex session is open, so it is aborted.
            host.Abort();
        }
    }
}
