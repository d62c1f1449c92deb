using System.IO;
using System.Runtime.Serialization;

namespace cymeRo.Base.GyroSource.Helpers
{
    /// <summary>
    /// Serializes and deserializes calibration data. Data is stored as struct, instances are serialized as data contracts.
    /// </summary>
    /// <typeparam name="T">Type that represents calibration data. Calibration data type must be struct.</typeparam>
    public class CustomCalibrationSerializer<T> where T : struct
    {
        /// <summary>
        /// The whole serializer output is returned as a new array; the stream is disposed
        /// afterwards.
        /// </summary>
        public byte[] Serialize(T obj)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, obj);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Throws if data is not a valid contract of T.
        /// </summary>
        public T Deserialize(byte[] data)
        {
            using (var stream = new MemoryStream(data))
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
