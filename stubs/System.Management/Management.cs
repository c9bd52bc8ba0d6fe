// Stand-in for WMI (Windows Management Instrumentation), which Mono does not implement: the
// instances of every class are read from management.xml beside this assembly, one element per
// instance, the element's name its class and its attributes its properties. No file: no instances.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string className)
        {
            this.className = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            var instances = new List<ManagementObject>();
            var file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ManagementClass).Assembly.CodeBase).LocalPath), "management.xml");
            if (File.Exists(file))
            {
                foreach (var element in XDocument.Load(file).Root.Elements(className))
                {
                    instances.Add(new ManagementObject(element));
                }
            }
            return new ManagementObjectCollection(instances);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        internal ManagementObject(XElement element)
        {
            Properties = new PropertyDataCollection(element);
        }

        public PropertyDataCollection Properties { get; private set; }
    }

    public class PropertyDataCollection
    {
        private readonly XElement element;

        internal PropertyDataCollection(XElement element)
        {
            this.element = element;
        }

        public PropertyData this[string name]
        {
            get
            {
                var attribute = element.Attribute(name);
                return attribute == null ? null : new PropertyData(attribute.Value);
            }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }
}
