/*
 * One-way WCF Hello contract in the Realtime namespace; it sends a SlaveInfo and waits for no
 * reply.
 */
using System.ServiceModel;

namespace cymeRo.Communication.Realtime.AdvertisingAndDiscovery
{
	[ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
	internal interface IHelloService
	{
		[OperationContract(IsOneWay = true)]
		void Hello(SlaveInfo slaveInfo);
	}
}
