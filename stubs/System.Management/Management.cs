// Stand-in for System.Management (WMI): instances of class C are read from $STUBS_DATA/wmi/C.json
// (a JSON array of objects). Queries: SELECT * FROM C [WHERE P="v" [AND Q="w"]...], compared as strings ignoring case.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementScope
    {
        // There is one namespace of instances, the wmi folder, so the path is not looked at.
        public ManagementScope(string path) { }
        /// <summary>
        /// Does nothing, where the real Connect attaches to the WMI namespace and can throw.
        /// </summary>
        public void Connect() { }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> items;
        internal PropertyDataCollection(List<PropertyData> items) { this.items = items; }
        /// <summary>
        /// A missing name gives null here, where WMI throws ManagementException.
        /// </summary>
        public PropertyData this[string name] =>
            items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<PropertyData> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(List<PropertyData> props) { Properties = new PropertyDataCollection(props); }
        public PropertyDataCollection Properties { get; }
        public object this[string name] => Properties[name]?.Value;
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> items;
        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }
        public int Count => items.Count;
        public IEnumerator<ManagementBaseObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Only SELECT * with equality tests joined by AND is accepted; OR, LIKE or chosen
        /// properties throw here.
        /// </summary>
        private static readonly Regex Select = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(
            @"^\s*(\w+)\s*=\s*""((?:[^""\\]|\\.)*)""\s*", RegexOptions.Singleline);
        private static readonly Regex And = new Regex(@"^AND\s", RegexOptions.IgnoreCase);

        private readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            var m = Select.Match(query ?? "");
            if (!m.Success) throw new ManagementException("Invalid query: " + query);
            var filters = new List<KeyValuePair<string, string>>();
            if (m.Groups[2].Success)
            {
                var rest = m.Groups[2].Value;
                while (true)
                {
                    var c = Condition.Match(rest);
                    if (!c.Success) throw new ManagementException("Invalid query: " + query);
                    filters.Add(new KeyValuePair<string, string>(c.Groups[1].Value, Regex.Replace(c.Groups[2].Value, @"\\(.)", "$1")));
                    rest = rest.Substring(c.Length);
                    if (rest.Length == 0) break;
                    var a = And.Match(rest);
                    if (!a.Success) throw new ManagementException("Invalid query: " + query);
                    rest = rest.Substring(a.Length);
                }
            }
            var result = new List<ManagementBaseObject>();
            foreach (var obj in Load(m.Groups[1].Value))
            {
                var props = obj.Properties().Select(p => new PropertyData(p.Name, ToValue(p.Value))).ToList();
                var o = new ManagementBaseObject(props);
                if (filters.All(f => string.Equals(Convert.ToString(o[f.Key]), f.Value, StringComparison.OrdinalIgnoreCase)))
                    result.Add(o);
            }
            return new ManagementObjectCollection(result);
        }

        private static IEnumerable<JObject> Load(string className)
        {
            var dir = Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? "", "wmi");
            // An unknown class gives no instances here, where WMI throws ManagementException for
            // an invalid class.
            if (!Directory.Exists(dir)) return Enumerable.Empty<JObject>();
            var file = Directory.GetFiles(dir, "*.json").FirstOrDefault(f =>
                string.Equals(Path.GetFileNameWithoutExtension(f), className, StringComparison.OrdinalIgnoreCase));
            return file == null ? Enumerable.Empty<JObject>() : JArray.Parse(File.ReadAllText(file)).OfType<JObject>();
        }

        private static object ToValue(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Null: return null;
                case JTokenType.Boolean: return (bool)t;
                case JTokenType.Integer:
                    var l = (long)t;
                    // Integers become int or long by size, not by CIM type as in WMI, where a
                    // uint32 property arrives as UInt32.
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case JTokenType.Float: return (double)t;
                case JTokenType.String: return (string)t;
                default: return t.ToString();
            }
        }

        public void Dispose() { }
    }
}
