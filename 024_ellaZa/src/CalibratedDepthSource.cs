/*
 * Holds a depth data pair together with the sensor spec model looked up from the device name, and
 * forwards the three-argument Process to the four-argument overload.
 */
using cytaRia;
using zalleLixMath;
using zalleLixDepthSensorCalibration;

sealed partial class CalibratedDepthSource : IImageDataHolder
{
	readonly ByteArrayPair model;
	readonly SpecDepthSensorModel depthSpec;
	readonly bool isKinectOne;
	public CalibratedDepthSource(ByteArrayPair dm, string deviceName)
	{
		this.model = dm;
		// The spec model is resolved once here, so every later GetSpecModel call returns this same
		// value.
		this.depthSpec = DepthSensorsSpecifity.GetSpecModel(deviceName);
	}
	public ByteArrayPair Model
	{
		get
		{
			ByteArrayPair result = this.model;
			return result;
		}
	}
	public SpecDepthSensorModel GetSpecModel()
	{
		SpecDepthSensorModel result = this.depthSpec;
		return result;
	}
	public bool IsEnabled()
	{
		bool result = this.isKinectOne;
		return result;
	}
	public void Process(byte[] a, int offset, byte[] buffer) 
        {
            // The extra out value is discarded.
            double num;
            Process(a, offset, buffer, out num);
        }
}
