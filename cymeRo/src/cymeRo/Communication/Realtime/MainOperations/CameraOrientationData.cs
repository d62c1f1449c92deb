/*
 * Serializable form of a camera pose, stored as position, direction and up vectors and converted
 * to and from a Triangle. The two conversions copy fields field for field, Vertex1 to Position,
 * Vertex2 to Direction and Vertex3 to Up, so a round trip returns the same three vectors.
 */
using System.Runtime.Serialization;
using zalleLixMath;

namespace cymeRo.Communication.Realtime.MainOperations
{
    [DataContract]
    internal struct CameraOrientationData
    {
        [DataMember]
        public Vector3d Position;
        [DataMember]
        public Vector3d Direction;
        [DataMember]
        public Vector3d Up;

        public static CameraOrientationData FromCameraOrientation(Triangle co)
        {
            CameraOrientationData cod = new CameraOrientationData()
            {
                Position = co.Vertex1,
                Direction = co.Vertex2,
                Up = co.Vertex3
            };

            return cod;
        }

        public Triangle ToCameraOrientation()
        {
            // Fills a new Triangle in the same vertex order that FromCameraOrientation reads.
            var cameraOrientation = new Triangle();

            cameraOrientation.Vertex1 = Position;
            cameraOrientation.Vertex2 = Direction;
            cameraOrientation.Vertex3 = Up;

            return cameraOrientation;
        }
    }
}
