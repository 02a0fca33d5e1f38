// Plain stand-in of WMI (System.Management), compiled into the updater off Windows only, where Mono's
// throws NotImplementedException: every query answers with no instances.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string query)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            return new List<ManagementObject>().GetEnumerator();
        }
    }

    public class ManagementObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
    }

    public class PropertyDataCollection
    {
        public PropertyData this[string name]
        {
            get { return new PropertyData(); }
        }
    }

    public class PropertyData
    {
        public object Value { get; }
    }
}
