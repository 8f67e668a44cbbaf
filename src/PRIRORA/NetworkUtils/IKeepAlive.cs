using System.ServiceModel;

namespace PRIRORA.NetworkUtils
{
    /// <summary>
    /// The contract that every managed client's contract derives from, so that a client can keep
    /// its channel alive and a duplex service can do the same on its callback channel.
    /// </summary>
    [ServiceContract]
    public interface IKeepAlive
    {
        /// <summary>
        /// Blocking keep-alive.
        /// </summary>
        /// <param name="message">Who is sending, for the receiver's logs.</param>
        /// <returns>A short reply from the receiver.</returns>
        [OperationContract]
        string KeepAlive(string message);

        /// <summary>
        /// Keep-alive that waits for no reply.
        /// </summary>
        /// <param name="message">Who is sending, for the receiver's logs.</param>
        [OperationContract(IsOneWay = true)]
        void OneWayKeepAlive(string message);
    }
}
