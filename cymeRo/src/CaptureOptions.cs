/// <summary>
/// How a recording came to be; stored in the recording's header as a 16-bit value, so the numbers must not change.
/// </summary>
internal enum CaptureOptions : short
{
    /// <summary>Recorded on one machine alone.</summary>
    LocalFullMaster = 0,

    /// <summary>Recorded by the master of a distributed recording; its slaves' files belong to it.</summary>
    DistributedMasterReference = 1,

    /// <summary>Recorded by a slave of a distributed recording.</summary>
    DistributedRelativeOnChild = 2,

    /// <summary>Several recordings synchronised and saved as one set.</summary>
    JSON = 3,

    /// <summary>Converted from an ordinary video file.</summary>
    Converted = 4,

    /// <summary>Converted from an Azure Kinect recording.</summary>
    Kinect4Azure = 5
}
