/*
 * Declares a single call for updating the application window handle.
 */
namespace weldavik.webupdate.client.interfaces
{
    public interface WeldavikVerIniWrapperInterface
    {
        void UpdateApplicationWindowHandle();
    }
}
