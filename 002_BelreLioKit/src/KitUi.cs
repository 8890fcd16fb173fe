using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace BelreLio.Kit
{
    // Builds the kit document on a child of the host's object.
    [RequireComponent(typeof(KitHost))]
    [DefaultExecutionOrder(-900)]   // build before the overlays query Root
    public sealed class KitUi : MonoBehaviour
    {
        public static KitUi I { get; private set; }
        // Shows the connect screen at start when no code is saved. Set to false
        // when the host sets the code itself (scripted or headless use).
        [Tooltip("Show the connect screen at start when no connection code is saved.")]
        public bool showConnectOnStart = true;
        public int sortingOrder = 100;
        public UIDocument Document { get; private set; }
        public VisualElement Root { get; private set; }
        public Hud Hud { get; private set; }
        public ConnectScreen Connect { get; private set; }
        public SettingsPanel Settings { get; private set; }
        public PanelSettings Panel => _panel;
        public bool Portrait { get; private set; }
        public VisualElement Gear { get; private set; }
        // hides the gear after a few seconds without mouse movement, so the
        // overlay scenes are not left with the settings button over the board
        public const float GearHideSeconds = 3f;
        /// <summary>
        /// Seconds since the last mouse movement, reset to zero by any motion.
        /// </summary>
        private float _idle = 0f;
        public const float PortraitScale = 1.6f;
        /// <summary>
        /// False until the first ApplyOrientation, so that call applies the layout even though
        /// Portrait already defaults to false.
        /// </summary>
        private bool _oriented = false;
        private KitHost _host;
        private PanelSettings _panel;

        public void TickGear(float dt, bool mouseMoved)
        {
            if (Gear == null) return;
            _idle = mouseMoved ? 0f : _idle + dt;
            // At 0.016 s per frame with no motion, the gear hides after about 188 frames. It is
            // also hidden whenever the panel renders to a target texture.
            KitText.Show(Gear, _idle < GearHideSeconds && _panel.targetTexture == null);
        }

        private void Awake()
        {
            I = this;
            _host = GetComponent<KitHost>();
            // Init runs before Build, which reads HasKey, AwaitingConnect and Settings from the
            // host.
            _host.Init();
            // The document object stays inactive until its panel settings
            // are assigned.
            var host = new GameObject("KitUi Document");
            // Kept inactive so the UIDocument is enabled only after panelSettings is assigned.
            host.SetActive(false);
            host.transform.SetParent(transform, false);
            _panel = CreatePanel("BelreLioKit Panel", sortingOrder);
            Document = host.AddComponent<UIDocument>();
            Document.panelSettings = _panel;
            host.SetActive(true);
            Build();
        }

        // Creates panel settings with the kit theme and fonts. The logger is
        // muted while the settings object itself is created.
        public static PanelSettings CreatePanel(string name, int sortingOrder)
        {
            bool was = Debug.unityLogger.logEnabled;
            Debug.unityLogger.logEnabled = false;
            PanelSettings s;
            // Logging is restored in finally even if CreateInstance throws.
            try { s = ScriptableObject.CreateInstance<PanelSettings>(); }
            finally { Debug.unityLogger.logEnabled = was; }
            s.name = name;
            s.themeStyleSheet = Resources.Load<ThemeStyleSheet>("BelreLioKit/UI/KitTheme");
            if (s.themeStyleSheet == null)
                Debug.LogError("[BelreLioKit] theme missing: Resources/BelreLioKit/UI/KitTheme.tss");
            s.textSettings = KitFonts.TextSettings;
            s.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2Int(1920, 1080);
            s.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            // A match of 0.5 weights width and height scaling equally against the 1920x1080
            // reference.
            s.match = 0.5f;
            s.sortingOrder = sortingOrder;
            return s;
        }

        private void Build()
        {
            var doc = Document.rootVisualElement;
            Root = KitText.E("kit-root", "kit-root");
            Root.pickingMode = PickingMode.Ignore;
            Root.style.unityFontDefinition = new StyleFontDefinition(KitFonts.Definition);
            doc.Add(Root);
            Hud = new Hud(_host, Root);
            Connect = new ConnectScreen(_host, Root);
            // Gear + settings panel.
            var gear = new Button(() => { Settings.Toggle(); })
            { name = "kit-gear" };
            var gearTex = Resources.Load<Texture2D>("BelreLioKit/UI/gear");
            if (gearTex != null)
                gear.style.backgroundImage = new StyleBackground(gearTex);
            Gear = gear;
            Gear.AddToClassList("kit-gear");
            Root.Add(Gear);
            Settings = new SettingsPanel(_host, Root);
            KeysPage.Install(_host, Settings);
            ConnectionPage.Install(_host, Settings, Connect);
            bool needsKey = !_host.HasKey || _host.AwaitingConnect;
            // The virtual-viewers setting keeps the connect screen closed even without a saved
            // key.
            if (showConnectOnStart && needsKey
                && !_host.Settings.Get<bool>("useVirtualViewers"))
                Connect.Open();
            else
                Connect.Close();
            ApplyOrientation();
        }

        private void LateUpdate() => ApplyOrientation();

        // Switches the reference resolution between portrait and landscape
        // whenever the panel's aspect flips.
        private void ApplyOrientation()
        {
            if (_panel == null || Root == null) return;
            var tex = _panel.targetTexture;
            // Uses the render texture size when the panel draws into one, otherwise the screen
            // size.
            int w = tex != null ? tex.width : Screen.width;
            int h = tex != null ? tex.height : Screen.height;
            bool next = h > w;
            // For example, 1080x1920 switches to portrait with a 675x1200 reference, and later
            // frames with the same orientation return here.
            if (_oriented && next == Portrait) return;
            _oriented = true;
            Portrait = next;
            _panel.referenceResolution = next
                ? new Vector2Int(Mathf.RoundToInt(675f), Mathf.RoundToInt(1200f))
                : new Vector2Int(1920, 1080);
            Root.EnableInClassList("kit-portrait", next);
            Hud?.ApplyLayout();
        }

        private void Update()
        {
            // Unscaled time keeps the HUD and gear timers running when timeScale is zero.
            Hud.Tick(Time.unscaledDeltaTime);
            var mouse = Mouse.current;
            TickGear(Time.unscaledDeltaTime,
                     mouse != null && mouse.delta.ReadValue().sqrMagnitude > 0f);
            var kb = Keyboard.current;
            // Hotkeys are ignored while the settings panel reports a key capture.
            if (kb == null || Settings.Capturing) return;
            if (LegacyKey("key.settings")
                && Pressed(kb, _host.Settings.Get<string>("key.settings")))
                Settings.Toggle();
            // Test gifts are blocked while either panel is open; the settings toggle above still
            // works.
            if (Settings.IsOpen || Connect.IsOpen) return;
            // Tiers 1 to 7 are checked independently, so two tier keys pressed in the same frame
            // send two test gifts.
            for (int i = 1; i <= 7; i++)
            {
                var setting = "key.testTier" + i;
                if (!LegacyKey(setting) || !Pressed(kb, _host.Settings.Get<string>(setting)))
                    continue;
                _host.TestGift(i);
            }
        }

        // A key setting counts only when the schema defines it and it is not
        // hidden.
        private bool LegacyKey(string key)
        {
            var d = _host.Schema.Find(key);
            return d != null && !d.Hidden;
        }

        private static bool Pressed(Keyboard kb, string keyName)
        {
            // Parsing ignores case, so "f5" gives Key.F5, while a prefixed binding such as
            // "ctrl+k" fails to parse and never counts as pressed here.
            if (string.IsNullOrEmpty(keyName) ||
                !System.Enum.TryParse(keyName, true, out Key key) || key == Key.None)
                return false;
            return kb[key] is UnityEngine.InputSystem.Controls.KeyControl k
                && k.wasPressedThisFrame;
        }

        private void OnDestroy()
        {
            if (I == this) I = null;
            Connect?.Close();
            // The panel settings came from CreateInstance, so they are destroyed with this
            // component.
            if (_panel != null) Destroy(_panel);
        }
    }
}
