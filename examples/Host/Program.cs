// Stands in for the host program that loads WeldavikUpdate.exe and calls it through IAdapter; it
// does that part and no more. WeldavikHost.exe CALL ARGUMENT:
//   startup INI_DIR    checks from the start with this window's handle; closing the window tells the updater
//   update INI_DIR     starts the updater from its copy in %TEMP%, then stays open as the running host
//   cancel INI_DIR     cancels the restart of the host
//   configure MAIN_INI shows the update settings
// With no call or another one (the updater's restart: none, or /install) it opens its window as the
// running host.
using System;
using System.Diagnostics;
using System.Windows.Forms;
using weldavik.webupdate.client;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        IAdapter adapter = new Adapter();
        switch (args.Length > 0 ? args[0] : "")
        {
            case "startup":
                var window = new Form { Text = "Weldavik host" };
                window.FormClosing += (sender, e) => adapter.ApplicationIsClosing();
                window.Load += (sender, e) => adapter.CheckForUpdatesAndDownloadFromApplicationStart(window.Handle.ToInt32(), args[1]);
                Application.Run(window);
                break;
            case "update":
                adapter.CheckForUpdatesAndDownload(Process.GetCurrentProcess().ProcessName, args[1]);
                goto default;
            case "cancel":
                adapter.CancelRestartOfApplication(args[1]);
                break;
            case "configure":
                adapter.Configure(args[1]);
                break;
            default:
                Application.Run(new Form { Text = "Weldavik host" });
                break;
        }
    }
}
