// Stand-in for WMI (the framework's System.Management) off Windows, where Mono's copy throws
// NotImplementedException from its first query. Only the members LocalInfoReader calls; every query
// answers that no instance exists, as WMI does for a class with none.
using System.Collections;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string scope, string queryString)
        {
        }

        public ManagementObjectSearcher(SelectQuery query)
        {
        }

        /// <summary>
        /// Ignores the query and always returns an empty collection; real WMI returns the matching
        /// instances.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        public ManagementClass(string path)
        {
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        public IEnumerator GetEnumerator()
        {
            return new ManagementObject[0].GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        public void Dispose()
        {
        }
    }

    public class PropertyDataCollection
    {
        public PropertyData this[string propertyName]
        {
            // Throws for every name; the library throws only for a property the object lacks.
            get { throw new ManagementException("Not found: " + propertyName); }
        }
    }

    public class PropertyData
    {
        public object Value { get; private set; }
    }
}
