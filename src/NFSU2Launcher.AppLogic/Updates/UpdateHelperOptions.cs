/*
 * Holds helper timing settings. Default uses 30-second parent and health timeouts, a three-minute
 * elevated timeout, and 200-millisecond polling.
 */
namespace NFSU2Launcher.AppLogic.Updates;

public sealed record UpdateHelperOptions(string HelperExePath, TimeSpan ParentTimeout, TimeSpan HealthTimeout, TimeSpan ElevatedTimeout, TimeSpan PollInterval)
{
    public static UpdateHelperOptions Default(string helperExePath) => new(helperExePath, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(3), TimeSpan.FromMilliseconds(200));
}
