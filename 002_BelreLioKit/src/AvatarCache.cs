/*
 * Resolves a 96×96 avatar texture for each user by checking an in-memory LRU map, then a PNG file
 * named by the SHA-1 of the user id, then one shared web download, and hands every caller either
 * that texture or a generated coloured circle. The map and the linked list change together through
 * Put and Touch, so the list's tail is the least recently used entry, which is evicted and
 * destroyed once more than 256 are held. Placeholders live in a separate cache that neither
 * eviction nor Clear destroys. A download keeps a waiter list per user id from the first request
 * until it completes, when the list is removed and each waiter is called. A separate static helper
 * reads, writes and deletes named text files under a root folder, writing through a temporary file
 * that is then swapped in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace BelreLio.Kit
{
    /// <summary>
    /// Memory LRU (256) + disk PNG (persistentDataPath/avatars, 96px).
    /// Falls back to a generated circle placeholder.
    /// In-flight requests are deduplicated per userId.
    /// </summary>
    public sealed class AvatarCache
    {
        public const int Size = 96;
        public const int Capacity = 256;

        readonly string _dir;
        /// <summary>
        /// Maps an id to its list node so lookup and move-to-front avoid scanning; the node's tuple
        /// also carries the id so eviction from the tail can remove the map entry.
        /// </summary>
        readonly Dictionary<string, LinkedListNode<(string id, Texture2D tex)>> _map =
            new Dictionary<string, LinkedListNode<(string, Texture2D)>>();
        readonly LinkedList<(string id, Texture2D tex)> _lru = new LinkedList<(string id, Texture2D tex)>();
        /// <summary>
        /// A key here means a download is in flight for that user; its list holds every callback to
        /// run on completion, the first caller's included.
        /// </summary>
        readonly Dictionary<string, List<Action<Texture2D>>> _pending = new Dictionary<string, List<Action<Texture2D>>>();
        /// <summary>
        /// Keyed by initials rather than user id, so different users whose names give the same
        /// initials share one texture.
        /// </summary>
        readonly Dictionary<string, Texture2D> _placeholders = new Dictionary<string, Texture2D>();
        readonly HashSet<Texture2D> _isPlaceholder = new HashSet<Texture2D>();

        public AvatarCache(string dir = null)
        {
            _dir = dir ?? Path.Combine(Application.persistentDataPath, "avatars");
        }

        public int Count => _map.Count;
        public bool IsPlaceholder(Texture2D t) => t != null && _isPlaceholder.Contains(t);

        /// <summary>Memory → disk → download (in-flight per userId dedup) →
        /// fallback placeholder. userId null/empty → done(Placeholder(name)).
        /// When url null/empty → done(Placeholder(name ?? userId)). Download
        /// failures invoke done with a placeholder; callback exceptions are logged.</summary>
        public void Get(string userId, string url, Action<Texture2D> done, string name = null)
        {
            // With no callback nothing could receive the result, so no lookup or download starts.
            if (done == null) return;
            if (string.IsNullOrEmpty(userId)) { done(Placeholder(name)); return; }

            if (_map.TryGetValue(userId, out var node))
            {
                Touch(node);
                done(node.Value.tex);
                return;
            }

            string disk = DiskPath(userId);
            // A file that exists but fails to decode falls through to the download path, and is
            // overwritten if that download succeeds.
            if (File.Exists(disk) && TryLoad(File.ReadAllBytes(disk), out var fromDisk))
            {
                Put(userId, fromDisk);
                done(fromDisk);
                return;
            }

            // The url is checked only after both caches, so a cached avatar is still returned when
            // no url is given.
            if (string.IsNullOrEmpty(url)) { done(Placeholder(name ?? userId)); return; }

            // A later request during a download joins the waiters and starts nothing new; its url
            // and name are ignored, so a failure placeholder uses the first caller's name.
            if (_pending.TryGetValue(userId, out var waiters))
            {
                waiters.Add(done);
                return;
            }
            _pending[userId] = new List<Action<Texture2D>> { done };

            var req = UnityWebRequest.Get(url);
            req.timeout = 15;
            req.SendWebRequest().completed += _ =>
            {
                Texture2D tex = null;
                if (req.result == UnityWebRequest.Result.Success && TryLoad(req.downloadHandler.data, out var t))
                {
                    tex = t;
                    Put(userId, tex);
                    try
                    {
                        Directory.CreateDirectory(_dir);
                        // A failed disk write is only logged; the texture stays in the memory
                        // cache and callers still receive it.
                        File.WriteAllBytes(disk, tex.EncodeToPNG());
                    }
                    catch (Exception e) { Debug.LogWarning("[BelreLioKit] avatar disk cache: " + e.Message); }
                }
                req.Dispose();
                // Failures are not recorded anywhere, so the next Get for this user tries the url
                // again.
                tex = tex != null ? tex : Placeholder(name ?? userId);

                // The pending entry is removed before callbacks run, so a callback that calls Get
                // for this user cannot add to the list being iterated.
                var list = _pending[userId];
                _pending.Remove(userId);
                foreach (var cb in list)
                {
                    // Each callback is isolated so one that throws does not stop the rest.
                    try { cb(tex); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            };
        }

        /// <summary>"Mara Quill" → "MQ", "ada" → "A", "@ada_h" → "AH".</summary>
        public static string Initials(string name)
        {
            // Trace: "@ada_h" trims to "ada_h", splits into "ada" and "h", giving "AH"; parts
            // starting with punctuation, such as "(x)", are skipped.
            var parts = (name ?? "").Trim().TrimStart('@').Split(new[] { ' ', '_', '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();
            foreach (var p in parts)
            {
                if (char.IsLetterOrDigit(p[0]))
                {
                    sb.Append(char.ToUpperInvariant(p[0]));
                    if (sb.Length == 2) break;
                }
            }
            // Null, empty or all-punctuation names give "?" and so share one placeholder.
            return sb.Length > 0 ? sb.ToString() : "?";
        }

        /// <summary>Filled circle, hue = hash(initials). Not destroyed by
        /// Clear(); kept in its own set (`IsPlaceholder`).</summary>
        public Texture2D Placeholder(string name)
        {
            string ini = Initials(name);
            if (_placeholders.TryGetValue(ini, out var cached)) return cached;

            // FNV-1a hash of the initials, so the same initials always get the same hue from h %
            // 360.
            uint h = 2166136261;
            foreach (char c in ini) unchecked { h = (h ^ c) * 16777619; }
            Color fill = Color.HSVToRGB((h % 360) / 360f, .55f, .85f);

            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "avatar-" + ini };
            var px = new Color32[Size * Size];
            const float radius = Size / 2f;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float dx = x + .5f - radius, dy = y + .5f - radius;
                    // Alpha is the distance inside the edge clamped to 0..1, giving a one-pixel
                    // soft rim; corner pixel (0,0) has dx = dy = -47.5, distance about 67.2, so
                    // alpha 0.
                    float a = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * Size + x] = new Color(fill.r, fill.g, fill.b, a);
                }
            tex.SetPixels32(px);
            tex.Apply();
            _placeholders[ini] = tex;
            _isPlaceholder.Add(tex);
            return tex;
        }

        public void Clear()
        {
            // Only LRU entries are destroyed; pending downloads keep running and put their
            // textures into the emptied cache when they finish.
            foreach (var (_, tex) in _lru)
                Kill(tex);
            _lru.Clear();
            _map.Clear();
        }

        string DiskPath(string userId)
        {
            using var sha = SHA1.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(userId));
            // The hash gives a fixed 40-character lowercase hex filename whatever characters the
            // id contains.
            return Path.Combine(_dir, BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() + ".png");
        }

        void Touch(LinkedListNode<(string id, Texture2D tex)> n) { _lru.Remove(n); _lru.AddFirst(n); }

        void Put(string id, Texture2D tex)
        {
            if (_map.TryGetValue(id, out var old))
            {
                _lru.Remove(old);
                if (old.Value.tex != tex) Kill(old.Value.tex);   // a disk re-decode replaces the texture
            }
            _map[id] = _lru.AddFirst((id, tex));
            // With 256 entries, adding a 257th evicts one from the tail.
            while (_map.Count > Capacity)
            {
                var last = _lru.Last; _lru.RemoveLast();
                _map.Remove(last.Value.id);
                Kill(last.Value.tex);
            }
        }

        static void Kill(UnityEngine.Object o)
        {
            if (o == null) return;
            // Destroy is deferred and is meant for play mode; outside play mode DestroyImmediate
            // is used instead.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        static bool TryLoad(byte[] bytes, out Texture2D tex)
        {
            tex = null;
            if (bytes == null || bytes.Length == 0) return false;
            // LoadImage replaces the 2×2 placeholder size with the decoded image's size.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!t.LoadImage(bytes)) { Kill(t); return false; }
            // Target is 96×96; center-crop+bilinear-resize sources of any
            // other size.
            tex = t.width == Size && t.height == Size ? t : Resize(t);
            return true;
        }

        // src destroyed — callers keep only the returned texture.
        static Texture2D Resize(Texture2D src)
        {
            int crop = Mathf.Min(src.width, src.height);
            // Example: a 200×120 source gives crop 120, ox 40, oy 0, so the central 120×120 square
            // is sampled.
            int ox = (src.width - crop) / 2, oy = (src.height - crop) / 2;
            var px = src.GetPixels32();
            var outp = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Maps the output pixel centre to source coordinates; with crop 120, x = 0
                    // gives u = 40 + 0.625 - 0.5 = 40.125.
                    float u = ox + (x + .5f) * crop / Size - .5f;
                    float v = oy + (y + .5f) * crop / Size - .5f;
                    int x0 = Mathf.Clamp((int)u, 0, src.width - 1), y0 = Mathf.Clamp((int)v, 0, src.height - 1);
                    int x1 = Mathf.Min(x0 + 1, src.width - 1), y1 = Mathf.Min(y0 + 1, src.height - 1);
                    // When enlarging, u can be negative, e.g. crop 48 and x = 0 gives u = -0.25;
                    // x0 then truncates to 0 and fx clamps to 0, so the edge pixel is repeated.
                    float fx = Mathf.Clamp01(u - x0), fy = Mathf.Clamp01(v - y0);
                    var a = Color32.Lerp(px[y0 * src.width + x0], px[y0 * src.width + x1], fx);
                    var b = Color32.Lerp(px[y1 * src.width + x0], px[y1 * src.width + x1], fx);
                    outp[y * Size + x] = Color32.Lerp(a, b, fy);
                }
            Kill(src);
            var dst = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            dst.SetPixels32(outp);
            dst.Apply();
            return dst;
        }
    }

    /// <summary>
    /// Single-file persistence under persistentDataPath (overridable via
    /// Root) with write-to-temp-then-swap writes.
    /// </summary>
    public static class FilePersistence
    {
        static string _root;

        public static string Root
        {
            // A null Root falls back to persistentDataPath, and setting it to null restores that
            // default.
            get => _root ?? Application.persistentDataPath;
            set => _root = value;
        }

        public static string PathOf(string name) => Path.Combine(Root, name);

        public static string Read(string name)
        {
            try
            {
                string p = PathOf(name);
                // A missing file and a read error both return null, so callers cannot tell them
                // apart.
                return File.Exists(p) ? File.ReadAllText(p) : null;
            }
            catch (IOException) { return null; }          // interrupted write = absent
            catch (UnauthorizedAccessException) { return null; }
        }

        public static void Write(string name, string json)
        {
            string p = PathOf(name);
            // Parent folders are created, so names may contain subfolders.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            string tmp = p + ".tmp";
            // A null json writes an empty file; the temp file sits beside the target so the swap
            // stays within one folder.
            File.WriteAllText(tmp, json ?? "");
            // replace an existing file; otherwise move the temp file into place
            if (File.Exists(p)) File.Replace(tmp, p, null);
            else File.Move(tmp, p);
        }

        public static void Delete(string name)
        {
            string p = PathOf(name);
            if (File.Exists(p)) File.Delete(p);
        }
    }
}
