// Stand-in for the UnifiedIODotNET device I/O library: the printer on port P is the folder $STUBS_DATA/ports/P/.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnifiedIODotNET
{
    public enum StreamType { IOSTREAM_HTTP, IOSTREAM_LEDM, COMMUNICATION }

    public class Address : IDisposable
    {
        internal readonly string Folder;

        private Address(string folder) { Folder = folder; }

        public static Address CreateAddressFromPortName(string portName)
        {
            var folder = Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? "", "ports", portName ?? "");
            if (string.IsNullOrEmpty(portName) || !Directory.Exists(folder))
                throw new ArgumentException("No device on port " + portName, nameof(portName));
            return new Address(folder);
        }

        public int GetDeviceAttributes(int index, out string deviceId, int bufferSize)
        {
            deviceId = null;
            var file = Path.Combine(Folder, "deviceid.txt");
            if (!File.Exists(file)) return 1;
            deviceId = File.ReadAllText(file).TrimEnd('\r', '\n');
            if (bufferSize >= 0 && deviceId.Length > bufferSize) deviceId = deviceId.Substring(0, bufferSize);
            return 0;
        }

        public MIBConnection CreateMIBConnection() => new MIBConnection(Folder);
        public HTTPRequest CreateHTTPRequest() => new HTTPRequest(Folder);
        public HTTPRequest CreateHTTPRequest(StreamType streamType) => new HTTPRequest(Folder);
        public void Dispose() { }
    }

    public class MIBConnection : IDisposable
    {
        private readonly string file;

        internal MIBConnection(string folder) { file = Path.Combine(folder, "mib.json"); }

        private JObject Load()
        {
            if (!File.Exists(file)) return new JObject();
            using (var reader = new JsonTextReader(new StreamReader(file)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        private static object ToValue(JToken token)
        {
            if (token.Type != JTokenType.Integer) return (string)token;
            long v = (long)token;
            return v >= int.MinValue && v <= int.MaxValue ? (object)(int)v : v;
        }

        public bool GetValue(string oid, out object value)
        {
            value = null;
            if (!Load().TryGetValue(oid, out var token)) return false;
            value = ToValue(token);
            return true;
        }

        public bool GetValues(string[] oids, out object[] values)
        {
            values = new object[oids.Length];
            bool all = true;
            for (int i = 0; i < oids.Length; i++) all &= GetValue(oids[i], out values[i]);
            return all;
        }

        public bool GetNextValue(string oid, out string nextOid, out object value)
        {
            nextOid = null;
            value = null;
            foreach (var p in Load().Properties())
            {
                if (CompareOids(p.Name, oid) > 0 && (nextOid == null || CompareOids(p.Name, nextOid) < 0))
                {
                    nextOid = p.Name;
                    value = ToValue(p.Value);
                }
            }
            return nextOid != null;
        }

        public bool SetValue(string oid, object value)
        {
            var mib = Load();
            mib[oid] = new JValue(value);
            File.WriteAllText(file, mib.ToString(Formatting.Indented));
            return true;
        }

        private static int CompareOids(string a, string b)
        {
            var x = a.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            var y = b.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < x.Length && i < y.Length; i++)
            {
                int c = ulong.Parse(x[i]).CompareTo(ulong.Parse(y[i]));
                if (c != 0) return c;
            }
            return x.Length.CompareTo(y.Length);
        }

        public void Dispose() { }
    }

    public class HTTPRequest : IDisposable
    {
        private readonly string folder;
        private string uri = "/";
        private string method = "GET";
        private byte[] content = new byte[0];

        internal HTTPRequest(string folder) { this.folder = folder; }

        public void SetURI(string uri) { this.uri = uri ?? "/"; }
        public bool SetMethod(string method) { this.method = (method ?? "GET").ToUpperInvariant(); return true; }
        public void SetContent(byte[] content) { this.content = content ?? new byte[0]; }
        public void SetContent(string content) { this.content = Encoding.UTF8.GetBytes(content ?? ""); }
        // The stand-in does not look at content type, headers or credentials.
        public void SetContentType(string contentType) { }
        public void SetHeader(string name, string value) { }
        public void SetPassword(string password) { }
        public void SetUserName(string userName) { }

        public HTTPResponse GetResponse()
        {
            if (!Directory.Exists(folder)) return new HTTPResponse(404);
            var path = uri.Split('?')[0].TrimStart('/');
            var file = Path.Combine(folder, "http", path.Replace('/', Path.DirectorySeparatorChar));
            switch (method)
            {
                case "GET":
                    if (!File.Exists(file)) return new HTTPResponse(404);
                    var type = file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? "text/xml" : "application/octet-stream";
                    return new HTTPResponse(200, File.ReadAllBytes(file), type);
                case "POST" when string.Equals(path, "snmp", StringComparison.OrdinalIgnoreCase):
                    var answer = SnmpResponder.Respond(content, new MIBConnection(folder));
                    return answer == null ? new HTTPResponse(400) : new HTTPResponse(200, answer);
                case "PUT":
                case "POST":
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, content);
                    return new HTTPResponse(200);
                case "DELETE":
                    if (!File.Exists(file)) return new HTTPResponse(404);
                    File.Delete(file);
                    return new HTTPResponse(200);
                default:
                    return new HTTPResponse(405);
            }
        }

        public void Dispose() { }
    }

    public class HTTPResponse : IDisposable
    {
        private readonly int status;
        private readonly byte[] body;
        private readonly string contentType;

        internal HTTPResponse(int status, byte[] body = null, string contentType = "application/octet-stream")
        {
            this.status = status;
            this.body = body ?? new byte[0];
            this.contentType = contentType;
        }

        public int GetStatusCode() => status;
        public string GetContent() => Encoding.UTF8.GetString(body);
        public byte[] GetContentBytes() => body;
        public int GetContentAvailable() => body.Length;
        public string GetContentType() => contentType;
        public void Dispose() { }
    }
}
