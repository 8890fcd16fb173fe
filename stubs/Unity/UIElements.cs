// Stand-in for the Unity engine: UI Toolkit as a plain element tree. Elements, class lists, inline
// styles, text and values, callbacks and scheduled items are real; there is no layout or drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum PickingMode { Position, Ignore }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public struct Length
    {
        public float value; public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float v) => new Length(v, LengthUnit.Percent);
        public static implicit operator Length(float v) => new Length(v);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    /// <summary>One inline style value: a value, or a keyword (Null when unset).</summary>
    public struct StyleValue<T>
    {
        public T value; public StyleKeyword keyword;
        public StyleValue(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleValue(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleValue<T>(StyleKeyword k) => new StyleValue<T>(k);
        public static bool operator ==(StyleValue<T> a, T b) => a.keyword == StyleKeyword.Undefined && EqualityComparer<T>.Default.Equals(a.value, b);
        public static bool operator !=(StyleValue<T> a, T b) => !(a == b);
        public override bool Equals(object o) => o is StyleValue<T> s && s.keyword == keyword && EqualityComparer<T>.Default.Equals(s.value, value);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value?.ToString() : keyword.ToString();
    }
    public struct StyleLength
    {
        public Length value; public StyleKeyword keyword;
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
    public struct StyleFloat
    {
        public float value; public StyleKeyword keyword;
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }
    public struct StyleInt
    {
        public int value; public StyleKeyword keyword;
        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
    }
    public struct StyleColor
    {
        public Color value; public StyleKeyword keyword;
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }
    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value; public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, T b) => a.keyword == StyleKeyword.Undefined && a.value.Equals(b);
        public static bool operator !=(StyleEnum<T> a, T b) => !(a == b);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> s && this == s;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }
    public struct Background
    {
        public Texture2D texture;
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }
    public struct StyleBackground
    {
        public Background value; public StyleKeyword keyword;
        public StyleBackground(Texture2D t) { value = Background.FromTexture2D(t); keyword = StyleKeyword.Undefined; }
        public StyleBackground(Background b) { value = b; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Texture2D t) => new StyleBackground(t);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }
    public struct Translate
    {
        public Length x, y; public float z;
        public Translate(Length x, Length y, float z = 0) { this.x = x; this.y = y; this.z = z; }
    }
    public struct StyleTranslate
    {
        public Translate value; public StyleKeyword keyword;
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }
    public struct Scale
    {
        public Vector3 value;
        public Scale(Vector3 v) { value = v; }
        public Scale(Vector2 v) { value = new Vector3(v.x, v.y, 1); }
    }
    public struct StyleScale
    {
        public Scale value; public StyleKeyword keyword;
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }
    public struct Rotate
    {
        public Angle angle;
        public Rotate(Angle a) { angle = a; }
    }
    public struct Angle
    {
        public float value;
        public Angle(float degrees) { value = degrees; }
        public static Angle Degrees(float v) => new Angle(v);
        public static implicit operator Angle(float v) => new Angle(v);
    }
    public struct StyleRotate
    {
        public Rotate value; public StyleKeyword keyword;
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
    }
    public struct FontDefinition
    {
        public Font font; public FontAsset fontAsset;
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f };
    }
    public struct StyleFontDefinition
    {
        public FontDefinition value; public StyleKeyword keyword;
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
    }

    /// <summary>The inline style of an element: every value kept as set.</summary>
    public sealed class InlineStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;
        public StyleFloat unityTextOutlineWidth { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleLength minHeight { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength maxHeight { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleColor unityTextOutlineColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleFontDefinition unityFontDefinition { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleRotate rotate { get; set; } = StyleKeyword.Null;
    }

    /// <summary>Resolved values: the inline ones, else defaults; sizes fall back to the parent's, the root to the screen.</summary>
    public sealed class ResolvedStyle
    {
        readonly VisualElement _e;
        internal ResolvedStyle(VisualElement e) { _e = e; }
        public DisplayStyle display => _e.style.display.keyword == StyleKeyword.Undefined ? _e.style.display.value : DisplayStyle.Flex;
        public Visibility visibility => _e.style.visibility.keyword == StyleKeyword.Undefined ? _e.style.visibility.value : _e.parent?.resolvedStyle.visibility ?? Visibility.Visible;
        public float opacity => _e.style.opacity.keyword == StyleKeyword.Undefined ? _e.style.opacity.value : 1f;
        public float width => Size(_e.style.width, p => p.width, Screen.width);
        public float height => Size(_e.style.height, p => p.height, Screen.height);
        public float fontSize => _e.style.fontSize.keyword == StyleKeyword.Undefined ? _e.style.fontSize.value.value : 12f;
        public Color color => _e.style.color.keyword == StyleKeyword.Undefined ? _e.style.color.value : Color.white;
        public Color backgroundColor => _e.style.backgroundColor.keyword == StyleKeyword.Undefined ? _e.style.backgroundColor.value : Color.clear;
        /// <summary>
        /// Only inline values count here: an unset or keyword size takes the whole parent size (the
        /// screen at the root), and style sheets and flex layout, which Unity resolves from, play
        /// no part. Example: a child at 50% inside a parent set to 400 px resolves to 200, and with
        /// no width set it resolves to 400.
        /// </summary>
        float Size(StyleLength l, Func<ResolvedStyle, float> parent, float screen)
        {
            float whole = _e.parent != null ? parent(_e.parent.resolvedStyle) : screen;
            if (l.keyword != StyleKeyword.Undefined) return whole;
            return l.value.unit == LengthUnit.Percent ? whole * l.value.value / 100f : l.value.value;
        }
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem Every(long ms);
        IVisualElementScheduledItem StartingIn(long ms);
        IVisualElementScheduledItem Until(Func<bool> stop);
        void Pause();
        void Resume();
        bool isActive { get; }
    }

    /// <summary>Scheduled callbacks of live panels, run by the frame loop on unscaled time.</summary>
    public sealed class Scheduler
    {
        readonly VisualElement _owner;
        internal Scheduler(VisualElement owner) { _owner = owner; }
        public IVisualElementScheduledItem Execute(Action action) => Item.Add(_owner, action);
        sealed class Item : IVisualElementScheduledItem
        {
            static readonly List<Item> All = new List<Item>();
            static bool _hooked;
            VisualElement _owner; Action _action; long _every = -1; double _due; Func<bool> _until;
            public bool isActive { get; private set; }
            internal static Item Add(VisualElement owner, Action action)
            {
                if (!_hooked) { _hooked = true; PlayerLoop.AfterUpdate += Run; }
                var i = new Item { _owner = owner, _action = action, _due = Time.unscaledTimeAsDouble, isActive = true };
                All.Add(i);
                return i;
            }
            public IVisualElementScheduledItem Every(long ms) { _every = ms; return this; }
            public IVisualElementScheduledItem StartingIn(long ms) { _due = Time.unscaledTimeAsDouble + ms / 1000.0; return this; }
            public IVisualElementScheduledItem Until(Func<bool> stop) { _until = stop; return this; }
            public void Pause() => isActive = false;
            public void Resume() => isActive = true;
            static void Run()
            {
                double now = Time.unscaledTimeAsDouble;
                foreach (var i in All.ToArray())
                {
                    if (!i.isActive || i._owner.panel == null || now < i._due) continue;
                    if (i._until != null && i._until()) { All.Remove(i); continue; }
                    try { i._action(); } catch (Exception e) { Debug.LogException(e); }
                    if (i._every < 0) { All.Remove(i); i.isActive = false; } else i._due = now + i._every / 1000.0;
                }
            }
        }
    }

    /// <summary>
    /// StopPropagation and PreventDefault do nothing here, and events never travel: SendEvent runs
    /// only the target's own callbacks, while Unity sends an event down through the parents and
    /// back up.
    /// </summary>
    public class EventBase { public VisualElement target { get; internal set; } public void StopPropagation() { } public void PreventDefault() { } }
    public class EventBase<T> : EventBase where T : EventBase<T>, new() { }
    public class AttachToPanelEvent : EventBase<AttachToPanelEvent> { }
    public class DetachFromPanelEvent : EventBase<DetachFromPanelEvent> { }
    public class GeometryChangedEvent : EventBase<GeometryChangedEvent> { }
    public class ClickEvent : EventBase<ClickEvent> { }
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }
    public delegate void EventCallback<in TEvent>(TEvent evt);

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public sealed class StyleSheetList
    {
        readonly List<StyleSheet> _sheets = new List<StyleSheet>();
        public void Add(StyleSheet s) { if (s != null && !_sheets.Contains(s)) _sheets.Add(s); }
        public bool Contains(StyleSheet s) => _sheets.Contains(s);
        public void Remove(StyleSheet s) => _sheets.Remove(s);
        public int count => _sheets.Count;
    }

    public interface IPanel { VisualElement visualTree { get; } FocusController focusController { get; } VisualElement Pick(Vector2 point); }
    internal sealed class Panel : IPanel
    {
        public VisualElement visualTree { get; set; }
        public FocusController focusController { get; } = new FocusController();
        // The topmost shown, pickable element whose box holds the point.
        public VisualElement Pick(Vector2 point) => visualTree?.Self().LastOrDefault(e => e.pickingMode == PickingMode.Position
            && e.resolvedStyle.display != DisplayStyle.None && e.worldBound.Contains(point));
    }
    public static class RuntimePanelUtils
    {
        // Panels are laid out at screen scale.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screen) => screen;
    }
    public sealed class FocusController { public Focusable focusedElement { get; internal set; } }
    public class Focusable { }

    public class VisualElement : Focusable
    {
        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly List<string> _classes = new List<string>();
        readonly Dictionary<Type, List<Delegate>> _callbacks = new Dictionary<Type, List<Delegate>>();
        internal IPanel OwnPanel;
        bool _enabled = true;
        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public InlineStyle style { get; } = new InlineStyle();
        public ResolvedStyle resolvedStyle { get; }
        public Scheduler schedule { get; }
        /// <summary>
        /// Sheets added here are only listed; ResolvedStyle never reads them, unlike Unity, which
        /// applies their rules to the element.
        /// </summary>
        public StyleSheetList styleSheets { get; } = new StyleSheetList();
        public PickingMode pickingMode { get; set; }
        public string tooltip { get; set; }
        public object userData { get; set; }
        public bool focusable { get; set; }
        /// <summary>
        /// MarkDirtyRepaint is empty in this stub, so nothing here asks for this callback, unlike
        /// Unity, which calls it to build the element's mesh when the element is repainted.
        /// </summary>
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public ITransform transform { get; } = new ITransform();
        public VisualElement hierarchy => this;
        public virtual VisualElement contentContainer => this;

        public VisualElement() { resolvedStyle = new ResolvedStyle(this); schedule = new Scheduler(this); }

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }
        public IPanel panel => OwnPanel ?? parent?.panel;
        /// <summary>
        /// Every box starts at the panel's origin with the resolved inline size, so Pick and
        /// WorldToLocal see no positions, while Unity takes each box from the flex layout.
        /// </summary>
        public Rect worldBound => new Rect(0, 0, resolvedStyle.width, resolvedStyle.height);
        public Rect layout => worldBound;
        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        public enum MeasureMode { Undefined, Exactly, AtMost }
        public Rect contentRect => worldBound;
        public bool enabledSelf => _enabled;
        public bool enabledInHierarchy => _enabled && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => _enabled = value;

        // Tree
        public int childCount => contentContainer._children.Count;
        public VisualElement this[int i] => contentContainer._children[i];
        public VisualElement ElementAt(int i) => this[i];
        public int IndexOf(VisualElement e) => contentContainer._children.IndexOf(e);
        public IEnumerable<VisualElement> Children() => contentContainer._children.ToArray();
        public void Add(VisualElement e) => Insert(childCount, e);
        public void Insert(int index, VisualElement e)
        {
            var host = contentContainer;
            if (e == null) return;
            bool wasAttached = e.panel != null;
            if (e.parent != null) e.parent._children.Remove(e);
            if (index > host._children.Count) index = host._children.Count;
            host._children.Insert(index, e);
            e.parent = host;
            if (!wasAttached && e.panel != null) e.Broadcast<AttachToPanelEvent>();
        }
        public void Remove(VisualElement e)
        {
            var host = contentContainer;
            if (e == null || !host._children.Contains(e)) throw new ArgumentException("The element is not a child of this element");
            bool attached = e.panel != null;
            host._children.Remove(e);
            e.parent = null;
            if (attached) e.Broadcast<DetachFromPanelEvent>();
        }
        public void RemoveAt(int i) => Remove(this[i]);
        public void RemoveFromHierarchy() { if (parent != null) parent.Remove(this); }
        public void Clear() { foreach (var c in contentContainer._children.ToArray()) contentContainer.Remove(c); }
        public void BringToFront() { if (parent != null) { parent._children.Remove(this); parent._children.Add(this); } }
        public void SendToBack() { if (parent != null) { parent._children.Remove(this); parent._children.Insert(0, this); } }
        public void PlaceBehind(VisualElement sibling) { if (parent != null) { parent._children.Remove(this); parent._children.Insert(parent._children.IndexOf(sibling), this); } }
        public void PlaceInFront(VisualElement sibling) { if (parent != null) { parent._children.Remove(this); parent._children.Insert(parent._children.IndexOf(sibling) + 1, this); } }
        public void Sort(Comparison<VisualElement> comparison) => contentContainer._children.Sort(comparison);
        public bool Contains(VisualElement e) { for (var p = e; p != null; p = p.parent) if (p == this) return true; return false; }
        internal void AddDirect(VisualElement e) { _children.Add(e); e.parent = this; }
        internal IEnumerable<VisualElement> Self() { yield return this; foreach (var c in _children.ToArray()) foreach (var d in c.Self()) yield return d; }

        // Classes
        public void AddToClassList(string c) { if (!string.IsNullOrEmpty(c) && !_classes.Contains(c)) _classes.Add(c); }
        public void RemoveFromClassList(string c) => _classes.Remove(c);
        public void ClearClassList() => _classes.Clear();
        public bool ClassListContains(string c) => _classes.Contains(c);
        public void EnableInClassList(string c, bool enable) { if (enable) AddToClassList(c); else RemoveFromClassList(c); }
        public void ToggleInClassList(string c) => EnableInClassList(c, !ClassListContains(c));
        public IEnumerable<string> GetClasses() => _classes.ToArray();

        // Events
        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown trickle = TrickleDown.NoTrickleDown) where T : EventBase
        {
            // Registering the same callback twice adds it twice, so it runs twice for each event,
            // while Unity keeps one registration; the trickle argument is ignored.
            if (!_callbacks.TryGetValue(typeof(T), out var l)) _callbacks[typeof(T)] = l = new List<Delegate>();
            l.Add(callback);
        }
        public void UnregisterCallback<T>(EventCallback<T> callback, TrickleDown trickle = TrickleDown.NoTrickleDown) where T : EventBase
        {
            if (_callbacks.TryGetValue(typeof(T), out var l)) l.Remove(callback);
        }
        /// <summary>Delivers an event to this element's callbacks.</summary>
        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            if (_callbacks.TryGetValue(e.GetType(), out var l))
                foreach (var d in l.ToArray()) d.DynamicInvoke(e);
        }
        void Broadcast<T>() where T : EventBase, new() { foreach (var d in Self().ToList()) d.SendEvent(new T { target = d }); }

        /// <summary>
        /// Focuses any element on a panel, even one that is not focusable, disabled or hidden,
        /// while Unity's Focus does nothing for an element that cannot take focus.
        /// </summary>
        public void Focus() { if (panel != null) ((Panel)panel).focusController.focusedElement = this; }
        public void Blur() { if (panel?.focusController.focusedElement == this) ((Panel)panel).focusController.focusedElement = null; }
        public FocusController focusController => panel?.focusController;
        public void MarkDirtyRepaint() { }
    }

    public sealed class ITransform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 scale { get; set; } = Vector3.one;
    }

    public sealed class MeshGenerationContext
    {
        public VisualElement visualElement { get; internal set; }
        public Painter2D painter2D { get; } = new Painter2D();
    }
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    /// <summary>Keeps the last path settings; draws nothing.</summary>
    public sealed class Painter2D
    {
        public Color strokeColor { get; set; }
        public Color fillColor { get; set; }
        public float lineWidth { get; set; }
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 p) { }
        public void LineTo(Vector2 p) { }
        public void Arc(Vector2 c, float r, Angle a0, Angle a1, ArcDirection d = ArcDirection.Clockwise) { }
        public void Stroke() { }
        public void Fill() { }
    }

    public static class UQueryExtensions
    {
        static IEnumerable<T> Find<T>(VisualElement root, string name, string[] classes) where T : VisualElement =>
            root.Self().OfType<T>().Where(e => (name == null || e.name == name) && (classes == null || classes.All(e.ClassListContains)));
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => Find<T>(e, name, classes?.Length > 0 ? classes : null).FirstOrDefault();
        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => e.Q<VisualElement>(name, classes);
        public static VisualElement Q(this VisualElement e, string name, string className) => e.Q<VisualElement>(name, className == null ? null : new[] { className });
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => new UQueryBuilder<T>(Find<T>(e, name, classes?.Length > 0 ? classes : null));
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes);
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className == null ? null : new[] { className });
    }
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly IEnumerable<T> _items;
        internal UQueryBuilder(IEnumerable<T> items) { _items = items; }
        public List<T> ToList() => _items.ToList();
        public void ToList(List<T> results) { results.Clear(); results.AddRange(_items); }
        public T First() => _items.FirstOrDefault();
        public void ForEach(Action<T> a) { foreach (var i in _items.ToList()) a(i); }
        public UQueryBuilder<T> Class(string c) => new UQueryBuilder<T>(_items.Where(e => e.ClassListContains(c)));
        public UQueryBuilder<T> Name(string n) => new UQueryBuilder<T>(_items.Where(e => e.name == n));
        public UQueryBuilder<T> Build() => this;
    }

    public static class NotifyValueChangingExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement e)) return false;
            e.RegisterCallback(callback);
            return true;
        }
        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement e)) return false;
            e.UnregisterCallback(callback);
            return true;
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
        public bool enableRichText { get; set; } = true;
        // No text engine: a line of the resolved font size, with glyphs a little over half as wide as tall.
        public Vector2 MeasureTextSize(string s, float width, MeasureMode wm, float height, MeasureMode hm)
        {
            float size = resolvedStyle.fontSize;
            return new Vector2((s ?? "").Length * size * 0.55f, size * 1.2f);
        }
    }
    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }
    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
        public Color tintColor { get; set; } = Color.white;
        public Rect uv { get; set; } = new Rect(0, 0, 1, 1);
    }

    public class Clickable
    {
        internal Action Handler;
        public event Action clicked { add => Handler += value; remove => Handler -= value; }
    }
    public class Button : TextElement
    {
        public Clickable clickable { get; set; } = new Clickable();
        public event Action clicked { add => clickable.Handler += value; remove => clickable.Handler -= value; }
        public Button() { }
        public Button(Action clickEvent) { clickable.Handler += clickEvent; }
        /// <summary>Clicks the button as a pointer would, when it is enabled.</summary>
        public void Click()
        {
            if (!enabledInHierarchy) return;
            SendEvent(new ClickEvent());
            clickable.Handler?.Invoke();
        }
    }

    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        T _value;
        public string label { get; set; }
        public virtual T value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                var old = _value;
                SetValueWithoutNotify(value);
                // Sends the change event even when the field is on no panel, while Unity only sets
                // the value in that case.
                SendEvent(new ChangeEvent<T> { previousValue = old, newValue = _value });
            }
        }
        public virtual void SetValueWithoutNotify(T v) => _value = v;
        public override string ToString() => (label ?? name) + ": " + value;
        protected BaseField() { }
        protected BaseField(string label) { this.label = label; }
    }
    public class TextField : BaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { SetValueWithoutNotify(""); }
        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(label)
        { this.maxLength = maxLength; this.multiline = multiline; this.isPasswordField = isPasswordField; }
        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public bool isPasswordField { get; set; }
        public bool isReadOnly { get; set; }
        public bool isDelayed { get; set; }
        public TextEdition textEdition { get; } = new TextEdition();
        public string text => value;
        public override void SetValueWithoutNotify(string v)
        {
            v ??= "";
            base.SetValueWithoutNotify(maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v);
        }
        // What the field shows: a password field masks its text.
        internal string Shows(string v) => (label ?? name) + ": " + (isPasswordField ? new string('*', v.Length) : v);
        public override string ToString() => Shows(value);
    }
    public class TextEdition { public string placeholder { get; set; } }
    public class Toggle : BaseField<bool>
    {
        public Toggle() { }
        public Toggle(string label) : base(label) { }
        public string text { get; set; }
    }
    public abstract class BaseSlider<T> : BaseField<T> where T : IComparable<T>
    {
        public T lowValue { get; set; }
        public T highValue { get; set; }
        public bool showInputField { get; set; }
        protected BaseSlider(string label, T low, T high) : base(label) { lowValue = low; highValue = high; }
        public override void SetValueWithoutNotify(T v) =>
            base.SetValueWithoutNotify(v.CompareTo(lowValue) < 0 ? lowValue : v.CompareTo(highValue) > 0 && highValue.CompareTo(lowValue) > 0 ? highValue : v);
    }
    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null, 0f, 10f) { }
        public Slider(string label, float start = 0f, float end = 10f) : base(label, start, end) { }
        public Slider(float start, float end) : this(null, start, end) { }
    }
    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null, 0, 10) { }
        public SliderInt(string label, int start = 0, int end = 10) : base(label, start, end) { }
        public SliderInt(int start, int end) : this(null, start, end) { }
    }
    public class DropdownField : BaseField<string>
    {
        public List<string> choices { get; set; } = new List<string>();
        public DropdownField() { }
        public DropdownField(string label) : base(label) { }
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
        {
            this.choices = choices;
            if (defaultIndex >= 0 && defaultIndex < choices.Count) SetValueWithoutNotify(choices[defaultIndex]);
        }
        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null,
            Func<string, string> formatListItemCallback = null) : this(null, choices, defaultIndex, formatSelectedValueCallback, formatListItemCallback) { }
        public DropdownField(string label, List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback,
            Func<string, string> formatListItemCallback) : this(label, choices, defaultIndex)
        { this.formatSelectedValueCallback = formatSelectedValueCallback; this.formatListItemCallback = formatListItemCallback; }
        public Func<string, string> formatSelectedValueCallback { get; set; }
        public Func<string, string> formatListItemCallback { get; set; }
        public int index { get => choices?.IndexOf(value) ?? -1; set => this.value = value >= 0 && value < choices.Count ? choices[value] : null; }
    }
    public class ScrollView : VisualElement
    {
        readonly VisualElement _content = new VisualElement { name = "unity-content-container" };
        public ScrollViewMode mode { get; set; }
        public Vector2 scrollOffset { get; set; }
        public override VisualElement contentContainer => _content;
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode mode)
        {
            this.mode = mode;
            AddDirect(_content);
        }
        /// <summary>
        /// Does nothing and leaves scrollOffset as it is, while Unity scrolls so that the element
        /// comes into view.
        /// </summary>
        public void ScrollTo(VisualElement e) { }
    }

    public class StyleSheet : ScriptableObject { }
    public class ThemeStyleSheet : StyleSheet { }
    public class PanelTextSettings : TextSettings { public List<UnityEngine.TextCore.Text.TextAsset> emojiFallbackTextAssets { get; set; } = new List<UnityEngine.TextCore.Text.TextAsset>(); }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public PanelTextSettings textSettings { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public Vector2Int referenceResolution { get; set; }
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public float scale { get; set; } = 1f;
        public float sortingOrder { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; }
    }

    public class UIDocument : MonoBehaviour
    {
        VisualElement _root;
        public PanelSettings panelSettings { get; set; }
        public float sortingOrder { get; set; }
        /// <summary>The document's root, on its own panel while the document is enabled.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                // The root gets its own panel on first read, whether or not panelSettings is set
                // or the document is enabled, while Unity attaches the root through the panel of
                // its panelSettings.
                if (_root == null) { _root = new VisualElement { name = gameObject.name + "-container" }; _root.OwnPanel = new Panel { visualTree = _root }; }
                return _root;
            }
        }

        // Keyboard navigation as a runtime panel has it, logged since nothing is drawn: Tab (Shift+Tab
        // back) moves the focus over the shown, enabled controls that take input, and a hidden
        // control loses it. A focused text field takes typed characters and Backspace; a delayed one
        // sets its value on Enter or when the focus leaves it. Enter clicks a button or flips a
        // toggle; Left/Right step a slider or move a dropdown to the previous or next choice.
        TextField _editing;
        string _edit;
        void Update()
        {
            var kb = InputSystem.Keyboard.current;
            if (kb == null || _root == null) return;
            var focus = ((Panel)_root.panel).focusController;
            var f = focus.focusedElement as VisualElement;
            if (f != null && !Shown(f)) { f.Blur(); f = null; }
            bool tab = kb[InputSystem.Key.Tab].wasPressedThisFrame, enter = kb[InputSystem.Key.Enter].wasPressedThisFrame;
            if (f is TextField t)
            {
                if (t != _editing) { _editing = t; _edit = t.value; }
                string was = _edit;
                if (kb[InputSystem.Key.Backspace].wasPressedThisFrame && _edit.Length > 0) _edit = _edit.Substring(0, _edit.Length - 1);
                _edit += kb.Typed;
                if (t.maxLength >= 0 && _edit.Length > t.maxLength) _edit = _edit.Substring(0, t.maxLength);
                if (_edit != was) Debug.Log("[UI] " + t.Shows(_edit));
                if (!t.isDelayed || tab || enter) { t.value = _edit; _edit = t.value; }
            }
            else _editing = null;
            if (tab)
            {
                var all = _root.Self().Where(e => (e is Button || e is TextField || e is Toggle || e is Slider || e is SliderInt || e is DropdownField)
                    && e.enabledInHierarchy && Shown(e)).ToList();
                if (all.Count == 0) return;
                int i = all.IndexOf(f);
                if (i < 0) i = kb.shiftKey.isPressed ? 0 : all.Count - 1;
                var next = all[(i + (kb.shiftKey.isPressed ? all.Count - 1 : 1)) % all.Count];
                next.Focus();
                Debug.Log("[UI] focus: " + Describe(next));
                return;
            }
            int step = kb[InputSystem.Key.RightArrow].wasPressedThisFrame ? 1 : kb[InputSystem.Key.LeftArrow].wasPressedThisFrame ? -1 : 0;
            if (enter && f is Button b) { b.Click(); return; }
            if (enter && f is Toggle g) g.value = !g.value;
            else if (step != 0 && f is Slider s) s.value += step * (s.highValue - s.lowValue) / 10f;
            else if (step != 0 && f is SliderInt n) n.value += step;
            else if (step != 0 && f is DropdownField d && d.choices.Count > 0) d.index = Math.Clamp(d.index + step, 0, d.choices.Count - 1);
            else return;
            Debug.Log("[UI] " + Describe(f));
        }

        static string Describe(VisualElement e) => e is Button b ? (b.text.Length > 0 ? b.text : b.name) : e.ToString();

        static bool Shown(VisualElement e)
        {
            for (; e != null; e = e.parent) if (e.style.display == DisplayStyle.None) return false;
            return true;
        }
    }
}
