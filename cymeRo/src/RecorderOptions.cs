/// <summary>
/// Plain option holder with no validation. All streams are on by default; preview and recording on
/// start are off.
/// </summary>
internal sealed class RecorderOptions
{
    private bool showPreview;

    private bool recordOnStart;

    private bool includeAudio = true;

    private bool includeDepth = true;

    private bool includeColor = true;

    private bool includeInfrared = true;

    private bool includeSkeleton = true;

    private bool includeBodyIndex = true;

    /// <summary>
    /// Default targets are 75 fps, quality level 7 and a 12 s buffer.
    /// </summary>
    private double targetFrameRate = 75.0;

    private int qualityLevel = 7;

    private int bufferSeconds = 12;

    public bool GetIncludeAudio()
    {
        return this.includeAudio;
    }

    public void SetIncludeAudio(bool value)
    {
        this.includeAudio = value;
    }

    public bool GetIncludeDepth()
    {
        return this.includeDepth;
    }

    public void SetIncludeDepth(bool value)
    {
        this.includeDepth = value;
    }

    public bool GetIncludeColor()
    {
        return this.includeColor;
    }

    public void SetIncludeColor(bool value)
    {
        this.includeColor = value;
    }

    public bool GetIncludeInfrared()
    {
        return this.includeInfrared;
    }

    public void SetIncludeInfrared(bool value)
    {
        this.includeInfrared = value;
    }

    public bool GetIncludeSkeleton()
    {
        return this.includeSkeleton;
    }

    public void SetIncludeSkeleton(bool value)
    {
        this.includeSkeleton = value;
    }

    public bool GetIncludeBodyIndex()
    {
        return this.includeBodyIndex;
    }

    public void SetIncludeBodyIndex(bool value)
    {
        this.includeBodyIndex = value;
    }

    public bool GetShowPreview()
    {
        return this.showPreview;
    }

    public void SetShowPreview(bool value)
    {
        this.showPreview = value;
    }

    public bool GetRecordOnStart()
    {
        return this.recordOnStart;
    }

    public void SetRecordOnStart(bool value)
    {
        this.recordOnStart = value;
    }

    public double GetTargetFrameRate()
    {
        return this.targetFrameRate;
    }

    /// <summary>
    /// Any value is stored as given, including zero or negative.
    /// </summary>
    public void SetTargetFrameRate(double value)
    {
        this.targetFrameRate = value;
    }

    public int GetQualityLevel()
    {
        return this.qualityLevel;
    }

    /// <summary>
    /// Any value is stored; no range is enforced here.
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
    /// Any value is stored; zero or negative is not rejected.
    /// </summary>
    public void SetBufferSeconds(int value)
    {
        this.bufferSeconds = value;
    }
}
