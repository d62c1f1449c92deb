/*
 * WCF contract for reading a file in portions. Open returns a transfer id and the file size, and
 * Reopen, GetDataPortion and Close all take that id. Every call reports success as a bool.
 */
using System;
using System.ServiceModel;

namespace cymeRo.Communication.FileTransfer
{
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    internal interface IFileTransferService
    {
        [OperationContract]
        bool Open(string fullPathName, out Guid transferId, out long fileSize);

        [OperationContract]
        bool Reopen(Guid transferId);

        [OperationContract]
        bool GetDataPortion(Guid transferId, long position, out byte[] data);

        [OperationContract]
        bool Close(Guid transferId);
    }
}
