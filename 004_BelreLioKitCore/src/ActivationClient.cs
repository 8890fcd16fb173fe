/*
 * Pairs a game with an account by handing out a short code and waiting for the service to return a
 * key, then uses that key to join and leave a room. Start asks for a code and device id, Poll
 * checks that device's state once, and Activate drives both in a loop until a key arrives, the
 * service reports no game API, or the token is cancelled. Connect and Disconnect send the key as a
 * bearer token. HTTP statuses become short error codes rather than exceptions, and MessageKey
 * turns those codes into localization keys.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BelreLio.Kit.Core
{
    /// <summary>Přiřazení pokoje kódem — runtime strana. Chyby se vedou jako tokeny
    /// conn.err.*, které si každé rozhraní zobrazí ve vlastním jazyce.</summary>
    public sealed class ActivationClient
    {
        /// <summary>Timeout žádostí (ms).</summary>
        public const int TimeoutMs = 15000;

        /// <summary>Pauza mezi případy, kdy se nepodařilo kód vystavit (ms); polling
        /// vlastní zpoždění dostává ze svého intervalu.</summary>
        public const int RetryDelayMs = 5000;

        /// <summary>Známé kódy chyb, pro které existuje klíč conn.err.*.</summary>
        static readonly string[] KnownErrors = { "notLive", "needAccess", "rateLimited", "unknownGame",
            "connectFailed", "expired", "noGameApi", "badKey", "network" };

        readonly IHttp _http;
        readonly string _server;
        readonly string _gameId;
        /// <summary>
        /// Activate routes both the retry pause and the poll interval through this, so a host or
        /// test can supply its own timing.
        /// </summary>
        readonly Func<int, Task> _delay;

        /// <summary><paramref name="delay"/> null čeká přes Task.Delay.</summary>
        public ActivationClient(IHttp http, string server, string gameId, Func<int, Task> delay)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _server = (server ?? "").Trim().TrimEnd('/');
            _gameId = gameId ?? "";
            _delay = delay ?? (ms => Task.Delay(ms));
        }

        /// <summary>Převod kódu chyby na klíč stringtable; neznámý kód dává conn.err.unknown.</summary>
        public static string MessageKey(string error)
            => "conn.err." + (Array.IndexOf(KnownErrors, error) >= 0 ? error : "unknown");

        /// <summary>Jeden start: POST /api/game/activate/start (bez bearer).</summary>
        public async Task<Activation> Start()
        {
            HttpResult r = await Post("/api/game/activate/start", null,
                new JObject { ["gameId"] = _gameId }, CancellationToken.None);
            // The 404 check comes before the general failure test, so a service without this
            // endpoint reports noGameApi, which Activate treats as final instead of retrying.
            if (r.Status == 404) return new Activation { Error = "noGameApi" };
            if (r.NetworkError || r.Status < 200 || r.Status >= 300) return new Activation { Error = "network" };
            // Parse yields null for an empty or malformed body, and j?[...] then gives null, so a
            // 2xx with an unreadable body ends as the network error below.
            JObject j = Parse(r.Body);
            string code = (string)j?["code"], device = (string)j?["device"];
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(device))
                return new Activation { Error = "network" };
            // The body must have parsed for code to be non-empty. The interval defaults to 3 and
            // is floored at 1, so 0 or -2 becomes 1 second between polls.
            return new Activation { Code = code, Device = device,
                IntervalSec = Math.Max(1, (int?)j["interval"] ?? 3), ExpiresIn = (int?)j["expiresIn"] ?? 600 };
        }

        /// <summary>Jeden dotaz na stav přiřazení.</summary>
        public async Task<ActivationState> Poll(Activation a)
        {
            // A null Device is sent as an empty value, and the id is escaped for the query string.
            HttpResult r = await _http.Get(_server + "/api/game/activate/poll?device="
                + Uri.EscapeDataString(a.Device ?? ""), null, TimeoutMs, CancellationToken.None);
            // Statuses are checked before the body, so 410 and 404 get their own verdicts instead
            // of falling into the generic error.
            if (r.Status == 410) return new ActivationState { Status = ActivationStatus.Expired };
            if (r.Status == 404) return new ActivationState { Status = ActivationStatus.Unavailable };
            if (r.NetworkError || r.Status < 200 || r.Status >= 300) return new ActivationState { Status = ActivationStatus.Error };
            JObject j = Parse(r.Body);
            switch ((string)j?["status"])
            {
                case "ok":
                    // An "ok" without a usable key counts as an error so the loop keeps polling
                    // rather than returning a blank key. A returned key is trimmed.
                    string key = (string)j["key"];
                    return string.IsNullOrWhiteSpace(key)
                        ? new ActivationState { Status = ActivationStatus.Error }
                        : new ActivationState { Status = ActivationStatus.Ok, Key = key.Trim() };
                case "pending": return new ActivationState { Status = ActivationStatus.Pending };
                case "expired": return new ActivationState { Status = ActivationStatus.Expired };
                // An unknown or missing status, including one from an unparsable body, is an
                // error, and Activate keeps polling the same code.
                default:        return new ActivationState { Status = ActivationStatus.Error };
            }
        }

        /// <summary>Celá smyčka: start → poll až do klíče či verdiktu. Komunikační
        /// chyba nebo chyba startu se ohlásí (<paramref name="onProblem"/> token) a
        /// smyčka zkouší dál; vypršený kód vede na nový start.</summary>
        public async Task<ActivationOutcome> Activate(Action<Activation> onCode,
            CancellationToken ct, Action<string> onKey = null, Action<string> onProblem = null)
        {
            // Each pass of the outer loop issues one code and polls it until a key arrives, the
            // code expires, or a final verdict is reached.
            while (!ct.IsCancellationRequested)
            {
                Activation a;
                // An exception from Start is handled like a network failure, so the loop retries
                // instead of faulting.
                try { a = await Start(); } catch (Exception) { a = new Activation { Error = "network" }; }
                // Checking again after the await keeps a cancel that lands during the request from
                // reaching the callbacks.
                if (ct.IsCancellationRequested) break;
                if (a.Error == "noGameApi") return new ActivationOutcome { Error = "noGameApi" };
                // Other start failures report their token, wait RetryDelayMs (5 s) and then ask
                // for a fresh code.
                if (a.Error != null) { onProblem?.Invoke(a.Error); await _delay(RetryDelayMs); continue; }
                // Passing null clears any problem shown earlier before the new code is handed to
                // the caller.
                onProblem?.Invoke(null); onCode?.Invoke(a);
                while (!ct.IsCancellationRequested)
                {
                    // The wait comes before every poll, including the first, e.g. an interval of 3
                    // gives 3000 ms. The delay takes no token, so a cancel is only noticed after
                    // it returns.
                    await _delay(a.IntervalSec * 1000);
                    if (ct.IsCancellationRequested) break;
                    ActivationState st;
                    try { st = await Poll(a); } catch (Exception) { st = new ActivationState { Status = ActivationStatus.Error }; }
                    // Every poll result reports: "network" on error and null otherwise, so a shown
                    // problem clears as soon as a poll gets through.
                    onProblem?.Invoke(st.Status == ActivationStatus.Error ? "network" : null);
                    if (st.Status == ActivationStatus.Ok)
                    {
                        onKey?.Invoke(st.Key);
                        return new ActivationOutcome { Key = st.Key };
                    }
                    if (st.Status == ActivationStatus.Unavailable) return new ActivationOutcome { Error = "noGameApi" };
                    // Pending simply loops.
                    if (st.Status == ActivationStatus.Expired) break;      // nový kód
                }
            }
            // This is reached only after cancellation, because every other exit returns from
            // inside the loops.
            return new ActivationOutcome { Error = "cancelled" };
        }

        /// <summary>POST /api/game/connect s klíčem jako bearer. Úspěch vrací pokoj,
        /// jinak kód chyby.</summary>
        public async Task<ConnectResult> Connect(string key)
        {
            HttpResult r = await Post("/api/game/connect", key,
                new JObject { ["gameId"] = _gameId }, CancellationToken.None);
            // Transport failures and 404 are settled before the body is read.
            if (r.NetworkError || r.Status == 0) return new ConnectResult { Error = "network" };
            if (r.Status == 404) return new ConnectResult { Error = "noGameApi" };
            JObject j = Parse(r.Body);
            // A 2xx counts as success unless the body explicitly says ok:false. A missing or
            // unparsable body still succeeds, with Room null.
            if (r.Status >= 200 && r.Status < 300 && (bool?)j?["ok"] != false)
                return new ConnectResult { Ok = true, Room = (string)j?["room"] };
            // The service's own error field wins. Otherwise the status picks a fallback: e.g. 401
            // without an error gives badKey, 418 gives unknown, and a 2xx with ok:false and no
            // error also gives unknown.
            string err = (string)j?["error"];
            if (r.Status >= 500 && string.IsNullOrEmpty(err)) err = "network";
            if (r.Status == 401 && string.IsNullOrEmpty(err)) err = "badKey";
            if (r.Status == 429 && string.IsNullOrEmpty(err)) err = "rateLimited";
            return new ConnectResult { Error = string.IsNullOrEmpty(err) ? "unknown" : err };
        }

        /// <summary>Odpojení na konci relace; chyby se ignorují.</summary>
        public async Task Disconnect(string key)
        {
            // The HTTP result is discarded as well, so a failed status is just as silent as an
            // exception.
            try { await Post("/api/game/disconnect", key, new JObject { ["gameId"] = _gameId }, CancellationToken.None); }
            catch (Exception) { }       // chyba se nevykresluje
        }

        /// <summary>
        /// A blank or whitespace bearer is passed as null. The JSON body is serialized without
        /// indentation.
        /// </summary>
        Task<HttpResult> Post(string path, string bearer, JObject body, CancellationToken ct)
            => _http.Post(_server + path, string.IsNullOrWhiteSpace(bearer) ? null : bearer.Trim(),
                body.ToString(Newtonsoft.Json.Formatting.None), TimeoutMs, ct);

        /// <summary>
        /// Returns null for a blank body, invalid JSON, or JSON that is not an object
        /// (JObject.Parse throws on an array). Callers handle that null through ?. lookups.
        /// </summary>
        static JObject Parse(string body)
        {
            try { return string.IsNullOrWhiteSpace(body) ? null : JObject.Parse(body); }
            catch (Exception) { return null; }
        }
    }
}
