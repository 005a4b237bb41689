// Stand-in for WMI (System.Management; Mono's throws NotImplementedException): the members the service
// calls. Win32_Printer rows come from CUPS (`lpstat -e`), Win32_Product has no rows here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace System.Management
{
    public class ManagementObject
    {
        readonly Dictionary<string, object> properties;

        public ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;

        public ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public int Count => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            var items = new List<ManagementObject>();
            // Unlike WMI, which evaluates the whole query, this stub matches only the class name.
            // WHERE clauses are ignored, rows carry only Name, and any other class gives an empty
            // collection.
            if (query.IndexOf("Win32_Printer", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var lpstat = Process.Start(new ProcessStartInfo("lpstat", "-e") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                string output = lpstat.StandardOutput.ReadToEnd();
                lpstat.WaitForExit();
                foreach (string line in output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    items.Add(new ManagementObject(new Dictionary<string, object> { { "Name", line.Trim() } }));
            }
            return new ManagementObjectCollection(items);
        }

        public void Dispose() { }
    }
}
