/*
 * Supplies a non-interactive overlay element, created on first use, and converts world positions
 * to pixel coordinates on it. Layer reuses the cached element while its owner object lives.
 * Otherwise it attaches a new one to the KitUi root, or to a persistent UIDocument on a shared
 * panel that is created once. ToLayer reads Layer, so calling it can create the overlay.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BelreLio.Kit
{
    /// <summary>
    /// A screen-space UI Toolkit layer for billboard effects that particles can't fake (damage
    /// numbers, pop-ups, banners). It joins the KitUi root when there is one, and otherwise gets
    /// its own sort-order-90 panel. WorldToViewportPoint → a position pin on the layer.
    /// </summary>
    public static class FxOverlay
    {
        static VisualElement _layer;
        static Object _owner;
        static PanelSettings _ownPanel;

        /// <summary>The pop-up layer: absolute and non-interactive. Inside the KitUi
        /// panel when one exists (so the HUD sheet governs it), otherwise its own panel host.</summary>
        public static VisualElement Layer
        {
            get
            {
                // _owner is a Unity object, so this check fails once KitUi or the fallback object
                // is destroyed, and the layer is rebuilt on a live root.
                if (_layer != null && _owner != null) return _layer;
                _layer = null;

                VisualElement root;
                if (KitUi.I != null && KitUi.I.Root != null)
                {
                    root = KitUi.I.Root;
                    _owner = KitUi.I;
                }
                else
                {
                    var go = new GameObject("BelreLioKit FxOverlay");
                    if (Application.isPlaying) Object.DontDestroyOnLoad(go);
                    if (_ownPanel == null)
                        _ownPanel = KitUi.CreatePanel("BelreLioKit Fx Panel", 90);
                    var doc = go.AddComponent<UIDocument>();
                    doc.panelSettings = _ownPanel;
                    root = doc.rootVisualElement;
                    // A document without a root yields no layer; Layer returns null and ToLayer
                    // returns false.
                    if (root == null) { Object.Destroy(go); return null; }
                    _owner = go;
                }

                _layer = KitText.E("kit-fx-layer", "kit-fx-layer");
                _layer.pickingMode = PickingMode.Ignore;
                // UI Toolkit font resolution: an explicit chain, never the theme default.
                _layer.style.unityFontDefinition = KitFonts.Definition;
                // Index 0 makes it the first child, so UI added to the root later draws over the
                // pop-ups.
                root.Insert(0, _layer);
                return _layer;
            }
        }

        /// <summary>
        /// The pin's coordinates inside Layer, from a world position and the camera that frames it.
        /// False when the point is behind the camera or no panel is live yet.
        /// </summary>
        public static bool ToLayer(Vector3 world, Camera cam, out Vector2 p)
        {
            p = default;
            var layer = Layer;
            if (layer?.panel == null || cam == null) return false;
            var w = layer.resolvedStyle.width;
            var h = layer.resolvedStyle.height;
            // Resolved size is NaN until the panel has laid the layer out.
            if (float.IsNaN(w) || float.IsNaN(h) || w <= 0f || h <= 0f) return false;
            var v = cam.WorldToViewportPoint(world);
            if (v.z <= 0f) return false;
            // Viewport y grows upward while UI y grows downward, hence the flip: v = (0.25, 0.75)
            // on an 800 × 600 layer gives (200, 150).
            p = new Vector2(v.x * w, (1f - v.y) * h);
            return true;
        }
    }
}
