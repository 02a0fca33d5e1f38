using System;

namespace weldavik.webupdate
{
    /// <summary>
    /// One package of a patch, as listed in the patch's info.dat: its id, language and component.
    /// </summary>
    [Serializable]
    public class UpdateInfo
    {
        public string sId;
        public string sLanguage;
        public string sComponent;
    }
}
