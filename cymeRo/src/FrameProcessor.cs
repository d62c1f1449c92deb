using System;
using System.Collections.Generic;
using zalleLixDepthSensorCalibration;
using zalleLixMath;
using cymeRo.Base.VideoSource;

/// <summary>
/// The live broadcast's buffer sink: turns the depth sensors' frames into depth points on the GPU,
/// inside the background markers' triangles. It is not written yet, so it can't be built and
/// starting a live broadcast fails with the recorder's message.
/// </summary>
internal sealed class FrameProcessor : IBufferSink, IDisposable
{
    public FrameProcessor(List<IDepthSensor> depthSensors, List<VideoRotation> rotations, SpecDepthSensorModel sensorModel, List<byte[]> backgrounds, bool lowResolution)
    {
        throw new NotSupportedException();
    }

    public int GetWidth() => throw new NotSupportedException();
    public int GetHeight() => throw new NotSupportedException();
    public void Flush() => throw new NotSupportedException();
    public void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public void Attach(SegmentedArray<Float4Block> target) => throw new NotSupportedException();
    public void SetTriangle(int index, Vector3d vertex1, Vector3d vertex2, Vector3d vertex3) => throw new NotSupportedException();
    public void SetTolerance(float tolerance) => throw new NotSupportedException();
    public void Dispose() { }
}
