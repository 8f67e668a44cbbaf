using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using PRIRORA.NetworkUtils;
using PRIRORA.NetworkUtils.Platform;
using PRIRORA.Severity;
using PRIRORA.UtilsLib;

namespace PRIRORA.NetworkClientManagerLib
{
    /// <summary>
    ///     This class handle a nicely <see cref="IDisposable" /> wrapper around
    ///     <see cref="DuplexChannelFactory{T}" /> and the client for which is it made.  There are
    ///     also allowances here that if things go really wrong, exceptions are handled as
    ///     gracefully as possible.  Just be sure to check <see cref="ManagedClient.ConnectedOk" />
    ///     and/or wait for the <see cref="ManagedClient.HasFaultedOrClosed" /> event to see if
    ///     there are any problems.
    /// </summary>
    /// <typeparam name="T">
    ///     This is the payload type that should be defined by a <see cref="ServiceContractAttribute" />.
    /// </typeparam>
    /// <typeparam name="TCallback">
    ///     This is the optional/user defined callback interface for the duplex service.
    /// </typeparam>
    public class DuplexManagedClient<T, TCallback> : ManagedClient<T>
        where T : class, IKeepAlive
        where TCallback : class
    {
        #region Fields

        // This is a cheat to look for a duplex keep alive in the keep alive timer frame.
        // The keep alive is based on messages received only if we know they are expected.
        private int m_lastKeepAliveReceivedTicks;

        /// <summary>
        /// Time span in milli-seconds from last keep alive received.  If we have had a bilateral
        /// keep alive from a known client in this period, we will skip the explicit keep alive.
        /// </summary>
        private const int KeepAliveTimeFrameMs = 30 * 1000;

        // Local, duplex keep live is handled on the proxies.  That is received as a message
        // from the server proxy we expect a server side proxy message to come though.
        // There is no method we have to call to check for this here.
        private bool m_expectingDuplexKeepAlive;

        // The callback object that the client will call back.
        private TCallback m_callbackHandler;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor. This generates a client and makes our message handler its callback handler.
        /// </summary>
        /// <param name="callbackHandler">This is our callback object that the client will call back.</param>
        /// <param name="address">
        ///     This is the <see cref="Uri" /> that contains the stack object destination.
        /// </param>
        /// <param name="behaviorReplacer">
        ///     This is an optional <see cref="OperationBehaviorReplacer" /> that replaces our serializer
        ///     <see cref="IOperationBehavior" />s.
        /// </param>
        /// <param name="bindings">
        ///     This is an enumeration of <see cref="Binding" />s to choose from.  The
        ///     <see cref="Binding.Scheme" /> will be matched against <see cref="Uri.Scheme" />.  In the
        ///     case of more than on <see cref="Binding" /> for each scheme, the first one found in the
        ///     enumeration is used.  If none are found, we'll just use the defaults given by
        ///     <see cref="DefaultBindings.MakeDefaultTcpBinding" />, or
        ///     <see cref="DefaultBindings.MakeDefaultNetPipeBinding" /> to match the <see cref="Uri.Scheme" />.
        ///     If none of those, then we give up!
        /// </param>
        public DuplexManagedClient(TCallback callbackHandler, Uri address, OperationBehaviorReplacer behaviorReplacer,
            params Binding[] bindings) : base(address, true)
        {
            // Stored so Close can unhook the keep-alive event later; the InstanceContext below
            // holds its own reference for WCF callbacks.
            m_callbackHandler = callbackHandler;

            try
            {
                // A binding passed in for the address scheme wins over the built-in defaults; only
                // net.tcp and net.pipe have defaults, so any other scheme with no matching binding
                // gives null.
                var bind = FindDuplexBinding(address, bindings);

                if (bind == null)
                {
                    // On this early return m_factory and m_client stay null, so ConnectedOk
                    // reports false and the keep-alive timer started by the base constructor finds
                    // no client and just re-arms.
                    Trace.TraceEvent(TraceEventType.Error, 0, $"Could not determine Scheme for address {address}");
                    return;
                }

                if (bind.Scheme == Uri.UriSchemeNetTcp)
                {
                    // For net.tcp the endpoint carries an SPN identity built from an empty string
                    // instead of the bare address used for other schemes.
                    var ep = new EndpointAddress(address, EndpointIdentity.CreateSpnIdentity(""));
                    m_factory = new DuplexChannelFactory<T>(new InstanceContext(callbackHandler), bind, ep);
                }
                else
                {
                    m_factory = new DuplexChannelFactory<T>(new InstanceContext(callbackHandler), bind, address.AbsoluteUri);
                }

                // The replacement is applied to the contract before CreateChannel, so the channel
                // created below picks it up.
                if (behaviorReplacer != null)
                {
                    // This will generate a new OperationBehavior when connection is made.
                    behaviorReplacer.ReplaceOperationContractBehavior(m_factory.Endpoint.Contract);
                }

                // The client lock is held while the channel is created and the first call is made,
                // so a keep-alive timer tick or a Close on another thread waits until construction
                // is finished.
                lock (m_clientLock)
                {
                    // Closed and Faulted are hooked straight after creation, so a fault during the
                    // initial call below already runs OnClosedOrFaulted, which nulls m_client and
                    // removes this instance from the manager.
                    m_client = ((DuplexChannelFactory<T>)m_factory).CreateChannel();

                    ((ICommunicationObject)m_client).Closed += OnClosedOrFaulted;
                    ((ICommunicationObject)m_client).Faulted += OnClosedOrFaulted;

                    // Open server, if we need to (not WCF close but making our server aware).
                    // This is done sp the server knows what is happening.  If the server goes down, this
                    // client will have been recreated (no "same client").  Start with keep alive due to authorization.
                    try
                    {
                        var msg = "Initial keep alive from " + typeof(T) + " (on " + Singleton<HostNetworkInfo>.Instance.GetMainOrLoopbackIpAddress() + ")";
                        // This blocking call is the first traffic on the channel. A failure is
                        // only logged, and the object stays alive even if the channel has faulted.
                        var result = m_client.KeepAlive(msg);
                        Trace.TraceEvent(TraceEventType.Information, 0, $"Initial keep-alive returned \"{result}\"");
                    }
                    catch (Exception e)
                    {
                        Trace.TraceEvent(TraceEventType.Error, 0,
                            $"Subscribing to address \"{address}\" failed: {e}");
                    }

                    // Duplex keep-alive is expected only when the callback handler is a
                    // KeepAliveService. With any other handler m_lastKeepAliveReceivedTicks stays
                    // 0 and the keep-alive timer keeps using the blocking call.
                    if (callbackHandler is KeepAliveService cbhKeepAlive)
                    {
                        Trace.TraceEvent(TraceEventType.Information, 0, "Callback handler is a KeepAliveService (duplex keep alive)");
                        cbhKeepAlive.KeepAliveReceived += KeepAliveReceived;
                        m_expectingDuplexKeepAlive = true;
                    }
                    else
                    {
                        Trace.TraceEvent(TraceEventType.Information, 0, "Callback handler is not a KeepAliveService (no duplex keep alive)");
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure is swallowed after logging, so callers must check ConnectedOk
                // rather than expect an exception from the constructor.
                Trace.TraceEvent(TraceEventType.Error, 0, $"Failed to open client: {e}");
            }
        }

        #endregion

        #region Overrides

        /// <inheritdoc />
        protected override SeverityTraceSource Trace
        {
            get
            {
                // The static cache is shared by every generic instantiation of this class, so it
                // is locked. Each type pair gets one trace source, keyed like
                // "DuplexManagedClient<IFoo, IBar>".
                lock (s_traceSources)
                {
                    var key = "DuplexManagedClient" + DebugString();

                    if (s_traceSources.TryGetValue(key, out var traceSource))
                    {
                        return traceSource;
                    }

                    // A new source starts at Warning level, so the Information and Verbose traces
                    // in this class are off unless configuration raises the level.
                    traceSource = new SeverityTraceSource(key, SourceLevels.Warning);

                    s_traceSources.Add(key, traceSource);
                    return traceSource;
                }
            }
        }

        #endregion Overrides

        #region Implementation

        private static readonly Dictionary<string, SeverityTraceSource> s_traceSources =
            new Dictionary<string, SeverityTraceSource>();

        /// <summary>
        /// Handle the event from the callback handler of we received a keep-alive from a particular
        /// proxy on a particular host.  We will remember this so we can take advantage of it!
        /// </summary>
        /// <param name="sender">Objects sending the event.</param>
        /// <param name="keepAliveReceivedEventArgs">Keep-alive argument information.</param>
        private void KeepAliveReceived(object sender, KeepAliveService.KeepAliveReceivedEventArgs keepAliveReceivedEventArgs)
        {
            Trace.TraceEvent(TraceEventType.Verbose, 0, "KeepAliveReceived: Keep alive message \"" +
                                                        keepAliveReceivedEventArgs.KeepAliveMessage + 
                                                        "\" received from " + keepAliveReceivedEventArgs.SenderIpAddress);
            // Environment.TickCount is milliseconds since boot as an int, and it wraps to negative
            // after about 24.9 days. UseOneWayKeepAlive takes the time since this value as an
            // unsigned difference, which holds across the wrap; 0 means none received yet.
            m_lastKeepAliveReceivedTicks = Environment.TickCount;
        }

        /// <inheritdoc />
        public override void Close()
        {
            // The event is unhooked only if it was hooked in the constructor, so the handler never
            // keeps this instance alive after Close.
            if (m_expectingDuplexKeepAlive)
            {
                if (m_callbackHandler is KeepAliveService cbhKeepAlive)
                {
                    Trace.TraceEvent(TraceEventType.Error, 0, "Close: De-register keep-alive callback.");
                    cbhKeepAlive.KeepAliveReceived -= KeepAliveReceived;
                }
                else
                {
                    Trace.TraceEvent(TraceEventType.Error, 0, $"Close: Could not de-register keep-alive callback.");
                }
            }
            base.Close();
        }

        /// <summary>
        /// This is used for keeping track of this client by its payload and callback types.
        /// </summary>
        private string DebugString()
        {
            // Strips the namespace, so "A.B.IFoo" becomes "IFoo". A nested type name keeps its "+"
            // part, because only the last '.' is used.
            return "<" + typeof(T).ToString().Substring(typeof(T).ToString().LastIndexOf('.') + 1) + ", " +
                   typeof(TCallback).ToString().Substring(typeof(TCallback).ToString().LastIndexOf('.') + 1) + ">";
        }

        /// <summary>
        /// Checks the duplex bindings to see if there is one that matches the URI.  If a matching scheme is
        /// found it is returned, if not the default one for the scheme is returned.  If there is no default
        /// for the scheme, then null is returned.
        /// </summary>
        /// <param name="address">Address used to determine URI scheme.</param>
        /// <param name="bindings">Bindings to check for matches and/or compliance.</param>
        private Binding FindDuplexBinding(Uri address, IEnumerable<Binding> bindings)
        {
            Binding result = null;

            if (bindings != null)
            {
                // Only the first binding whose Scheme matches is used; later bindings for the same
                // scheme are ignored.
                result = bindings.FirstOrDefault(bind => bind.Scheme == address.Scheme);
            }

            if (result == null)
            {
                // If the scheme is TCP, use the default one for TCP.
                if (address.Scheme == Uri.UriSchemeNetTcp)
                {
                    result = DefaultBindings.MakeDefaultTcpBinding();
                }

                // If the scheme is named pipe, use the default one for named pipes.
                if (address.Scheme == Uri.UriSchemeNetPipe)
                {
                    result = DefaultBindings.MakeDefaultNetPipeBinding();
                }
            }
            return result;
        }

        /// <inheritdoc />
        protected override bool UseOneWayKeepAlive() 
            => m_lastKeepAliveReceivedTicks != 0
               && (uint)(Environment.TickCount - m_lastKeepAliveReceivedTicks) < KeepAliveTimeFrameMs;

        #endregion

        /// <inheritdoc />
        public override void Show(string preamble)
        {
            // The client lock keeps the state lines and the base output consistent with one
            // another while a keep-alive or Close runs on another thread.
            lock (m_clientLock)
            {
                Console.WriteLine($"{preamble}Client for {typeof(T)} with callback {typeof(TCallback)}");
                Console.WriteLine($"{preamble}Expecting duplex keep-alive {m_expectingDuplexKeepAlive}");
                Console.WriteLine($"{preamble}Last keep-alive ticks {m_lastKeepAliveReceivedTicks}");
                Console.WriteLine($"{preamble}Use one-way keep-alive {UseOneWayKeepAlive()}");
                base.Show(preamble + "  ");
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return base.ToString() + " For=" + typeof(T) + " C/B=" + typeof(TCallback);
        }
    }
}
