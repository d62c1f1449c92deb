internal sealed class CameraIntrinsics
{
	private readonly int observationCount;

	private readonly int rejectedCount;

	private readonly double meanError;

	private readonly double maxError;

	private readonly double rmsError;

	public CameraIntrinsics(int observationCount, int rejectedCount, double meanError, double maxError, double rmsError)
	{
		this.observationCount = observationCount;
		this.rejectedCount = rejectedCount;
		this.meanError = meanError;
		this.maxError = maxError;
		this.rmsError = rmsError;
	}

	public int GetObservationCount()
	{
		return this.observationCount;
	}

	public int GetRejectedCount()
	{
		return this.rejectedCount;
	}

	public double GetMeanError()
	{
		return this.meanError;
	}

	public double GetMaxError()
	{
		return this.maxError;
	}

	public double GetRmsError()
	{
		return this.rmsError;
	}
}
