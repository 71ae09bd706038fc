// Stand-in for the Unity engine (UnityEngine.dll). Unity cannot be had here, so this file gives the
// members that the plugin and the example host call, doing their plain work: objects with Unity's
// null rule, components and behaviours with Awake/Start/Update/OnGUI, a frame step (EngineHost),
// keyboard and mouse input, raycasts and box overlaps against axis-aligned box colliders, a pinhole
// camera and an IMGUI that records what each Repaint draws. It renders nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name;
        public virtual string name { get { return _name; } set { _name = value; } }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        /// <summary>Destroys at once: a destroyed object compares equal to null from then on.</summary>
        public static void Destroy(Object o)
        {
            // Unity delays the actual destruction until after the current Update loop; here the
            // children, the components and the object are gone before Destroy returns, so later
            // code in the same frame already sees them as null.
            if (IsNull(o)) return;
            if (o is GameObject go)
            {
                foreach (Transform child in EngineHost.Objects.Where(g => g.transform.parent == go.transform).Select(g => g.transform).ToList())
                    Destroy(child.gameObject);
                foreach (Component c in go.components) c.destroyed = true;
                EngineHost.Objects.Remove(go);
            }
            else if (o is Component comp) comp.gameObject.components.Remove(comp);
            o.destroyed = true;
        }

        /// <summary>
        /// Only components on active objects are searched, so asking for GameObject, Material or
        /// another non-component type finds nothing here, whereas Unity also returns such loaded
        /// objects.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            return EngineHost.Objects.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components).Where(type.IsInstanceOfType).Cast<Object>().ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
        public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject gameObject { get { return this; } }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineHost.Objects.Add(this);
        }

        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy { get { return _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value) { _active = value; }

        /// <summary>Adds the component and runs its Awake, as Unity does for an active object.</summary>
        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            // Awake runs here even when the object is inactive, and OnEnable is never called;
            // Unity delays Awake until the object becomes active and calls OnEnable right after
            // it.
            if (c is MonoBehaviour mb) { EngineHost.Behaviours.Add(mb); EngineHost.Call(mb, "Awake"); }
            return c;
        }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Transform parent;
        /// <summary>The direction a camera on this object looks along.</summary>
        public Vector3 forward = new Vector3(0f, 0f, 1f);
        /// <summary>
        /// Unlike Unity, a parent's rotation and scale are not applied, so the world position is
        /// just the sum of the local positions up the chain; forward is likewise a plain field, not
        /// derived from a rotation as in Unity.
        /// </summary>
        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }
        public Transform root { get { return parent == null ? this : parent.root; } }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { internal bool started; }

    public class Collider : Component
    {
        public bool enabled = true;
        internal virtual bool Bounds(out Vector3 min, out Vector3 max) { min = max = Vector3.zero; return false; }
    }

    /// <summary>An axis-aligned box around the object's position (rotation and scale are not modelled).</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        internal override bool Bounds(out Vector3 min, out Vector3 max)
        {
            Vector3 c = transform.position + center;
            min = c - size * 0.5f; max = c + size * 0.5f;
            return true;
        }
        /// <summary>The outward normal of the face nearest to p.</summary>
        internal Vector3 FaceNormalAt(Vector3 p)
        {
            Bounds(out Vector3 min, out Vector3 max);
            Vector3 best = Vector3.up; float bestD = float.MaxValue;
            for (int a = 0; a < 3; a++)
            {
                float dMin = Mathf.Abs(p[a] - min[a]), dMax = Mathf.Abs(p[a] - max[a]);
                Vector3 n = Vector3.zero;
                if (dMin < bestD) { bestD = dMin; n[a] = -1f; best = n; }
                n = Vector3.zero;
                if (dMax < bestD) { bestD = dMax; n[a] = 1f; best = n; }
            }
            return best;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] _materials = new Material[0];
        /// <summary>Returns a copy, as Unity does; assign the array to change it.</summary>
        public Material[] sharedMaterials { get { return (Material[])_materials.Clone(); } set { _materials = (Material[])value.Clone(); } }
    }

    public class Material : Object { public Material(string name) { this.name = name; } }
    public class Texture : Object { }
    /// <summary>Nothing is rendered, so the pixels are not kept.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }
    public class Font : Object
    {
        /// <summary>No OS fonts are read: the first name is taken, as if it were installed.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) { return new Font { name = fontnames[0] + " " + size }; }
    }
    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object { return (T)GetBuiltinResource(typeof(T), path); }
        /// <summary>
        /// A new object named after the path is made on every call, whereas Unity hands back its
        /// one built-in asset for that path.
        /// </summary>
        public static Object GetBuiltinResource(Type type, string path) { Object o = (Object)Activator.CreateInstance(type); o.name = path; return o; }
    }
    /// <summary>
    /// interactable starts false here, while Unity's CanvasGroup starts with it true.
    /// </summary>
    public class CanvasGroup : Component { public bool interactable; }

    /// <summary>
    /// Camera.main here is the first enabled camera found, while Unity takes the enabled camera
    /// tagged MainCamera; Basis builds right from world up, so the camera's roll about its view
    /// axis is not modelled, unlike Unity's rotation-based view.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main { get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled); } }

        private void Basis(out Vector3 f, out Vector3 r, out Vector3 u, out float focal)
        {
            f = transform.forward.normalized;
            r = Vector3.Cross(Vector3.up, f);
            if (r.magnitude < 1e-4f) r = Vector3.Cross(new Vector3(0f, 0f, 1f), f);
            r = r.normalized;
            u = Vector3.Cross(f, r);
            focal = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        }
        /// <summary>Pixels from the bottom-left corner; z is the depth along the view (negative behind).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Basis(out Vector3 f, out Vector3 r, out Vector3 u, out float focal);
            Vector3 d = position - transform.position;
            float z = Vector3.Dot(d, f);
            return new Vector3(Screen.width * 0.5f + Vector3.Dot(d, r) / z * focal, Screen.height * 0.5f + Vector3.Dot(d, u) / z * focal, z);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Basis(out Vector3 f, out Vector3 r, out Vector3 u, out float focal);
            return new Ray(transform.position, f + r * ((pos.x - Screen.width * 0.5f) / focal) + u * ((pos.y - Screen.height * 0.5f) / focal));
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed sizes, where Unity reports the real window or display size.
        /// </summary>
        public static int width { get { return 1280; } }
        public static int height { get { return 720; } }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum IMECompositionMode { Auto, On, Off }

    public static class Input
    {
        internal static HashSet<KeyCode> held = new HashSet<KeyCode>(), previous = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return held.Contains(key) && !previous.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return !held.Contains(key) && previous.Contains(key); }
        /// <summary>Pixels from the bottom-left corner.</summary>
        public static Vector3 mousePosition { get; internal set; }
        public static IMECompositionMode imeCompositionMode { get; set; }
    }

    /// <summary>
    /// The host's side of the engine: the live objects, the frame step and the input a frame
    /// applies. Unity runs this loop itself; here the host calls Step.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<KeyCode> _wanted = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, char> _chars = new Dictionary<KeyCode, char>();
        private static Vector2 _pointer;
        private static readonly Dictionary<string, MethodInfo> _methods = new Dictionary<string, MethodInfo>();

        /// <summary>What the last Repaint pass drew, in drawing order.</summary>
        public static readonly List<GUIDraw> Drawn = new List<GUIDraw>();

        /// <summary>Holds or releases a key or mouse button from the next frame on; character is what a key-down types.</summary>
        public static void SetKey(KeyCode key, bool down, char character = '\0')
        {
            if (down) { _wanted.Add(key); _chars[key] = character; } else _wanted.Remove(key);
        }
        /// <summary>The pointer in GUI coordinates (top-left origin) from the next frame on.</summary>
        public static void SetPointer(Vector2 gui) { _pointer = gui; }

        internal static void Call(MonoBehaviour mb, string method)
        {
            string key = mb.GetType().FullName + "." + method;
            if (!_methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = mb.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("Exception in " + key + ": " + e.InnerException); }
        }

        private static bool Live(MonoBehaviour b) { return b && b.enabled && b.gameObject.activeInHierarchy; }

        /// <summary>
        /// One frame: advances time, applies the input, runs Start once then Update on every live
        /// behaviour, then OnGUI for Layout, each input event and Repaint.
        /// </summary>
        public static void Step(float dt)
        {
            // Of the script messages, only Awake, Start, Update and OnGUI are ever invoked;
            // FixedUpdate, LateUpdate, OnEnable, OnDisable and OnDestroy never run here, unlike
            // Unity.
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt;
            Input.previous = Input.held;
            Input.held = new HashSet<KeyCode>(_wanted);
            Input.mousePosition = new Vector3(_pointer.x, Screen.height - _pointer.y, 0f);
            List<MonoBehaviour> live = Behaviours.Where(Live).ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.started)) { b.started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in live) if (Live(b)) Call(b, "Update");
            Behaviours.RemoveAll(b => !b);

            // Only one Layout pass opens the frame, while Unity sends a Layout event before each
            // other event; MouseUp and KeyUp are never raised, and Mouse0 and Mouse1 both become a
            // plain MouseDown.
            var events = new List<Event> { new Event { type = EventType.Layout } };
            foreach (KeyCode k in Input.held.Where(Input.GetKeyDown).OrderBy(k => k))
            {
                if (k == KeyCode.Mouse0 || k == KeyCode.Mouse1) events.Add(new Event { type = EventType.MouseDown });
                else events.Add(new Event { type = EventType.KeyDown, keyCode = k, character = _chars[k] });
            }
            events.Add(new Event { type = EventType.Repaint });
            foreach (Event e in events)
            {
                e.mousePosition = _pointer;
                if (e.type == EventType.Repaint) Drawn.Clear();
                Event.current = e;
                bool mouseDown = e.type == EventType.MouseDown;
                GUI.fieldClicked = false;
                foreach (MonoBehaviour b in Behaviours.Where(Live).ToList())
                {
                    GUI.color = Color.white; GUI.enabled = true; GUI.rotation = 0f;
                    Call(b, "OnGUI");
                }
                // A click that no text field took moves the keyboard focus away, as in Unity.
                if (mouseDown && !GUI.fieldClicked) GUI.focused = "";
                Event.current = null;
            }
        }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current;
        public EventType type;
        public Vector2 mousePosition;
        public KeyCode keyCode;
        public char character;
        public void Use() { type = EventType.Used; }
    }

    /// <summary>One drawing of a Repaint pass, for the host to print.</summary>
    public class GUIDraw
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public Color Color;
        public bool Enabled;
        /// <summary>Degrees the GUI was turned about its pivot when this was drawn.</summary>
        public float Rotation;
    }

    public class GUIStyleState { public Color textColor = Color.white; }
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public class GUIContent { public string text; public GUIContent(string text) { this.text = text; } }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public float fixedHeight;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            fixedHeight = other.fixedHeight; normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        private int Size { get { return fontSize > 0 ? fontSize : 13; } }
        /// <summary>Measured from the text: a CJK character is a full em wide, any other 0.55 em; a line is 1.25 em high.</summary>
        private float LineWidth(string line) { return line.Sum(c => c >= '\u2e80' ? Size : Size * 0.55f); }
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            return new Vector2(lines.Max(LineWidth) + padding.left + padding.right, lines.Length * Size * 1.25f + padding.top + padding.bottom);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            float inner = Math.Max(1f, width - padding.left - padding.right);
            int lines = (content.text ?? "").Split('\n').Sum(l => wordWrap ? Math.Max(1, (int)Math.Ceiling(LineWidth(l) / inner)) : 1);
            return lines * Size * 1.25f + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;
        public static GUISkin skin { get; } = new GUISkin();
        internal static float rotation;
        internal static string focused = "", nextName = "";
        internal static bool fieldClicked;

        private static void Record(string kind, Rect rect, string text, Color tint)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            EngineHost.Drawn.Add(new GUIDraw { Kind = kind, Rect = rect, Text = text, Color = tint, Enabled = enabled, Rotation = rotation });
        }
        private static Color Tint(GUIStyle style)
        {
            Color t = style == null ? Color.white : style.normal.textColor;
            return new Color(color.r * t.r, color.g * t.g, color.b * t.b, color.a * t.a);
        }
        private static bool Clicked(Rect rect)
        {
            Event e = Event.current;
            if (!enabled || e == null || e.type != EventType.MouseDown || !rect.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void Label(Rect position, string text, GUIStyle style) { Record("label", position, text, Tint(style)); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record("label", position, content.text, Tint(style)); }
        public static void DrawTexture(Rect position, Texture image) { Record("texture", position, null, color); }
        /// <summary>
        /// Returns true on the MouseDown inside the rect, whereas Unity's GUI.Button reports the
        /// click when the button is released over it.
        /// </summary>
        public static bool Button(Rect position, string text) { Record("button", position, text, color); return Clicked(position); }
        public static void SetNextControlName(string name) { nextName = name; }
        public static string GetNameOfFocusedControl() { return focused; }

        /// <summary>
        /// A click inside gives the field the focus of the name set just before it; while focused it
        /// takes the characters of unused key presses, and Backspace removes the last one.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            // There is no caret or selection: characters are only appended at the end and
            // Backspace only trims the end, unlike Unity's text field editing.
            string name = nextName; nextName = "";
            text = text ?? "";
            if (Clicked(position)) { focused = name; fieldClicked = true; }
            Event e = Event.current;
            if (enabled && name.Length > 0 && focused == name && e != null && e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character >= ' ' && e.character != (char)127) { if (text.Length < maxLength) text += e.character; e.Use(); }
            }
            Record("field", position, text, Tint(style));
            return text;
        }
    }

    public static class GUIUtility
    {
        /// <summary>Turns the GUI by angle degrees; the draws record the sum (the pivot is not kept).</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { GUI.rotation += angle; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }

        /// <summary>Unity's built-in layer names; a level names the others it uses.</summary>
        public static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? Names[layer] : ""; }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders(int layerMask)
        {
            return EngineHost.Objects.Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled);
        }

        /// <summary>Every box the ray enters within maxDistance (a ray that starts inside a box does not hit it).</summary>
        private static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            Vector3 d = direction.normalized;
            foreach (Collider c in Colliders(layerMask))
            {
                if (!c.Bounds(out Vector3 min, out Vector3 max)) continue;
                float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
                Vector3 normal = Vector3.zero;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    if (Math.Abs(d[a]) < 1e-9f) { miss = origin[a] < min[a] || origin[a] > max[a]; continue; }
                    float t1 = (min[a] - origin[a]) / d[a], t2 = (max[a] - origin[a]) / d[a];
                    float sign = -1f;
                    if (t1 > t2) { float s = t1; t1 = t2; t2 = s; sign = 1f; }
                    if (t1 > tNear) { tNear = t1; normal = Vector3.zero; normal[a] = sign; }
                    tFar = Math.Min(tFar, t2);
                    miss = tNear > tFar;
                }
                if (miss || tNear < 0f || tNear > maxDistance) continue;
                yield return new RaycastHit { point = origin + d * tNear, normal = normal, distance = tNear, collider = c };
            }
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = Hits(ray.origin, ray.direction, maxDistance, layerMask).OrderBy(h => h.distance).ToList();
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        /// <summary>Fills results with up to its length of hits, in no particular order.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is ignored, since no trigger colliders are modelled; Unity
            // uses it to include or skip triggers.
            int n = 0;
            foreach (RaycastHit h in Hits(origin, direction, maxDistance, layerMask))
            {
                if (n == results.Length) break;
                results[n++] = h;
            }
            return n;
        }

        /// <summary>The colliders whose boxes touch the box around center (the orientation is not modelled).</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            int n = 0;
            foreach (Collider c in Colliders(mask))
            {
                if (n == results.Length || !c.Bounds(out Vector3 min, out Vector3 max)) continue;
                bool touch = true;
                for (int a = 0; a < 3; a++) touch &= center[a] - halfExtents[a] <= max[a] && center[a] + halfExtents[a] >= min[a];
                if (touch) results[n++] = c;
            }
            return n;
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public const float Deg2Rad = 0.017453292f;
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
        public void Normalize() { float m = magnitude; if (m > 1e-5f) { x /= m; y /= m; } else { x = y = 0f; } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
        public float this[int i]
        {
            get { return i == 0 ? x : i == 1 ? y : z; }
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static float Angle(Vector3 from, Vector3 to)
        {
            float m = from.magnitude * to.magnitude;
            return m < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / m, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public string ToString(string format)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, ci) + ", " + y.ToString(format, ci) + ", " + z.ToString(format, ci) + ")";
        }
        public override string ToString() { return ToString("F2"); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }
        /// <summary>Rotates the vector by the quaternion.</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public bool Contains(Vector2 point) { return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax; }
    }

    public enum SystemLanguage { Chinese = 6, English = 10, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 43 }

    public static class Application
    {
        /// <summary>Read from the process's UI culture.</summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                // Chinese in any script gives ChineseSimplified, and every language other than
                // Chinese and English gives Unknown, whereas Unity reports many more languages.
                string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                return lang == "zh" ? SystemLanguage.ChineseSimplified : lang == "en" ? SystemLanguage.English : SystemLanguage.Unknown;
            }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }

    public static class SceneManager
    {
        private static string _active = "";
        /// <summary>Only records the name: the host builds the scene's objects itself.</summary>
        public static void LoadScene(string sceneName) { _active = sceneName; }
        public static Scene GetActiveScene() { return new Scene { name = _active }; }
    }
}
