using System;

namespace cymeRo.Recorder
{
    [Serializable]
    public class EncodeBufferUnderrunException : Exception
    {
        /// <summary>
        /// The message is looked up from resources at construction, so it uses the UI culture
        /// current at that moment.
        /// </summary>
        public EncodeBufferUnderrunException()
            : base(Properties.Resources.EncodeBufferUnderrun)
        {
        }

        /// <summary>
        /// Needed for deserialization; without it, a serialized instance cannot be rebuilt.
        /// </summary>
        protected EncodeBufferUnderrunException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

    [Serializable]
    class RecordingHangException : Exception
    {
        public RecordingHangException()
            : base(Properties.Resources.RecordingHang)
        {
        }

        protected RecordingHangException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
