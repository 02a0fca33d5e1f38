/*
 * Declares calls that mark update start, success, or a corrupt package.
 */
namespace weldavik.webupdate.client.interfaces
{
    public interface WeldavikCipIniWrapperInterface
    {
        void UpdateWithUpdateStart ();
        void UpdateWithSuccess ();
        void UpdateWithCorruptPackage ();
    }
}
