using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using PRIRORA.NetworkUtils;
using PRIRORA.NetworkUtils.Platform;
using PRIRORA.Severity;
using PRIRORA.UtilsLib;

namespace NetworkClientManager
{
    /// <summary>
    /// The intention of this is that the build will replace this file with a new one with the
    /// current <see cref="AssemblyFileVersionAttribute" />.  This should keep the assembly version
    /// and the build version in lockstep.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Local
    // That's OK, this is just here to have a place to slide version information.
    internal class AssemblyInfoAttribute : Attribute
    {
        /// <summary />
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}


namespace PRIRORA.NetworkClientManagerLib
{
    /// <summary>
    /// This is shared non-generic method and static items.
    /// </summary>
    public abstract class ManagedClient
    {
        #region Fields

        /// <summary>
        /// Numbers every client created in the process, starting at 1; the lock below keeps the
        /// numbers unique across threads.
        /// </summary>
        private static int s_count;
        private readonly DateTime m_startTime = DateTime.Now;
        protected readonly Uri m_address;
        private readonly int m_number;
        protected readonly object m_clientLock = new object();
        private static readonly object s_countLock = new object();

        #endregion

        #region Constructors

        /// <summary>
        /// Shared set of items.
        /// </summary>
        /// <param name="address">Keep track of where we are from.</param>
        protected ManagedClient(Uri address)
        {
            lock (s_countLock)
            {
                m_number = ++s_count;
            }

            m_address = address;
        }

        #endregion

        #region Properties

        /// <summary>
        /// To serialize sends to client.
        /// </summary>
        public object ClientLock => m_clientLock;

        #endregion

        #region Methods

        /// <summary>
        /// Give descendants a way to broadcast they have faulted or closed.
        /// </summary>
        protected void RaiseHasFaultedOrClosed()
        {
            // The event is raised on a thread-pool task, so a handler can call back into this
            // client (for example Close, which takes m_clientLock) without deadlocking the channel
            // event thread. Handler exceptions are only logged.
            Task.Run(() =>
                     {
                         try
                         {
                             ThreadManager.AddAndSetDebugName("ManagedClient.RaiseHasFaultedOrClosed");
                             HasFaultedOrClosed?.Invoke(this, new EventArgs());
                         }
                         catch (Exception e)
                         {
                             Trace.TraceEvent(TraceEventType.Error, 0, "RaiseHasFaultedOrClosed: Got exception: {0}", 
                                 e);
                         }
                         finally
                         {
                             ThreadManager.ClearDebugName();
                         }
                     }
                     );
        }

        /// <summary>
        /// This is fired under any of the following conditions.
        /// 1) One of our outgoing messages cannot be sent (never started or went down).
        /// 2) An existing duplex client has been closed (maybe a problem).
        /// 3) An existing duplex client has Faulted (something went wrong).
        /// </summary>
        public event EventHandler HasFaultedOrClosed;

        #endregion

        #region Overrides

        /// <summary>
        /// This writes the non-generic things here to the <see cref="Console"/> through the <see cref="Interp"/>.
        /// </summary>
        /// <param name="preamble">This is the way we keep everything organized through the indent version used.</param>
        public virtual void Show(string preamble)
        {
            // Each client is printed under the given indent with its number, address, creation
            // time and elapsed lifetime.
            Console.WriteLine("{0}Number {1}", preamble, m_number);
            Console.WriteLine("{0}Address \"{1}\"", preamble, m_address);
            Console.WriteLine("{0}Created at {1} alive for {2}", preamble, m_startTime, DateTime.Now - m_startTime);
        }

        /// <summary>
        /// Make it pretty and human readable.
        /// </summary>
        public override string ToString()
        {
            return "#" + m_number + " Addr=" + m_address;
        }

        #endregion

        /// <summary>
        /// Throws NullReferenceException if the client was constructed with a null address.
        /// </summary>
        public string Host => m_address.Host;

        /// <inheritdoc />
        public abstract bool ConnectedOk { get; }

        /// <inheritdoc />
        public abstract void Close();

        /// <inheritdoc />
        public abstract void Abort();

        /// <summary>
        /// The will allow sharing of all common navel gazing, and debugging tracing bits.
        /// </summary>
        protected abstract SeverityTraceSource Trace { get; }
    }

    /// <summary>
    /// This abstract class handles a lot of the hard work of making a <see cref="IDisposable" />
    /// wrapper around <see cref="ChannelFactory" /> and the client for which is it made.  There are
    /// also allowances here that if things go really wrong, exceptions are handled as gracefully as possible.
    /// <para/>
    /// This also handles a "keepalive" timer that (since the client gets handed round) will be
    /// handled at the stack or service level shared by anyone using that same client.
    /// <para/>
    /// Just be sure to check <see cref="ConnectedOk" /> and/or wait for the
    /// <see cref="ManagedClient.HasFaultedOrClosed" /> event to see if there are any problems.
    /// </summary>
    /// <typeparam name="T">
    /// This is the payload type that should be defined by a <see cref="ServiceContractAttribute" />.
    /// </typeparam>
    public abstract class ManagedClient<T> : ManagedClient, IDisposable
        where T : class, IKeepAlive
    {
        #region Fields

        private bool m_disposed;
        protected T m_client;
        protected ChannelFactory m_factory;
        private Timer m_keepAliveTimer;
        private bool m_added;

        /// <summary>
        /// The first keep-alive fires 10 s after construction, and each later one 2 s after the
        /// previous one finishes. The timer is one-shot and is re-armed in SendKeepAlive, so sends
        /// never overlap.
        /// </summary>
        protected readonly TimeSpan m_initialKeepAliveDelay = TimeSpan.FromSeconds(10);
        protected readonly TimeSpan m_keepAliveDelay = TimeSpan.FromSeconds(2);
        private readonly object m_keepAliveTimerLock = new object();
        private readonly object m_addedLock = new object();

        #endregion

        #region Constructors

        /// <summary>
        /// Keep track of useful information for the manager of this class.
        /// </summary>
        /// <param name="address">End point address for this client manager.</param>
        /// <param name="useKeepAlive">
        /// NOTE: This has to be supported on the service side, specifically, running <code>KeepAlive(String)</code>
        /// all the time would be the simpler way to support this.
        /// </param>
        protected ManagedClient(Uri address, bool useKeepAlive) : base(address)
        {
            // This registers with the singleton before the derived constructor builds the channel.
            // An instance whose channel setup fails therefore stays listed until Close or Dispose
            // removes it.
            lock (m_addedLock)
            {
                NetworkClientManager.Instance.AddClient(this);
                m_added = true;
            }

            if (useKeepAlive)
            {
                lock (m_keepAliveTimerLock)
                {
                    // Timeout.InfiniteTimeSpan as the period makes the timer fire only once;
                    // SendKeepAlive re-arms it.
                    m_keepAliveTimer = new Timer(SendKeepAlive, null, m_initialKeepAliveDelay, Timeout.InfiniteTimeSpan);
                }
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// This is used for keeping track of this <see cref="ManagedClient"/>.
        /// </summary>
        private string DebugString()
        {
            return "ManagedClient<" + typeof(T).ToString().Substring(typeof(T).ToString().LastIndexOf('.') + 1) + ">";
        }

        #endregion Overrides

        #region Properties

        /// <summary>
        ///     The client that is created in <see cref="ChannelFactory.CreateChannel(EndpointAddress)" />.
        /// </summary>
        public T Client => m_client;

        #endregion

        /// <summary>
        /// This handles closing the client as a result of <see cref="ICommunicationObject.Closed" />
        /// or <see cref="ICommunicationObject.Faulted" />.  Call <see cref="Close"/> and then call
        /// <see cref="ManagedClient.RaiseHasFaultedOrClosed"/>.  This allows us to deal with out side
        /// closing or faulting of our <param name="sender">"client"</param>
        /// </summary>
        /// <param name="sender">Client that has Faulted or Closed</param>
        /// <param name="args">(Not used here.)</param>
        protected void OnClosedOrFaulted(object sender, EventArgs args)
        {
            // Close unhooks these handlers before closing the channel, so the Closed event raised
            // by that close does not re-enter this method.
            Close();
            RaiseHasFaultedOrClosed();
        }

        /// <summary>
        /// Descendants should override this.
        /// </summary>
        /// <returns>True if it is ok to send a one way keep alive.</returns>
        protected virtual bool UseOneWayKeepAlive()
        {
            // Base behaviour always uses the blocking KeepAlive call.
            return false;
        }

        /// <inheritdoc />
        public override bool ConnectedOk
        {
            get
            {
                lock (m_clientLock)
                {
                    // Created, Opening and Opened all count as connected, so a channel that has
                    // not yet been opened still reports true.
                    return m_client != null
                           && ((IClientChannel)m_client).State != CommunicationState.Closed
                           && ((IClientChannel)m_client).State != CommunicationState.Closing
                           && ((IClientChannel)m_client).State != CommunicationState.Faulted;
                }
            }
        }

        /// <summary>
        /// This is a periodic Keep Alive sent in its own thread.
        /// </summary>
        /// <param name="state">(Not used here)</param>
        protected void SendKeepAlive(object state)
        {
            try
            {
                ThreadManager.AddAndSetDebugName("ManagedClient" + DebugString() + ".SendKeepAlive");
                // Holding the client lock serialises the keep-alive with other sends that use
                // ClientLock, and with Close, which nulls m_client.
                lock (m_clientLock)
                {
                    if (m_client != null)
                    {
                        // Stays null if the failure happened before a call was chosen, such as
                        // while building the message; the log then says "no".
                        bool? useOneWay = null;
                        try
                        {
                            var message =
                                "Keep alive from " + typeof(T) + " (on " +
                                Singleton<HostNetworkInfo>.Instance.GetMainOrLoopbackIpAddress() + ")";
                            if (UseOneWayKeepAlive())
                            {
                                useOneWay = true;
                                // The method is picked on every tick, so one client can switch
                                // between one-way and blocking from one tick to the next.
                                m_client.OneWayKeepAlive(message);
                            }
                            else
                            {
                                useOneWay = false;
                                m_client.KeepAlive(message);
                            }
                        }
                        catch (Exception e)
                        {
                            Trace.TraceEvent(TraceEventType.Error, 0,
                                             "SendKeepAlive: Sending " + 
                                             (useOneWay != null ? (useOneWay.Value ? "one-way" : "blocking") : "no") + 
                                             " keep alive failed with: " + e.Message);
                            // Aborting a failed channel raises its Closed event, and
                            // OnClosedOrFaulted then closes this client and raises
                            // HasFaultedOrClosed.
                            try
                            {
                                ((ICommunicationObject)m_client)?.Abort();
                            }
                            catch (Exception exception)
                            {
                                Trace.TraceEvent(TraceEventType.Error, 0, 
                                    $"SendKeepAlive: Exception aborting failed client {exception}");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceEvent(TraceEventType.Error, 0, $"SendKeepAlive: Unexpected exception: {e}");
            }
            finally
            {
                try
                {
                    lock (m_keepAliveTimerLock)
                    {
                        // The timer is re-armed even after a failure. If Close has already
                        // disposed the timer and set it to null, the ?. skips the re-arm, so no
                        // further ticks occur.
                        m_keepAliveTimer?.Change(m_keepAliveDelay, Timeout.InfiniteTimeSpan);
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceEvent(TraceEventType.Error, 0, $"SendKeepAlive: Exception resetting timer {e}");
                }

                ThreadManager.ClearDebugName();
            }
        }

        /// <inheritdoc />
        public override void Close()
        {
            lock (m_clientLock)
            {
                if (m_client != null)
                {
                    try
                    {
                        var clientChannel = (IClientChannel)m_client;
                        // A faulted channel cannot be closed gracefully, so it and its factory are
                        // aborted.
                        if (clientChannel.State == CommunicationState.Faulted)
                        {
                            AbortClientChannel(clientChannel);
                            AbortClientChannelFactory();
                        }
                        else
                        {
                            if (clientChannel.State != CommunicationState.Closed)
                            {
                                try
                                {
                                    // Remove our event handler.
                                    clientChannel.Closed -= OnClosedOrFaulted;
                                    clientChannel.Faulted -= OnClosedOrFaulted;

                                    // Close the client.
                                    if (clientChannel.State == CommunicationState.Opened)
                                    {
                                        // A graceful close is tried only from Opened, and waits at
                                        // most 5 s; from any other state it aborts straight away.
                                        clientChannel.Close(new TimeSpan(0, 0, 5));
                                    }
                                    else
                                    {
                                        clientChannel.Abort();
                                    }
                                }
                                catch (CommunicationObjectFaultedException faultException)
                                {
                                    if (Trace.Switch.ShouldTrace(TraceEventType.Information))
                                    {
                                        Trace.TraceEvent(TraceEventType.Information, 0,
                                                         $"Close: Got a CommunicationObjectFaultedException closing client: {faultException}");
                                    }
                                    clientChannel.Abort();
                                }
                                catch (TimeoutException timeout)
                                {
                                    if (Trace.Switch.ShouldTrace(TraceEventType.Information))
                                    {
                                        Trace.TraceEvent(TraceEventType.Information, 0,
                                            $"Close: Got a TimeoutException closing client: {timeout}");
                                    }
                                    clientChannel.Abort();
                                }
                                catch (CommunicationException communicationException)
                                {
                                    if (Trace.Switch.ShouldTrace(TraceEventType.Information))
                                    {
                                        Trace.TraceEvent(TraceEventType.Information, 0,
                                            $"Close: Got a CommunicationException closing client: {communicationException}");
                                    }
                                    clientChannel.Abort();
                                }
                                catch (Exception e)
                                {
                                    Trace.TraceEvent(TraceEventType.Error, 0,
                                                     $"Close: Exception closing client for endpoint {m_address} was {e.Message}");
                                    clientChannel.Abort();
                                }

                                try
                                {
                                    // The factory is closed even after the channel was aborted,
                                    // and aborted if closing it throws.
                                    m_factory.Close();
                                }
                                catch (Exception e)
                                {
                                    Trace.TraceEvent(TraceEventType.Error, 0,
                                                     $"Close: Exception closing factory for endpoint {m_address} was {e.Message}");
                                    m_factory.Abort();
                                }
                            }
                            else
                            {
                                // The handlers are still unhooked, so a channel that closed
                                // without our event running does not keep a reference to this
                                // instance, and the factory is aborted so that it is not left open.
                                Trace.TraceEvent(TraceEventType.Error, 0, "Close: Client was already closed!");

                                // Should not be here, but if we are closed, remove our event handler.
                                clientChannel.Closed -= OnClosedOrFaulted;
                                clientChannel.Faulted -= OnClosedOrFaulted;
                                AbortClientChannelFactory();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.TraceEvent(TraceEventType.Error, 0,
                                         $"Close: Exception during close for endpoint {m_address} was {e}");
                    }
                    finally
                    {
                        // The fields are always nulled, even if closing threw, so the teardown
                        // runs only once while later calls only reach the timer and registration
                        // steps.
                        m_client = null;
                        m_factory = null;
                    }
                }
            }

            // The timer is disposed after the client lock is released, so a keep-alive tick
            // waiting on the client lock can finish and find m_client null.
            lock (m_keepAliveTimerLock)
            {
                if (m_keepAliveTimer != null)
                {
                    m_keepAliveTimer.Dispose();
                    m_keepAliveTimer = null;
                }
            }

            // Remove our client.
            lock (m_addedLock)
            {
                // m_added keeps this client from being removed from the manager twice when Close
                // runs again, for example from Dispose after a fault.
                if (m_added)
                {
                    NetworkClientManager.Instance.RemoveClient(this);
                    m_added = false;
                }
            }
        }

        /// <summary>
        /// Abort the <see cref="ManagedClient{T}"/>.  This is used when things go really south
        /// and you need to clean things up right away.
        /// </summary>
        public override void Abort()
        {
            // Unlike Close, this does not dispose the keep-alive timer or unregister from the
            // manager; later ticks find m_client null and just re-arm.
            lock (m_clientLock)
            {
                if (m_client != null)
                {
                    try
                    {
                        var clientChannel = (IClientChannel)m_client;
                        AbortClientChannel(clientChannel);
                        AbortClientChannelFactory();
                    }
                    catch (Exception e)
                    {
                        Trace.TraceEvent(TraceEventType.Error, 0,
                            $"Abort: Exception during close for endpoint {m_address} was {e}");
                    }
                    finally
                    {
                        m_client = null;
                        m_factory = null;
                    }
                }
            }
        }

        /// <summary>
        /// Abort a client while handling exceptions.
        /// </summary>
        private void AbortClientChannel(ICommunicationObject channel)
        {
            // The handlers are removed before Abort so that aborting does not run
            // OnClosedOrFaulted and raise HasFaultedOrClosed.
            try
            {
                // Remove our event handler.
                channel.Closed -= OnClosedOrFaulted;
                channel.Faulted -= OnClosedOrFaulted;

                // We are in bad shape. Just abort client.
                channel.Abort();
            }
            catch (Exception e)
            {
                Trace.TraceEvent(TraceEventType.Error, 0,
                    $"AbortClientChannel: Exception aborting client for endpoint {m_address} was {e.Message}");
            }
        }

        /// <summary>
        /// Abort our factory while handling exceptions.
        /// </summary>
        private void AbortClientChannelFactory()
        {
            try
            {
                m_factory.Abort();
            }
            catch (Exception e)
            {
                Trace.TraceEvent(TraceEventType.Error, 0,
                                    $"AbortClientChannelFactory: Exception aborting factory for endpoint {m_address} was {e.Message}");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // Only an explicit Dispose closes the client, and m_disposed stops a second
                    // Dispose from closing again.
                    Close();
                }
            }

            m_disposed = true;
        }

        /// <summary>
        /// This implements the <see cref="IDisposable" /> interface and closes the client and factory.
        /// </summary>
        public void Dispose()
        {
            // This passes the method onto the one that is virtual and overridable in descendants.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This writes the non-generic things here to the <see cref="Console"/> through the <see cref="Interp"/>.
        /// </summary>
        /// <param name="preamble">This is the way we keep everything organized through the indent version used.</param>
        public override void Show(string preamble)
        {
            // This reads m_client without taking the client lock; if Close runs at the same time,
            // "Null Client" may be printed.
            Console.WriteLine("{0}  State {1}", preamble, ((IClientChannel)m_client)?.State.ToString() ?? "Null Client");
            base.Show("  " + preamble);
        }

        public override string ToString()
        {
            return base.ToString() + " State=" + (((IClientChannel)m_client)?.State.ToString() ?? "Null Client");
        }
    }
}
