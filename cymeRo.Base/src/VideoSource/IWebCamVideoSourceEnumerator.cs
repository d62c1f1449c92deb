/*
 * Webcam enumerator that also reports Kinect2 and Xtion2 webcams and creates Astra sources from
 * depth sensor device paths.
 */
namespace cymeRo.Base.VideoSource
{
    public interface IWebCamVideoSourceEnumerator : IVideoSourceEnumerator
    {
        bool IsThereKinect2WebCam { get; }

        bool IsThereXtion2WebCam { get; }

        IVideoSource CreateAstraVideoSource(string astraDepthSensorDevicePath);
    }
}
