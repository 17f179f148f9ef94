// Stand-in for WMI (System.Management), which these machines lack: the members that DeviceService
// calls, answering "SELECT * FROM <class>" from what this machine gives (see Win32Classes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObject : IDisposable
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// Null for a property that this machine does not give.
        /// </summary>
        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only a bare "SELECT * FROM class" is accepted here. WQL that WMI accepts, such as
            // property lists or WHERE clauses, throws ManagementException in this stub.
            var match = Regex.Match(_query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ManagementException($"Invalid query: {_query.QueryString}");
            return new ManagementClass(match.Groups[1].Value).GetInstances();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string _className;

        public ManagementClass(string className)
        {
            _className = className;
        }

        public ManagementObjectCollection GetInstances() =>
            new ManagementObjectCollection(Win32Classes.Instances(_className).ConvertAll(properties => new ManagementObject(properties)));

        public void Dispose()
        {
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
