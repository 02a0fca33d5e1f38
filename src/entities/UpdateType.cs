/*
 * Names the four update types reported by UpdateConfigInterface.Type.
 */
namespace weldavik.webupdate.client.entities
{
    public enum UpdateType
    {
        NORMAL,
        SERVER,
        CLIENT,
        SHARED
    }
}
