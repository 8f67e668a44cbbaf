using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using PRIRORA.NetworkUtils.Platform;
using PRIRORA.UtilsLib;

namespace PRIRORA.NetworkUtils
{
    /// <summary>
    /// Receives keep-alives: the base of a service, and of a duplex client's callback handler.
    /// Every keep-alive received raises <see cref="KeepAliveReceived"/>.
    /// </summary>
    public class KeepAliveService : IKeepAlive
    {
        #region Nested Types

        /// <summary>
        /// What a received keep-alive said and where it came from.
        /// </summary>
        public class KeepAliveReceivedEventArgs : EventArgs
        {
            /// <summary />
            public KeepAliveReceivedEventArgs(string keepAliveMessage, string senderIpAddress)
            {
                KeepAliveMessage = keepAliveMessage;
                SenderIpAddress = senderIpAddress;
            }

            /// <summary>
            /// The message that the sender passed.
            /// </summary>
            public string KeepAliveMessage { get; }

            /// <summary>
            /// The sender's IP address, or null where the channel does not tell it.
            /// </summary>
            public string SenderIpAddress { get; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised on the receiving thread for each keep-alive, blocking or one-way.
        /// </summary>
        public event EventHandler<KeepAliveReceivedEventArgs> KeepAliveReceived;

        #endregion

        #region IKeepAlive

        /// <inheritdoc />
        public string KeepAlive(string message)
        {
            RaiseKeepAliveReceived(message);
            return "Keep alive received on " + Singleton<HostNetworkInfo>.Instance.GetMainOrLoopbackIpAddress();
        }

        /// <inheritdoc />
        public void OneWayKeepAlive(string message)
        {
            RaiseKeepAliveReceived(message);
        }

        #endregion

        #region Implementation

        private void RaiseKeepAliveReceived(string message)
        {
            // The callback side of a duplex channel may carry no remote endpoint property.
            object property = null;
            OperationContext.Current?.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out property);
            var sender = (property as RemoteEndpointMessageProperty)?.Address;
            KeepAliveReceived?.Invoke(this, new KeepAliveReceivedEventArgs(message, sender));
        }

        #endregion
    }
}
