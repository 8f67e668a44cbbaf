using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PRIRORA.NetworkUtils.Platform
{
    /// <summary>
    /// Facts about this host's network, used through <see cref="UtilsLib.Singleton{T}"/>.
    /// </summary>
    public class HostNetworkInfo
    {
        #region Methods

        /// <summary>
        /// The first IPv4 unicast address of an interface that is up and is not the loopback.
        /// </summary>
        /// <returns>That address, else <see cref="IPAddress.Loopback"/>.</returns>
        public IPAddress GetMainOrLoopbackIpAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                                   .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                                                 && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                                   .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                                   .Select(unicast => unicast.Address)
                                   .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork
                                                              && !IPAddress.IsLoopback(address))
                   ?? IPAddress.Loopback;
        }

        #endregion
    }
}
