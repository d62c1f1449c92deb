/*
 * Holds four build facts. The constructor takes the version from the executing assembly's name,
 * clears two flags and takes the third from cytaRia.NgenRunner.IsAdmin. Each getter returns one
 * field, and each setter replaces that field.
 */
using System;

sealed class BuildInfo : IAppInfo
{
    Version version;
    bool portable;
    bool prerelease;
    bool elevated;

    public BuildInfo()
    {
        SetVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
        SetPortable(false);
        SetPrerelease(false);
        SetElevated(cytaRia.NgenRunner.IsAdmin);
    }

    public string GetProductName()
    {
        // The product name is read from the resource loader by numeric key on every call.
        return EncryptedResourceLoader.GetString(382298159);
    }

    public Version GetVersion()
    {
        return version;
    }

    public void SetVersion(Version value)
    {
        version = value;
    }

    public bool IsDebugBuild()
    {
        return portable;
    }

    public void SetPortable(bool value)
    {
        portable = value;
    }

    public bool IsTrialLicense()
    {
        return prerelease;
    }

    public void SetPrerelease(bool value)
    {
        prerelease = value;
    }

    public bool IsUpdateAvailable()
    {
        return elevated;
    }

    public void SetElevated(bool value)
    {
        elevated = value;
    }
}
