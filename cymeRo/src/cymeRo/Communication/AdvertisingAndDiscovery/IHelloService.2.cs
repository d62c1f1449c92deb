/*
 * WCF contract with a single one-way Hello call that sends a SlaveInfo and gets no reply.
 */
using System.ServiceModel;

namespace cymeRo.Communication.AdvertisingAndDiscovery
{
	[ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
	internal interface IHelloService
	{
		[OperationContract(IsOneWay = true)]
		void Hello(SlaveInfo slaveInfo);
	}
}
