using System;
using System.ServiceModel;

namespace cymeRo.Communication.Distributed.FileTransfer
{
    /// <summary>
    /// Provides the contract for video file transfer.
    /// </summary>
    /// <remarks>
    /// The file transfer request always comes from a master while file transfer service runs on a slave. 
    /// If any of the called methods throws an exception, it is delivered as a FaultException to the master.
    /// </remarks>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    internal interface IFileTransferService
    {
        /// <summary>
        /// Returns the id that later calls must pass, and the file size so the master knows when to
        /// stop reading portions.
        /// </summary>
        [OperationContract]
        bool Open(string fullPathName, out Guid transferId, out long fileSize);
        /// <summary>
        /// Takes an id from an earlier Open, so a transfer can carry on without sending the path
        /// again.
        /// </summary>
        [OperationContract]
        bool Reopen(Guid transferId);
        /// <summary>
        /// The master chooses the position of each portion, so it can read them in any order.
        /// </summary>
        [OperationContract]
        bool GetDataPortion(Guid transferId, long position, out byte[] data);
        [OperationContract]
        bool Close(Guid transferId);
    }
}
