// Stand-in for System.Management: WMI is a Windows service, and Mono's own assembly throws
// NotImplementedException. The instances of a class are the lines of <Class>.txt in the folder
// named by WMI_REPOSITORY, written Name=Value;Name=Value. InvokeMethod appends
// "<method> <instance line>" to <Class>.calls in the same folder.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly string className;
        private readonly string line;

        internal ManagementObject(string className, string line)
        {
            this.className = className;
            this.line = line;
            Properties = new PropertyDataCollection(line);
        }

        public PropertyDataCollection Properties { get; private set; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            File.AppendAllText(Path.Combine(Repository, className + ".calls"), methodName + " " + line + "\n");
            return 0u;
        }

        private static string Repository
        {
            get { return Environment.GetEnvironmentVariable("WMI_REPOSITORY"); }
        }

        // No WMI_REPOSITORY or no file: no instances.
        internal static IEnumerable<ManagementObject> InstancesOf(string className)
        {
            string folder = Repository;
            string file = folder == null ? null : Path.Combine(folder, className + ".txt");
            if (!File.Exists(file))
                return new ManagementObject[0];
            return File.ReadAllLines(file).Where(l => l.Trim().Length > 0).Select(l => new ManagementObject(className, l)).ToList();
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal PropertyDataCollection(string line)
        {
            foreach (string pair in line.Split(';'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0)
                    values[pair.Substring(0, equals)] = pair.Substring(equals + 1);
            }
        }

        // A property that the line does not name reads as null.
        public PropertyData this[string propertyName]
        {
            get { string value; return new PropertyData { Value = values.TryGetValue(propertyName, out value) ? value : null }; }
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class ManagementClass
    {
        private readonly string className;

        // The class is what follows ':' in a path such as \\.\ROOT\StandardCimv2:MSFT_NetAdapter.
        public ManagementClass(string path)
        {
            className = path.Substring(path.LastIndexOf(':') + 1);
        }

        public IEnumerable<ManagementObject> GetInstances()
        {
            return ManagementObject.InstancesOf(className);
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string className;

        // The class is the word after "from" in a query such as "select * from Win32_NetworkAdapter".
        public ManagementObjectSearcher(string scope, string queryString)
        {
            List<string> words = queryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
            className = words[words.FindIndex(w => w.Equals("from", StringComparison.OrdinalIgnoreCase)) + 1];
        }

        public IEnumerable<ManagementObject> Get()
        {
            return ManagementObject.InstancesOf(className);
        }
    }
}
