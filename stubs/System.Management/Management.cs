// Stand-in for WMI (System.Management), for running HomeLibrary where Windows is not.
// It holds only the members that HomeLibrary calls. "select * from <Class>" answers the instances
// of <Class> read from the file <Class>.txt in the folder named by the environment variable
// WMI_REPOSITORY: one "Property=Value" line a property, an empty line between two instances.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(queryString, @"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            // Real WMI answers any WQL query, including where clauses and chosen properties; this
            // stub throws ArgumentException for anything but "select * from <Class>".
            if (!match.Success)
                throw new ArgumentException("Only 'select * from <Class>' is answered: " + queryString);
            List<ManagementObject> objects = new List<ManagementObject>();
            string file = Path.Combine(Environment.GetEnvironmentVariable("WMI_REPOSITORY") ?? "", match.Groups[1].Value + ".txt");
            // A class with no file gives an empty collection here, where WMI throws a
            // ManagementException for an invalid class.
            if (!File.Exists(file))
                return new ManagementObjectCollection(objects);
            List<PropertyData> properties = new List<PropertyData>();
            foreach (string line in File.ReadAllLines(file))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    // Every value here is the string after the first '=', whereas WMI gives typed
                    // values, such as integers for counts.
                    properties.Add(new PropertyData(line.Substring(0, equals), line.Substring(equals + 1)));
                }
                else if (line.Trim().Length == 0 && properties.Count > 0)
                {
                    objects.Add(new ManagementObject(properties));
                    properties = new List<PropertyData>();
                }
            }
            if (properties.Count > 0)
                objects.Add(new ManagementObject(properties));
            return new ManagementObjectCollection(objects);
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return objects[index]; }
            }

            public bool MoveNext()
            {
                return ++index < objects.Count;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject
    {
        private readonly PropertyDataCollection properties;

        internal ManagementBaseObject(List<PropertyData> properties)
        {
            this.properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties
        {
            get { return properties; }
        }

        // A property that the instance does not hold is null.
        public object this[string propertyName]
        {
            get
            {
                foreach (PropertyData property in properties)
                {
                    if (property.Name == propertyName)
                        return property.Value;
                }
                // WMI throws a ManagementException for a property name the class does not have,
                // instead of giving null.
                return null;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(List<PropertyData> properties) : base(properties)
        {
        }
    }

    public class PropertyDataCollection
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        public PropertyDataEnumerator GetEnumerator()
        {
            return new PropertyDataEnumerator(properties);
        }

        public class PropertyDataEnumerator
        {
            private readonly List<PropertyData> properties;
            private int index = -1;

            internal PropertyDataEnumerator(List<PropertyData> properties)
            {
                this.properties = properties;
            }

            public PropertyData Current
            {
                get { return properties[index]; }
            }

            public bool MoveNext()
            {
                return ++index < properties.Count;
            }
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
