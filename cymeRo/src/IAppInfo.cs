/*
 * Reports the product name, version, build kind, license kind and whether an update is available.
 */
using System;

internal interface IAppInfo
{
    string GetProductName();
    Version GetVersion();
    bool IsDebugBuild();
    bool IsTrialLicense();
    bool IsUpdateAvailable();
}
