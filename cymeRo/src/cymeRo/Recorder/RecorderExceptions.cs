/*
 * Defines two recorder exceptions, each carrying a fixed text key as its message and able to be
 * rebuilt through binary serialization.
 */
using System;

namespace cymeRo.Recorder
{
    [Serializable]
    public class EncodeBufferUnderrunException : Exception
    {
        /// <summary>
        /// The message is its resource key as text: the program's resource file is not here.
        /// </summary>
        public EncodeBufferUnderrunException()
            : base("EncodeBufferUnderrun")
        {
        }

        /// <summary>
        /// Binary deserialization calls this constructor to restore the message and other base
        /// state; without it, deserializing this type would fail.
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
        /// <summary>
        /// As with the underrun exception, the message is a fixed key rather than a readable
        /// sentence.
        /// </summary>
        public RecordingHangException()
            : base("RecordingHang")
        {
        }

        protected RecordingHangException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
