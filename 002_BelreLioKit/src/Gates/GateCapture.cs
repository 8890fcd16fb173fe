/*
 * Redirects a camera and a UI Toolkit panel into two fresh render textures of one size and saves
 * their old targets and clear settings so Dispose can put them back. The panel is cleared to
 * transparent black, so pixels without UI have alpha 0. Scene and Composite copy whatever was last
 * rendered into new CPU-readable textures, which the caller then owns and must destroy. Phone
 * places a texture in a black portrait frame, and Save writes any texture as a PNG file. Either
 * the camera or the panel may be null, and that side is then left alone.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

namespace BelreLio.Kit.Gates
{
    // Renders the scene camera and the UI-Toolkit overlay into readable textures. The camera's
    // and the panel's previous targets and clear settings are restored on Dispose.
    public sealed class GateCapture : System.IDisposable
    {
        public readonly int Width, Height;
        RenderTexture _cam, _ui;
        readonly Camera _camera;
        readonly PanelSettings _panel;
        readonly RenderTexture _oldCamTarget, _oldUiTarget;
        readonly bool _oldClear;
        readonly Color _oldClearColor;

        public GateCapture(Camera cam, PanelSettings panel, int width, int height)
        {
            Width = width; Height = height; _camera = cam; _panel = panel;
            // Both targets use 24-bit depth and ARGB32, so their pixel arrays always have Width ×
            // Height entries.
            _cam = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { name = "gate-cam" };
            _ui = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { name = "gate-ui" };
            if (_camera != null) { _oldCamTarget = _camera.targetTexture; _camera.targetTexture = _cam; }
            if (_panel != null)
            {
                _oldUiTarget = _panel.targetTexture; _oldClear = _panel.clearColor; _oldClearColor = _panel.colorClearValue;
                // A transparent clear makes UI alpha the blend weight in Composite: untouched
                // pixels leave the scene unchanged.
                _panel.targetTexture = _ui; _panel.clearColor = true; _panel.colorClearValue = new Color(0, 0, 0, 0);
            }
        }

        // Reads the scene camera's texture.
        public Texture2D Scene() => Read(_cam);

        // Scene with the UI-Toolkit overlay alpha-composited on top (CPU-side).
        public Texture2D Composite()
        {
            var scene = Read(_cam);
            // Without a panel there is no overlay, so the plain scene copy is returned.
            if (_panel == null) return scene;
            var ui = Read(_ui);
            var a = scene.GetPixels32(); var b = ui.GetPixels32();
            for (var i = 0; i < a.Length; i++)
            {
                // UI alpha k blends each channel: scene red 200, UI red 100 and k 51 give (200·204
                // + 100·51)/255 = 180. Products stay within 255·255, and the result is always
                // opaque.
                var k = b[i].a;
                a[i] = new Color32(
                    (byte)((a[i].r * (255 - k) + b[i].r * k) / 255),
                    (byte)((a[i].g * (255 - k) + b[i].g * k) / 255),
                    (byte)((a[i].b * (255 - k) + b[i].b * k) / 255), 255);
            }
            // The scene texture is reused as the result, and the temporary UI copy is destroyed.
            scene.SetPixels32(a); scene.Apply(false);
            Object.Destroy(ui);
            return scene;
        }

        // Portrait presentation frame w×h: the source is scaled to fit (by width, or by height when
        // the source is taller than the frame) and centred on black bars.
        public static Texture2D Phone(Texture2D src, int w = 360, int h = 640)
        {
            // Fit by width first: a 1920×1080 source at w 360 gives height 202.5, which
            // Mathf.RoundToInt rounds to even as 202.
            var inner = RenderTexture.GetTemporary(w, Mathf.Max(1, Mathf.RoundToInt((float)(w * src.height) / src.width)));
            // Only a source taller than the frame's shape switches to fit by height: 1080×2400 at
            // h 640 gives width 288. A square, 3:4 or 9:16 source stays on the width path.
            if ((long)src.height * w > (long)src.width * h) { RenderTexture.ReleaseTemporary(inner); inner = RenderTexture.GetTemporary(Mathf.RoundToInt((float)(h * src.width) / src.height), h); }
            // Blit scales the source on the GPU into the temporary target.
            Graphics.Blit(src, inner);
            var small = Read(inner); RenderTexture.ReleaseTemporary(inner);
            var frame = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var bars = new Color32[w * h];
            for (var i = 0; i < bars.Length; i++) bars[i] = new Color32(0, 0, 0, 255);
            frame.SetPixels32(bars);
            // Integer centring: a 202-high image in a 640 frame starts at row (640 − 202)/2 = 219.
            var ox = (w - small.width) / 2; var oy = (h - small.height) / 2;
            frame.SetPixels32(ox, oy, small.width, small.height, small.GetPixels32());
            frame.Apply(false);
            Object.Destroy(small);
            return frame;
        }

        public static void Save(Texture2D t, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, t.EncodeToPNG());
        }

        static Texture2D Read(RenderTexture rt)
        {
            // ReadPixels reads from the active render texture, so the active one is swapped in and
            // the previous one restored.
            var prev = RenderTexture.active; RenderTexture.active = rt;
            var t = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            t.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0); t.Apply(false);
            RenderTexture.active = prev;
            return t;
        }

        public void Dispose()
        {
            // Targets are restored before the textures are released, so the camera and panel never
            // point at destroyed textures.
            if (_camera != null) _camera.targetTexture = _oldCamTarget;
            if (_panel != null) { _panel.targetTexture = _oldUiTarget; _panel.clearColor = _oldClear; _panel.colorClearValue = _oldClearColor; }
            _cam.Release(); _ui.Release();
            Object.Destroy(_cam); Object.Destroy(_ui);
        }
    }
}
