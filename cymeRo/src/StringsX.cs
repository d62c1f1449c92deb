/// <summary>
/// The program's text of its export and calibration dialogs, lost with its resources: each text is
/// its name, as EncryptedResourceLoader gives its hidden strings as their ids.
/// </summary>
internal static class StringsX
{
    public static string FileType_CSV => nameof(FileType_CSV);

    public static string FileType_CameraCalibrationParameters => nameof(FileType_CameraCalibrationParameters);

    public static string Camera_Calibration => nameof(Camera_Calibration);

    public static string Camera_CalibrationParameters_Unavailable => nameof(Camera_CalibrationParameters_Unavailable);

    public static string Camera_CalibrationParameters_WrongResolution => nameof(Camera_CalibrationParameters_WrongResolution);
}
