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
    ///     <see cref="ChannelFactory{T}" /> and the client for which is it made.  There are also
    ///     allowances here that if things go really wrong, exceptions are handled as gracefully
    ///     as possible.  Just be sure to check <see cref="ManagedClient.ConnectedOk" /> and/or wait
    ///     for the <see cref="ManagedClient.HasFaultedOrClosed" /> event to see if there are any problems.
    /// </summary>
    /// <typeparam name="T">
    ///     This is the payload type that should be defined by a <see cref="ServiceContractAttribute" />.
    /// </typeparam>
    public class SimplexManagedClient<T> : ManagedClient<T>
        where T : class, IKeepAlive
    {
        #region Constructors

        /// <summary>
        ///     Constructor. This generates a client.
        /// </summary>
        /// <param name="address">
        ///     This is the <see cref="Uri" /> that contains the stack object destination.
        /// </param>
        /// <param name="useKeepAlive">
        ///     This is used to determine if we are supposed to send keep alive messages.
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
        public SimplexManagedClient(Uri address, bool useKeepAlive, params Binding[] bindings) : base(address, useKeepAlive)
        {
            // A failure leaves m_client null, so ConnectedOk reports false; this constructor never
            // throws to the caller.
            try
            {
                var bind = FindSimplexBinding(address, bindings);

                if (bind == null)
                {
                    Trace.TraceEvent(TraceEventType.Error, 0, 
                        "SimplexManagedClient{0}: Could not determine Scheme for address {1}", DebugString(), address);
                    return;
                }

                if (bind.Scheme == Uri.UriSchemeNetTcp)
                {
                    // As in the duplex client, net.tcp endpoints carry an SPN identity built from
                    // an empty string, and other schemes use the plain absolute URI.
                    var ep = new EndpointAddress(address, EndpointIdentity.CreateSpnIdentity(""));
                    m_factory = new ChannelFactory<T>(bind, ep);
                }
                else
                {
                    m_factory = new ChannelFactory<T>(bind, address.AbsoluteUri);
                }

                lock (m_clientLock)
                {
                    m_client = ((ChannelFactory<T>)m_factory).CreateChannel();

                    ((ICommunicationObject)m_client).Closed += OnClosedOrFaulted;
                    ((ICommunicationObject)m_client).Faulted += OnClosedOrFaulted;

                    // Open server, if we need to (not WCF close but making our server aware).
                    // This is done sp the server knows what is happening.  If the server goes down, this
                    // client will have been recreated (no "same client").
                    try
                    {
                        // The first blocking call is made only when keep-alive is on; otherwise
                        // the channel opens on its first real call.
                        if (useKeepAlive)
                        {
                            var msg = "Initial keep alive from " + typeof(T) + " (on " + 
                                      Singleton<HostNetworkInfo>.Instance.GetMainOrLoopbackIpAddress() + ")";
                            // A fault here runs OnClosedOrFaulted through the handlers hooked
                            // above, and the error is then logged below.
                            var result = m_client.KeepAlive(msg);
                            Trace.TraceEvent(TraceEventType.Information, 0, 
                                "SimplexManagedClient{0}: Initial keepalive returned \"{1}\"", DebugString(), result);
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.TraceEvent(TraceEventType.Error, 0, 
                            "SimplexManagedClient{0}: Subscribing to address \"{1}\" failed: {2}", DebugString(), address, e);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceEvent(TraceEventType.Error, 0, 
                    "SimplexManagedClient{0}: Failed to open client {1}", DebugString(), e);
            }
        }
        #endregion

        #region Overrides

        private static readonly Dictionary<string, SeverityTraceSource> s_traceSources =
            new Dictionary<string, SeverityTraceSource>();

        /// <inheritdoc />
        protected override SeverityTraceSource Trace
        {
            get
            {
                // The cache is separate from the duplex client's cache, and one trace source is
                // kept per contract type.
                lock (s_traceSources)
                {
                    var key = "SimplexManagedClient" + DebugString();

                    if (s_traceSources.TryGetValue(key, out var traceSource))
                    {
                        return traceSource;
                    }

                    // The source starts at Warning level, so the Information trace about the
                    // initial keep-alive is hidden by default.
                    traceSource = new SeverityTraceSource(key, SourceLevels.Warning);

                    s_traceSources.Add(key, traceSource);
                    return traceSource;
                }
            }
        }

        #endregion Overrides

        #region Implementation

        private string DebugString()
        {
            return "<" + typeof(T).ToString().Substring(typeof(T).ToString().LastIndexOf('.') + 1) + ">";
        }

        private Binding FindSimplexBinding(Uri address, IEnumerable<Binding> bindings)
        {
            Binding result = null;

            if (bindings != null)
            {
                // The sequence is materialised once so that it is not enumerated twice, once for
                // Any and again for FirstOrDefault.
                var list = bindings as IList<Binding> ?? bindings.ToList();
                if (list.Any())
                {
                    result = list.FirstOrDefault(
                        bind => bind.Scheme == address.Scheme);
                    if (result == null)
                    {
                        // Logged only when bindings were supplied but none matched; the default
                        // for the scheme is then tried below.
                        Trace.TraceEvent(TraceEventType.Information, 0, "FindSimplexBinding: "
                                                                        + "Could not find suitable binding in bindings provided for service {0}.", typeof(T));
                    }
                }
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

            // Null is returned for any scheme other than net.tcp or net.pipe that has no matching
            // binding; the constructor treats null as failure.
            return result;
        }
        #endregion

        /// <inheritdoc />
        public override void Show(string preamble)
        {
            Console.WriteLine($"{preamble}Client for {typeof(T)}");
            base.Show(preamble + "  ");
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return base.ToString() + " For=" + typeof(T);
        }
    }
}
