// Stand-in for the servers the libraries talk to and that can't be had here: the terminal server,
// the payload store and the geolocation service at ip-api.com (reached through http_proxy). It
// keeps what it is sent in memory and answers from that.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TerminalServer
{
    public class TerminalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, string> _settings;
        private readonly object _lock = new object();
        private readonly Dictionary<string, JObject> _terminals = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _tasks = new Dictionary<string, JObject>();
        private readonly Dictionary<string, (DateTimeOffset Expires, JToken Payload)> _payloads = new Dictionary<string, (DateTimeOffset, JToken)>();

        /// <summary>
        /// Settings are name=value pairs: port, rabbit.host, rabbit.port, rabbit.user,
        /// rabbit.password, rabbit.vhost, and location.FIELD for the place it answers.
        /// </summary>
        public TerminalServer(IEnumerable<string> settings)
        {
            _settings = settings.Select(s => s.Split(new[] { '=' }, 2)).ToDictionary(s => s[0], s => s.Length > 1 ? s[1] : "");
            _listener.Prefixes.Add($"http://*:{Setting("port", "5341")}/");
        }

        public static void Main(string[] args)
        {
            using var server = new TerminalServer(args);
            server.Start();
            Console.WriteLine($"Terminal server stand-in listening on port {server.Setting("port", "5341")}");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        private string Setting(string name, string fallback) => _settings.TryGetValue(name, out var value) ? value : fallback;

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        public void Dispose() => _listener.Close();

        private async Task Answer(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            JToken body;
            try
            {
                (status, body) = await Route(request);
            }
            catch (Exception e)
            {
                (status, body) = (400, new JObject { ["error"] = e.Message });
            }
            Console.WriteLine($"{request.HttpMethod} {request.Url} {status}");
            var bytes = Encoding.UTF8.GetBytes(body?.ToString(Formatting.None) ?? "");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private async Task<(int, JToken)> Route(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var route = $"{request.HttpMethod} {path}";
            // Any path but /json gives 404 here, whereas ip-api.com also answers /json/{query} for
            // a given address.
            if (request.Url.Host == "ip-api.com")
                return path == "/json" ? (200, Location(request)) : (404, null);
            if (path.StartsWith("/api/v1") && string.IsNullOrEmpty(request.Headers["Authorization"]))
                return (401, null);

            Match match;
            lock (_lock)
            {
                if ((match = Regex.Match(route, "^PUT /api/v1/terminals/([^/]+)/components/([^/]+)/connect$")).Success)
                    return (200, Connect(match.Groups[1].Value, match.Groups[2].Value, Read(request)));
                if ((match = Regex.Match(route, "^PUT /api/v1/terminals/([^/]+)/attributes$")).Success)
                    return (200, AddAttributes(Terminal(match.Groups[1].Value), Read(request)));
                if ((match = Regex.Match(route, "^PUT /api/v1/terminals/([^/]+)/configs$")).Success)
                    return (200, SetConfigs(match.Groups[1].Value, Read(request)));
                if ((match = Regex.Match(route, "^POST /api/v1/terminals/([^/]+)/tasks$")).Success)
                    return (200, CreateTask(match.Groups[1].Value, Read(request)));
                if ((match = Regex.Match(route, "^GET /api/v1/terminals/([^/]+)$")).Success)
                    return _terminals.TryGetValue(match.Groups[1].Value, out var terminal) ? (200, terminal) : (404, null);
                if ((match = Regex.Match(route, "^GET /api/v1/tasks/([^/]+)$")).Success)
                    return _tasks.TryGetValue(match.Groups[1].Value, out var task) ? (200, task) : (404, null);
                if ((match = Regex.Match(route, "^GET /api/v1/payload/([^/]+)$")).Success)
                    return GetPayload(match.Groups[1].Value);
                if ((match = Regex.Match(route, "^PUT /api/v1/payload/([^/]+)$")).Success)
                    return (200, SetPayload(match.Groups[1].Value, Read(request)));
            }
            if ((match = Regex.Match(route, "^PUT /api/v1/tasks/([^/]+)$")).Success)
                return await ReportTask(match.Groups[1].Value, request);
            return (404, null);
        }

        private static JToken Read(HttpListenerRequest request)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            return JToken.Parse(reader.ReadToEnd());
        }

        private JObject Terminal(string id)
        {
            if (!_terminals.TryGetValue(id, out var terminal))
                _terminals[id] = terminal = new JObject
                {
                    ["id"] = id, ["number"] = 0, ["attributes"] = new JObject(), ["configs"] = new JObject()
                };
            return terminal;
        }

        private static JToken AddAttributes(JObject terminal, JToken attributes)
        {
            foreach (var attribute in attributes ?? new JArray())
                terminal["attributes"][(string)attribute["Key"]] = attribute["Value"];
            return terminal["attributes"];
        }

        private JObject Connect(string id, string key, JToken body)
        {
            var terminal = Terminal(id);
            if ((int)terminal["number"] == 0)
                terminal["number"] = _terminals.Values.Max(t => (int)t["number"]) + 1;
            AddAttributes(terminal, body["attributes"]);
            return new JObject
            {
                ["id"] = id,
                ["number"] = terminal["number"],
                ["rabbit_mq_config"] = new JObject
                {
                    ["host"] = Setting("rabbit.host", "127.0.0.1"),
                    ["port"] = int.Parse(Setting("rabbit.port", "5672")),
                    ["user"] = Setting("rabbit.user", "guest"),
                    ["password"] = Setting("rabbit.password", "guest"),
                    ["vhost"] = Setting("rabbit.vhost", "/")
                },
                ["config"] = terminal["configs"][key],
                ["tasks"] = new JArray(_tasks.Values.Where(t => (string)t["terminal_id"] == id && (string)t["status"] == "InProcess"))
            };
        }

        private JToken SetConfigs(string id, JToken configs)
        {
            var terminal = Terminal(id);
            foreach (var config in configs)
                terminal["configs"][(string)config["key"]] = new JObject
                {
                    ["terminal_id"] = id, ["key"] = config["key"], ["data"] = config["data"], ["updated_at"] = DateTimeOffset.UtcNow
                };
            return terminal["configs"];
        }

        private JObject CreateTask(string id, JToken body)
        {
            var task = new JObject
            {
                ["id"] = Guid.NewGuid(),
                ["terminal_id"] = id,
                ["created_at"] = DateTimeOffset.UtcNow,
                ["relative_expiration"] = body["relative_expiration"] ?? 3600,
                ["method"] = body["method"],
                ["status"] = "InProcess",
                ["payload"] = body["payload"]
            };
            _tasks[(string)task["id"]] = task;
            return task;
        }

        private async Task<(int, JToken)> ReportTask(string id, HttpListenerRequest request)
        {
            var content = new StreamContent(request.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            var parts = (await content.ReadAsMultipartAsync()).Contents;
            var report = new JObject();
            foreach (var part in parts)
            {
                var name = part.Headers.ContentDisposition.Name.Trim('"');
                if (name == "result_file")
                {
                    report["file_name"] = part.Headers.ContentDisposition.FileName?.Trim('"');
                    report["file_size"] = (await part.ReadAsByteArrayAsync()).Length;
                }
                else
                    report[name] = await part.ReadAsStringAsync();
            }
            lock (_lock)
            {
                if (!_tasks.TryGetValue(id, out var task))
                    _tasks[id] = task = new JObject { ["id"] = id };
                task.Merge(report);
                return (200, task);
            }
        }

        private JToken SetPayload(string key, JToken body)
        {
            _payloads[key] = (DateTimeOffset.UtcNow.AddSeconds((int)body["expiration"]), body["payload"]);
            return body;
        }

        private (int, JToken) GetPayload(string key)
        {
            if (!_payloads.TryGetValue(key, out var entry) || entry.Expires <= DateTimeOffset.UtcNow)
                return (404, null);
            return (200, new JObject
            {
                ["seconds_left"] = (int)(entry.Expires - DateTimeOffset.UtcNow).TotalSeconds,
                ["payload"] = entry.Payload
            });
        }

        private JObject Location(HttpListenerRequest request)
        {
            // Only status, query and the location.* settings are returned, and status is always
            // "success". The real ip-api.com answers with its own set of fields and can report
            // "fail".
            var location = new JObject { ["status"] = "success", ["query"] = request.RemoteEndPoint?.Address.ToString() };
            foreach (var setting in _settings.Where(s => s.Key.StartsWith("location.")))
                location[setting.Key.Substring("location.".Length)] = double.TryParse(setting.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number)
                    ? (JToken)number
                    : setting.Value;
            return location;
        }
    }
}
