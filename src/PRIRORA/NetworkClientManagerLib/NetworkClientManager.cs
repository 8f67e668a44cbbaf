using System;
using System.Collections.Generic;
using System.Diagnostics;
using PRIRORA.CmdInterp;
using PRIRORA.Severity;
using PRIRORA.UtilsLib;

namespace PRIRORA.NetworkClientManagerLib
{
    /// <summary>
    /// This is used to keep track of "singleton" clients.  We will build
    /// up a list of them here, and we will add terminal commands to show all the ones we have.
    /// In this way, our main application can keep track of which ones it has used.
    /// </summary>
    public class NetworkClientManager
    {
        #region Fields

        private readonly List<ManagedClient> m_clients = new List<ManagedClient>();
        /// <summary>
        /// Created on first use of Instance; the default Lazy mode is thread-safe, so only one
        /// manager and one set of commands exist.
        /// </summary>
        private static readonly Lazy<NetworkClientManager> s_lazy = new Lazy<NetworkClientManager>();
        private static readonly SeverityTraceSource s_trace = new SeverityTraceSource(nameof(NetworkClientManager));

        #endregion

        #region Constructors

        /// <summary>
        /// Be sure to add the terminal commands.
        /// </summary>
        public NetworkClientManager()
        {
            // The commands are registered once, when the singleton is first created, that is when
            // the first ManagedClient is constructed.
            AddTerminalCommands();
        }

        #endregion

        #region Statics

        /// <summary>
        /// Get singleton instance.
        /// </summary>
        public static NetworkClientManager Instance => s_lazy.Value;

        #endregion

        /// <summary>
        /// Entry point for a new <see cref="ManagedClient{T}"/> to be added to the list.
        /// </summary>
        /// <param name="managedClient">We will be keeping track of the new managed client.</param>
        public void AddClient(ManagedClient managedClient)
        {
            lock (m_clients)
            {
                m_clients.Add(managedClient);
            }
        }

        /// <summary>
        /// Entry point for a new <see cref="ManagedClient{T}"/> to be removed from the list.
        /// </summary>
        /// <param name="managedClient">We will be keeping track of the new managed client.</param>
        public void RemoveClient(ManagedClient managedClient)
        {
            lock (m_clients)
            {
                if (!m_clients.Remove(managedClient))
                {
                    // A missing entry is only logged; the ManagedClient base guards with m_added
                    // so its own removals are not duplicated.
                    s_trace.TraceEvent(TraceEventType.Error, 0, "RemoveClient: Could not find client to remove {0}", managedClient);
                }
            }
        }

        /// <summary>
        /// This provides a copy of the clients so we can show them on the <see cref="Console"/> safely
        /// with respect to the <see cref="m_clients"/>.
        /// </summary>
        private IEnumerable<ManagedClient> GetClientList()
        {
            lock (m_clients)
            {
                // The snapshot is taken under the lock, so Show calls, which may block on each
                // client's lock, run without holding m_clients.
                return new List<ManagedClient>(m_clients);
            }
        }

        /// <summary>
        /// Builds a new <see cref="CmdLevel"/> that can show our stats.
        /// NOTE: Please check that our commands don't collide with anything that might already be existing.
        /// </summary>
        private void AddTerminalCommands()
        {
            // FindOrAddLevel reuses an existing "Network" level; the "Clients" level itself is
            // added without a collision check.
            var topLevel = Singleton<Interp>.Instance.FindOrAddLevel("Network", "Network commands.");
            var level = new CmdLevel("Clients", "Network Client Manager - see what clients we have.");
            level.AddCmd(new Cmd("Show", "Show information on all the clients we have.", ShowCmd));
            topLevel.AddCmd(level);
        }

        /// <summary>
        /// Write this classes information to the <see cref="Console"/> using the <see cref="Interp"/>.
        /// </summary>
        private void ShowCmd()
        {
            Console.WriteLine("Clients in use by this application:");
            Console.WriteLine();
            // Clients are listed in creation order, since each one is added when its base
            // constructor runs.
            foreach (var client in GetClientList())
            {
                client.Show("    ");
                Console.WriteLine();
            }
        }
    }
}
