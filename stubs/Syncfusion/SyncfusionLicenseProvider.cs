// Stand-in for Syncfusion.Licensing.SyncfusionLicenseProvider (paid library, not served here).
// It accepts the key it is given and validates nothing.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey)
    {
    }
}
