using System.ServiceModel;

namespace cymeRo.Communication.AdvertisingAndDiscovery
{
    /// <summary>
    /// Provides the contract for returning advertising and discovery information.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    internal interface IHelloService<TInfo> where TInfo : INetworkIdentity
    {
        /// <summary>
        /// One-way, so the sender gets no reply and learns of no fault; delivery is not confirmed.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Hello(TInfo slaveInfo);
    }
}
