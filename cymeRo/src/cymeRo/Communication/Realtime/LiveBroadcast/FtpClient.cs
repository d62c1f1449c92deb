/*
 * WCF contract for a transfer session. Open returns a transfer id, which Reopen and Close then
 * take, and each call reports success.
 */
using System;
using System.ServiceModel;

namespace cymeRo.Communication.Realtime.LiveBroadcast
{
	[ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    internal interface FtpClient
    {
        [OperationContract]
        bool Open(out Guid transferId);

        [OperationContract]
        bool Reopen(Guid transferId);

        [OperationContract]
        bool Close(Guid transferId);
    }
}
