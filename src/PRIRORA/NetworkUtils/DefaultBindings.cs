using System.ServiceModel;

namespace PRIRORA.NetworkUtils
{
    /// <summary>
    /// The bindings used where a caller gives none for an address's scheme. Services that the
    /// clients talk to take their endpoint bindings from here too, so both sides match.
    /// </summary>
    public static class DefaultBindings
    {
        #region Methods

        /// <summary>
        /// net.tcp without transport or message security.
        /// </summary>
        public static NetTcpBinding MakeDefaultTcpBinding()
        {
            return new NetTcpBinding(SecurityMode.None);
        }

        /// <summary>
        /// net.pipe without security.
        /// </summary>
        public static NetNamedPipeBinding MakeDefaultNetPipeBinding()
        {
            return new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
        }

        #endregion
    }
}
