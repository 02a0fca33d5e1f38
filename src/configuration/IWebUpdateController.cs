/*
 * Declares what WebUpdateView needs from its controller: reading and saving the work mode and
 * update path, and showing the dialog.
 */
namespace weldavik.webupdate.client.configuration
{
    using LocalizationClr;
    public interface IWebUpdateController
    {
        WebUpdateController.WorkMode getCurrentWorkMode();
        string getUpdatePath();
        void setCurrentWorkModeAndUpdatePath(WebUpdateController.WorkMode workMode, string updatePath);
        void Show(string pathToMainIni);
    }
}
