/*
 * Declares the calls a host uses to configure updates, check for and download them at startup or
 * while running, cancel a restart, and report shutdown.
 */
namespace weldavik.webupdate.client
{
    public interface IAdapter 
    {
        void ApplicationIsClosing();
        void CheckForUpdatesAndDownloadFromApplicationStart(int weldavikAppHandle, string iniFilesDirectory);
        void CheckForUpdatesAndDownload(string runningProcessName, string iniFilesDirectory);
        void CancelRestartOfApplication(string iniFilesDirectory);
        void Configure(string pathToMainIni);
    }
}
