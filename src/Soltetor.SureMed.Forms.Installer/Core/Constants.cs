/*
 * Shared limits and names: the minimum free disk space, the new service's name, and service wait
 * timeouts in seconds.
 */
namespace Soltetor.SureMed.Forms.Installer.Core;

public static class Constants
{
    public const long MIN_FREE_SPACE_BYTES = 367001600;
    public const string SUREMED_SERVICE_NAME = "SureMedService";
    public const int SERVICE_STATUS_UPDATE_TIMEOUT_DEFAULT = 15;
    public const int SERVICE_STATUS_UPDATE_TIMEOUT_LONG = 30;
}
