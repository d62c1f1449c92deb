/*
 * Extends video source providers with disposal, reports Kinect2 and Xtion2 webcam presence, and
 * creates Astra sources.
 */
using System;

namespace cymeRo.Base.VideoSource
{
    public interface IWebCamVideoSourceProvider : IVideoSourceProvider, IDisposable
    {
        bool IsThereKinect2WebCam { get; }
        bool IsThereXtion2WebCam { get; }
        IVideoSource CreateAstraVideoSource(string astraDepthSensorDevicePath);
    }
}
