/// <summary>
/// Holds plain capture settings behind getters and setters. Clone builds a copy in which the scalar
/// values and the endpoint reference are shared, while both arrays are rebuilt element by element.
/// </summary>
internal sealed class ChannelSettings
{
	public int GetSensorCount()
	{
		return sensorCount;
	}


	public void SetSensorCount(int value)
	{
		sensorCount = value;
	}


	public int GetFramesPerPacket()
	{
		return framesPerPacket;
	}


	public void SetFramesPerPacket(int value)
	{
		framesPerPacket = value;
	}


	public bool HasColor
	{
		get
		{
			return hasColor;
		}
		set
		{
			hasColor = value;
		}
	}


	public double FramesPerSecond
	{
		get
		{
			return framesPerSecond;
		}
		set
		{
			framesPerSecond = value;
		}
	}


	public int GetMaxDepthPoints()
	{
		return maxDepthPoints;
	}


	public void SetMaxDepthPoints(int value)
	{
		maxDepthPoints = value;
	}


	public int GetMaxSkeletonSize()
	{
		return maxSkeletonSize;
	}


	public void SetMaxSkeletonSize(int value)
	{
		maxSkeletonSize = value;
	}


	public CaptureConfiguration[] GetSubchannels()
	{
		return subchannels;
	}


	public void SetSubchannels(CaptureConfiguration[] value)
	{
		subchannels = value;
	}


	public CalibrationState[] GetOverlays()
	{
		return overlays;
	}


	public void SetOverlays(CalibrationState[] value)
	{
		overlays = value;
	}


	public System.Net.IPEndPoint GetEndpoint()
	{
		return endpoint;
	}


	public void SetEndpoint(System.Net.IPEndPoint value)
	{
		endpoint = value;
	}


	public ChannelSettings Clone()
	{
		ChannelSettings clone = new ChannelSettings();
		clone.SetSensorCount(GetSensorCount());
		clone.SetFramesPerPacket(GetFramesPerPacket());
		clone.HasColor = HasColor;
		clone.FramesPerSecond = FramesPerSecond;
		clone.SetMaxDepthPoints(GetMaxDepthPoints());
		clone.SetMaxSkeletonSize(GetMaxSkeletonSize());
		// The endpoint is assigned by reference, so the clone and the original hold the same
		// IPEndPoint object.
		clone.SetEndpoint(GetEndpoint());
		CaptureConfiguration[] array = GetSubchannels();
		// A null sub-channel array stays null in the clone. A non-null one gets a fresh array of
		// the same length, so replacing an element in the clone leaves the original untouched.
		if (array != null)
		{
			clone.SetSubchannels(new CaptureConfiguration[array.Length]);
			for (int i = 0; i < array.Length; i++)
			{
				// Each element is replaced by the result of CloneAndRotate rather than copied by
				// reference; a null element would throw NullReferenceException here.
				clone.GetSubchannels()[i] = array[i].CloneAndRotate();
			}
		}
		CalibrationState[] array2 = GetOverlays();
		// Overlays follow the same rule: null stays null, otherwise a new array holds the result
		// of Rotated for each element.
		if (array2 != null)
		{
			clone.SetOverlays(new CalibrationState[array2.Length]);
			for (int j = 0; j < array2.Length; j++)
			{
				clone.GetOverlays()[j] = array2[j].Rotated();
			}
		}


		return clone;
	}


	private int sensorCount;


	private int framesPerPacket;


	private bool hasColor;


	private double framesPerSecond;


	private int maxDepthPoints;


	private int maxSkeletonSize;


	private CaptureConfiguration[] subchannels;


	private CalibrationState[] overlays;


	private System.Net.IPEndPoint endpoint;
}
