/*
 * Keeps one game session fed from the relay service. Run fetches the game config first, then
 * long-polls for events in a loop, and classifies each HTTP result to decide whether to apply the
 * body, wait, back off or stop. The cursor fields survive between polls, so each request resumes
 * where the last one ended and no sequenced event is fired twice. Config, events, profile updates
 * and state changes reach the host through events, and every handler and logger call is wrapped so
 * a throwing subscriber only costs a log line. The key must be set before Run, which otherwise
 * just reports Idle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelreLio.Kit.Core
{
    /// <summary>
    /// A game's end of the BelreLio line. One instance per session: configure it
    /// with the account's key, <see cref="Run"/> it, hear your game's events through
    /// <see cref="Event"/>. The adapter supplies an <see cref="IHttp"/>, a clock and a
    /// delay.
    /// </summary>
    public sealed class BelreLioClient
    {
        /// <summary>
        /// Server hold, seconds. The long poll holds a request open and returns the
        /// moment the next event lands.
        /// </summary>
        public const int PollWaitSeconds = 25;

        /// <summary>
        /// Client abort deadline for a long poll; longer than the hold, so a quiet
        /// stream ends in an empty 200 rather than an abort.
        /// </summary>
        public const int PollTimeoutMs = 35000;

        /// <summary>Client deadline for the GET /config fetch.</summary>
        public const int ConfigTimeoutMs = 15000;

        /// <summary>
        /// After a 429 the wait is a fixed 5 s; the backoff ladder is neither advanced nor reset.
        /// </summary>
        const int RateLimitDelayMs = 5000;

        // Backoff ladder for transport failures and 5xx: 1 s, 2 s, 4 s, 8 s, capped 15 s.
        // No jitter.
        const int BackoffStartMs = 1000;
        const int BackoffMaxMs = 15000;

        /// <summary>
        /// Classify's verdict drives Run's switch: Ok applies the body, Terminal stops, RateLimited
        /// waits, and Offline backs off.
        /// </summary>
        enum Outcome { Ok, Terminal, RateLimited, Offline }

        readonly IHttp _http;
        readonly string _server;
        readonly string _gameId;
        readonly Func<double> _now;
        readonly Func<int, Task> _delay;

        /// <summary>
        /// Sent as since= on each poll. It is set to the larger of the server's sequence and the
        /// last fired event.
        /// </summary>
        long _since;
        /// <summary>
        /// The highest positive event sequence handed to the host, used to skip replays.
        /// </summary>
        long _lastFired;
        /// <summary>
        /// Taken from each response and sent back as pcursor= unchanged.
        /// </summary>
        long _pcursor;
        /// <summary>
        /// A value of -1 means no config has been applied yet, and ApplyEvents asks for no refetch
        /// until one has.
        /// </summary>
        long _configVersion = -1;
        /// <summary>
        /// The next backoff wait. It doubles after each transient failure and returns to 1 s after
        /// a readable 200.
        /// </summary>
        int _backoff = BackoffStartMs;

        /// <summary>The current connection state.</summary>
        public ConnState State { get; private set; }

        /// <summary>Seconds (injected clock) of the last event fired to the host.</summary>
        public double LastEventAt { get; private set; }

        /// <summary>Raised when the connection state changes.</summary>
        public event Action<ConnState> StateChanged;

        /// <summary>Raised per event not fired before.</summary>
        public event Action<LiveEvent> Event;

        /// <summary>Raised on connect and on every configVersion change.</summary>
        public event Action<GameConfig> Config;

        /// <summary>Raised per profile update.</summary>
        public event Action<ProfileUpdate> Profile;

        /// <summary>Raised for every bridge line/fault. Prefix "[BelreLio] " lives here and only here.</summary>
        public event Action<string> Log;

        /// <summary>
        /// Never null: the setter maps null to "" and trims.
        /// </summary>
        string _key = "";

        /// <summary>
        /// The account's BelreLio key; <see cref="Run"/> starts a session only once it is set.
        /// </summary>
        public string Key { set { _key = (value ?? "").Trim(); } }

        /// <summary>
        /// <paramref name="now"/> returns seconds (the adapter passes its monotonic
        /// clock); <paramref name="delay"/> awaits real milliseconds. A null clock
        /// reads 0; a null delay waits through Task.Delay.
        /// </summary>
        public BelreLioClient(IHttp http, string server, string gameId,
            Func<double> now, Func<int, Task> delay)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _server = (server ?? "").Trim().TrimEnd('/');
            _gameId = gameId ?? "";
            // With a null clock, LastEventAt stays 0.
            _now = now ?? (() => 0.0);
            _delay = delay ?? (ms => Task.Delay(ms));
        }

        /// <summary>Hint only for bug reports — never the full key in persisted logs.</summary>
        public static string Mask(string key)
            => key == null || key.Length <= 4 ? "…" : key.Substring(0, 4) + "…";

        /// <summary>
        /// The session loop: config fetch then a long poll forever, cooperatively
        /// bounded by the token. Returns only on cancellation or a terminal outcome
        /// (401/403/404); transient trouble (429/5xx/0/exception) backs off and the
        /// stream self-heals.
        /// </summary>
        public async Task Run(CancellationToken ct)
        {
            // Without a key no request is made.
            if (_key.Length == 0) { SetState(ConnState.Idle); return; }
            SetState(ConnState.Connecting);
            // Starts true so the config arrives before any events. ApplyEvents sets it again when
            // the config version changes.
            bool needConfig = true;
            while (!ct.IsCancellationRequested)
            {
                // Worked example: with _since 42 and _pcursor 7 the poll asks
                // ".../events?since=42&wait=25&pcursor=7&game=...".
                string url = needConfig
                    ? _server + "/config?game=" + Uri.EscapeDataString(_gameId)
                    : $"{_server}/events?since={_since}&wait={PollWaitSeconds}&pcursor={_pcursor}&game={Uri.EscapeDataString(_gameId)}";
                HttpResult r;
                // The config fetch gets 15 s and the long poll gets 35 s, which is longer than the
                // 25 s server hold.
                try { r = await _http.Get(url, _key, needConfig ? ConfigTimeoutMs : PollTimeoutMs, ct); }
                catch (OperationCanceledException) { break; }
                catch (Exception e) { Say("transport error: " + e.Message); r = new HttpResult(0, null, true); }

                // A cancel can also come back as an ordinary result, so this stops before that
                // result is classified or applied.
                if (ct.IsCancellationRequested) break;

                switch (Classify(r))
                {
                    case Outcome.Terminal:
                        // Classify has already set the final state. A later Run call starts again
                        // with a config fetch, keeping the cursors.
                        return;                                  // bad key, not owned or hidden: nothing to retry
                    case Outcome.RateLimited:
                        // The backoff ladder is left where it is.
                        SetState(ConnState.RateLimited);         // Retry-After unused
                        await _delay(RateLimitDelayMs);
                        break;
                    case Outcome.Offline:
                        await Backoff();
                        break;
                    default:
                        bool bad = false;
                        try
                        {
                            // Only FormatException is caught. Any other exception from parsing
                            // ends Run with that exception, though host handlers are already
                            // wrapped by Safe.
                            if (needConfig) { ApplyConfig(GameConfig.Parse(r.Body)); needConfig = false; }
                            else needConfig = ApplyEvents(EventParser.ParseResponse(r.Body));
                        }
                        catch (FormatException) { bad = true; }  // a 200 with unreadable JSON — back off instead of spinning
                        // An unreadable 200 is treated as transient. The cursors are untouched, so
                        // the same request repeats after the backoff.
                        if (bad) { Say("unreadable response body"); await Backoff(); break; }
                        // A readable 200 resets the ladder, so the next failure waits 1 s again.
                        // The repeated Connected is dropped by SetState.
                        _backoff = BackoffStartMs;
                        SetState(ConnState.Connected);
                        break;
                }
            }
        }

        /// <summary>
        /// Transport failures, status 0 and 5xx go first, so a 0 without the flag is still Offline.
        /// Other non-2xx statuses, e.g. 400 or 302, also back off, while 401/403/404 set their
        /// final state here.
        /// </summary>
        Outcome Classify(HttpResult r)
        {
            if (r.NetworkError || r.Status >= 500 || r.Status == 0) return Outcome.Offline;
            switch (r.Status)
            {
                case 401: SetState(ConnState.BadKey);    return Outcome.Terminal;
                case 403: SetState(ConnState.NotOwned);  return Outcome.Terminal;
                case 404: SetState(ConnState.Hidden);    return Outcome.Terminal;
                case 429: return Outcome.RateLimited;
                default:
                    if (r.Status < 200 || r.Status >= 300) return Outcome.Offline;
                    return Outcome.Ok;
            }
        }

        /// <summary>
        /// Waits the current value, then doubles it for next time: 1000, 2000, 4000, 8000, then
        /// 15000 (16000 capped) from then on.
        /// </summary>
        async Task Backoff()
        {
            SetState(ConnState.Offline);
            int wait = _backoff;
            _backoff = Math.Min(BackoffMaxMs, _backoff * 2);
            await _delay(wait);
        }

        void ApplyConfig(GameConfig cfg)
        {
            // Storing the version arms ApplyEvents' stale check. The version is recorded even if a
            // handler throws.
            _configVersion = cfg.ConfigVersion;
            Safe(() => Config?.Invoke(cfg));
        }

        /// <summary>True when the config picture is stale (the next round re-fetches).</summary>
        bool ApplyEvents(EventsResponse resp)
        {
            if (resp.Seq < _since)
            {
                // Server sequence went down; an untouched _since would strand every event ever after.
                // Restart the cursors.
                Say($"server sequence restarted ({_since} → {resp.Seq}); starting over");
                // Worked example: with _since 120, a response with Seq 5 resets both cursors, so
                // events 1 to 5 fire instead of being skipped.
                _since = 0;
                _lastFired = 0;
            }
            foreach (LiveEvent e in resp.Events)
            {
                // Events with Seq 0 or below carry no sequence and always fire. Positive ones at
                // or below _lastFired are skipped, e.g. with _lastFired 10, events 9 and 10 are
                // skipped and 11 fires and becomes the new mark; within one response, a lower seq
                // after a higher one is skipped too.
                if (e.Seq > 0 && e.Seq <= _lastFired) continue;
                if (e.Seq > 0) _lastFired = e.Seq;              // advance only for events fired to the host
                // Stamped from the injected clock before the handler runs.
                LastEventAt = _now();
                LiveEvent ev = e;
                Safe(() => Event?.Invoke(ev));
            }
            // Profile updates are not filtered and fire after all events of the same response.
            foreach (ProfileUpdate p in resp.Profiles)
            {
                ProfileUpdate pp = p;
                Safe(() => Profile?.Invoke(pp));
            }
            // Keeps since from falling behind what was fired, e.g. Seq 50 with last fired 52 gives
            // 52, and Seq 60 with last fired 52 gives 60.
            _since = Math.Max(resp.Seq, _lastFired);
            _pcursor = resp.PCursor;
            // Stale only once a config has been applied and the versions differ, e.g. applied 3
            // and the response says 4: the next round fetches the config.
            return _configVersion >= 0 && resp.ConfigVersion != _configVersion;
        }

        void SetState(ConnState s)
        {
            // Repeated states are dropped, except Connecting, which is announced every time Run
            // starts. Each change is logged with the masked key and then raised.
            if (s == State && s != ConnState.Connecting) return;
            State = s;
            Say($"state {s} (key {Mask(_key)})");
            Safe(() => StateChanged?.Invoke(s));
        }

        void Say(string msg)
        {
            try { Log?.Invoke("[BelreLio] " + msg); } catch (Exception) { }   // a host logger must not break the stream
        }

        void Safe(Action a)                         // a host handler must not break the stream
        {
            try { a(); }
            catch (Exception e)
            {
                // Only the exception's type name and message are logged.
                Say("handler error: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
