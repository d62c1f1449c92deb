using System;
using Psdrv3GateManaged;
using Psdrv3GateManaged.Protocol;

namespace cymeRo.KinectPsdrv3.Internals
{
    #region StreamManager class

    internal class StreamManager
    {
        private volatile bool isEnabled;
        private readonly StreamKind kind;
        private readonly StreamReader reader;
        private readonly UsbEndPoint endPoint;
        private readonly Action startAction;
        private readonly Action stopAction;

        public StreamManager(StreamKind kind, UsbEndPoint endPoint, Action startAction, Action stopAction, Action<byte[], StreamKind, long?> frameReadyCallback)
        {
            this.kind = kind;
            reader = new StreamReader(kind, frameReadyCallback);
            this.endPoint = endPoint;
            this.startAction = startAction;
            this.stopAction = stopAction;
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (value == isEnabled)
                    return;

#               if !KINECT_SDK_20
                if (value)
                {
                    try
                    {
                        startAction();
                        endPoint.StartReadThread(reader.PortionLength, reader.ParallelPortionsCount, reader.ReadThreadCallback, IntPtr.Zero);
                        isEnabled = true;
                    }
                    catch (Exception)
                    {
                        Helpers.CallNoThrow(stopAction);
                        throw;
                    }
                }
                else
                {
                    isEnabled = false;

                    Helpers.CallNoThrow(stopAction);
                    Helpers.CallNoThrow(() => endPoint.StopReadThread());
                }

#               endif
            }
        }
    }

    #endregion
}
