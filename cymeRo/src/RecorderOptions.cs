/// <summary>
/// Plain option holder for the camera-calibration solver, with no validation. Focal length, principal
/// point and K1 to K4 are solved by default; aspect and shear are not.
/// </summary>
internal sealed class RecorderOptions
{
    /// <summary>
    /// Read and written only through its accessor pair, like every other flag here.
    /// </summary>
    private bool calibrateAspect;

    private bool calibrateShear;

    private bool calibrateFocalLength = true;

    private bool calibratePrincipalPoint = true;

    private bool calibrateK1 = true;

    private bool calibrateK2 = true;

    private bool calibrateK3 = true;

    private bool calibrateK4 = true;

    /// <summary>
    /// Default targets are a 75 degree initial diagonal field of view, quality level 7 and a 12 s buffer.
    /// </summary>
    private double initialDiagonalFieldOfView = 75.0;

    /// <summary>
    /// Any int is kept as set, including zero or negative values.
    /// </summary>
    private int qualityLevel = 7;

    /// <summary>
    /// Whole seconds only, so fractional buffer lengths cannot be expressed.
    /// </summary>
    private int bufferSeconds = 12;

    public bool GetCalibrateFocalLength()
    {
        return this.calibrateFocalLength;
    }

    /// <summary>
    /// Flags are independent: changing one leaves the other flags and the numeric targets as they
    /// were.
    /// </summary>
    public void SetCalibrateFocalLength(bool value)
    {
        this.calibrateFocalLength = value;
    }

    public bool GetCalibratePrincipalPoint()
    {
        return this.calibratePrincipalPoint;
    }

    public void SetCalibratePrincipalPoint(bool value)
    {
        this.calibratePrincipalPoint = value;
    }

    public bool GetCalibrateK1()
    {
        return this.calibrateK1;
    }

    public void SetCalibrateK1(bool value)
    {
        this.calibrateK1 = value;
    }

    public bool GetCalibrateK2()
    {
        return this.calibrateK2;
    }

    public void SetCalibrateK2(bool value)
    {
        this.calibrateK2 = value;
    }

    public bool GetCalibrateK3()
    {
        return this.calibrateK3;
    }

    public void SetCalibrateK3(bool value)
    {
        this.calibrateK3 = value;
    }

    public bool GetCalibrateK4()
    {
        return this.calibrateK4;
    }

    public void SetCalibrateK4(bool value)
    {
        this.calibrateK4 = value;
    }

    public bool GetCalibrateAspect()
    {
        return this.calibrateAspect;
    }

    public void SetCalibrateAspect(bool value)
    {
        this.calibrateAspect = value;
    }

    public bool GetCalibrateShear()
    {
        return this.calibrateShear;
    }

    public void SetCalibrateShear(bool value)
    {
        this.calibrateShear = value;
    }

    public double GetInitialDiagonalFieldOfView()
    {
        return this.initialDiagonalFieldOfView;
    }

    /// <summary>
    /// Stored in degrees exactly as given, with no clamp to a usable field-of-view range.
    /// </summary>
    public void SetInitialDiagonalFieldOfView(double value)
    {
        this.initialDiagonalFieldOfView = value;
    }

    public int GetQualityLevel()
    {
        return this.qualityLevel;
    }

    /// <summary>
    /// Overwrites the default of 7 with whatever value the caller supplies.
    /// </summary>
    public void SetQualityLevel(int value)
    {
        this.qualityLevel = value;
    }

    public int GetBufferSeconds()
    {
        return this.bufferSeconds;
    }

    /// <summary>
    /// Overwrites the 12 s default; a value of zero is stored like any other.
    /// </summary>
    public void SetBufferSeconds(int value)
    {
        this.bufferSeconds = value;
    }
}
