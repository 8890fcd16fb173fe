// Stand-in for the live-stream relay service, so the kit's clients have a server on this machine.
// It pairs devices by code and issues keys, checks keys on connect, and long-polls events. The
// account check on /config, /events and connect answers as for an account that does not own the
// game: Owns is always false here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BelreLio.Relay
{
    /// <summary>
    /// Start runs an HttpListener accept loop that hands each request to Serve, which takes the
    /// Bearer key and the game id (the query's game, else the JSON body's gameId) and lets Answer
    /// route by method and path. A pairing from activate/start is stored under a random device
    /// token, and poll reads it as pending, ok with the key, or 410 once past Expires. Confirm,
    /// called from the console, issues a key once per pairing and records it in _keys, which
    /// connect, /config and /events require before Owns is asked. Push numbers events under a lock
    /// and releases the semaphore, waking a waiting /events poll, which returns events with seq
    /// above since or waits until up to 30 seconds pass.
    /// </summary>
    public class RelayServer : IDisposable
    {
        sealed class Pairing { public string Code, Device, Key; public DateTime Expires; }

        public const int IntervalSeconds = 1;
        readonly HttpListener _listener = new HttpListener();
        readonly ConcurrentDictionary<string, Pairing> _byDevice = new ConcurrentDictionary<string, Pairing>();
        readonly ConcurrentDictionary<string, bool> _keys = new ConcurrentDictionary<string, bool>();
        readonly List<JObject> _events = new List<JObject>();
        readonly SemaphoreSlim _arrived = new SemaphoreSlim(0);
        readonly int _expiresIn;
        long _seq;

        /// <summary>Printed for the operator: codes issued, keys issued, connects.</summary>
        public event Action<string> Log;

        public string Url { get; }

        public RelayServer(int port, int expiresInSeconds = 600)
        {
            Url = "http://localhost:" + port;
            _expiresIn = expiresInSeconds;
            _listener.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await _listener.GetContextAsync(); } catch (Exception) { return; }
                    _ = Task.Run(() => Serve(c));
                }
            });
        }

        public void Dispose() { if (_listener.IsListening) _listener.Stop(); _listener.Close(); }

        /// <summary>Confirms a pairing code as its owner would; returns the key issued, or null for an unknown or expired code.</summary>
        public string Confirm(string code)
        {
            var p = _byDevice.Values.FirstOrDefault(x => string.Equals(x.Code, (code ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (p == null || DateTime.UtcNow > p.Expires) return null;
            if (p.Key == null)
            {
                p.Key = "k_" + Token(24);
                _keys[p.Key] = true;
            }
            Log?.Invoke("code " + p.Code + " confirmed; key issued");
            return p.Key;
        }

        /// <summary>Adds a live event (chat, like, gift …) for the long poll, numbered in order.</summary>
        public void Push(JObject e)
        {
            lock (_events) { e["seq"] = ++_seq; _events.Add(e); }
            _arrived.Release();
        }

        /// <summary>Whether the key's account owns the game. No account here owns one.</summary>
        protected virtual bool Owns(string key, string gameId) => false;

        static string Token(int n)
        {
            const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            return new string(Enumerable.Range(0, n).Select(_ => abc[RandomNumberGenerator.GetInt32(abc.Length)]).ToArray());
        }

        async Task Serve(HttpListenerContext c)
        {
            var q = c.Request.QueryString;
            string path = c.Request.Url.AbsolutePath, body;
            using (var r = new StreamReader(c.Request.InputStream)) body = await r.ReadToEndAsync();
            string auth = c.Request.Headers["Authorization"] ?? "";
            string key = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : "";
            string game = q["game"];
            try { game ??= (string)JObject.Parse(body)["gameId"]; } catch (Exception) { }
            var (status, json) = await Answer(c.Request.HttpMethod, path, q["device"], key, game ?? "", q);
            var bytes = Encoding.UTF8.GetBytes(json.ToString());
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json";
            try { await c.Response.OutputStream.WriteAsync(bytes); c.Response.Close(); } catch (Exception) { }
        }

        async Task<(int, JObject)> Answer(string method, string path, string device, string key, string game, System.Collections.Specialized.NameValueCollection q)
        {
            if (method == "POST" && path == "/api/game/activate/start")
            {
                var p = new Pairing { Code = Token(6), Device = Token(32), Expires = DateTime.UtcNow.AddSeconds(_expiresIn) };
                _byDevice[p.Device] = p;
                Log?.Invoke("pairing code " + p.Code + " for game '" + game + "'");
                return (200, new JObject { ["code"] = p.Code, ["device"] = p.Device, ["interval"] = IntervalSeconds, ["expiresIn"] = _expiresIn });
            }
            if (method == "GET" && path == "/api/game/activate/poll")
            {
                if (device == null || !_byDevice.TryGetValue(device, out var p) || DateTime.UtcNow > p.Expires)
                    return (410, new JObject { ["status"] = "expired" });
                return p.Key == null ? (200, new JObject { ["status"] = "pending" }) : (200, new JObject { ["status"] = "ok", ["key"] = p.Key });
            }
            bool known = key.Length > 0 && _keys.ContainsKey(key);
            if (method == "POST" && (path == "/api/game/connect" || path == "/api/game/disconnect"))
            {
                if (!known) return (401, new JObject { ["ok"] = false, ["error"] = "badKey" });
                if (path == "/api/game/disconnect") return (200, new JObject { ["ok"] = true });
                bool owns = Owns(key, game);
                Log?.Invoke("connect to '" + game + "': " + (owns ? "ok" : "the account does not own the game"));
                return owns ? (200, new JObject { ["ok"] = true, ["room"] = "local" }) : (403, new JObject { ["ok"] = false, ["error"] = "needAccess" });
            }
            if (method == "GET" && (path == "/config" || path == "/events"))
            {
                if (!known) return (401, new JObject { ["error"] = "badKey" });
                if (!Owns(key, game)) return (403, new JObject { ["error"] = "needAccess" });
                if (path == "/config") return (200, new JObject { ["activeGame"] = game, ["configVersion"] = 1, ["actions"] = new JArray(), ["events"] = new JArray() });
                long.TryParse(q["since"], out long since);
                int.TryParse(q["wait"], out int wait);
                var until = DateTime.UtcNow.AddSeconds(Math.Clamp(wait, 0, 30));
                while (true)
                {
                    JObject[] fresh;
                    long seq;
                    lock (_events) { fresh = _events.Where(e => (long)e["seq"] > since).ToArray(); seq = _seq; }
                    var left = until - DateTime.UtcNow;
                    if (fresh.Length > 0 || left <= TimeSpan.Zero)
                        return (200, new JObject { ["seq"] = seq, ["pcursor"] = 0, ["hasMore"] = false, ["configVersion"] = 1, ["events"] = new JArray(fresh) });
                    await _arrived.WaitAsync(left);
                }
            }
            return (404, new JObject { ["error"] = "notFound" });
        }
    }
}
