/*
 * Lists the modes an update client can run in; UpdateClientInterface.CurrentMode reports the
 * active one.
 */
namespace weldavik.webupdate.client
{
    public enum Mode
    {
        InvokedFromWeldavikApp,
        Install,
        DownloadAndInstall,
        DownloadAndInstallAuto,
        Startup,
        InvokedFromStartup,
        Messages,
        Restoring,
        CheckDownloadAndInstall,
        DoInstall,
        InstallPatch,
        DoNothing
    }
}
