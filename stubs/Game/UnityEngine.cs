// Stand-in for UnityEngine (with its AI, Rendering, SceneManagement and Events parts): plain managed objects that keep what they are given, for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        string _name;
        internal bool _destroyed;
        public virtual string name { get => _name; set => _name = value; }

        static bool Alive(Object o) => !(o is null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Places the copy at the root using the original's local position and rotation as world
        /// values, whereas Unity keeps the original's world position and rotation when no parent is
        /// given.
        /// </summary>
        public static GameObject Instantiate(GameObject original) => Instantiate(original, null);

        /// <summary>Copies the object's tree: references inside the tree point at the copies, the rest stay.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var gos = original.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            foreach (var go in gos)
            {
                var c = (GameObject)go.MemberwiseClone();
                c.NewPointer();
                map[go] = c;
                foreach (var comp in go._components)
                {
                    var cc = (Component)comp.MemberwiseClone();
                    cc.NewPointer();
                    map[comp] = cc;
                }
            }
            Func<object, object> Map = x => x != null && map.TryGetValue(x, out var y) ? y : x;
            foreach (var go in gos)
            {
                var c = (GameObject)map[go];
                c._components = go._components.Select(x => (Component)map[x]).ToList();
                c._transform = (Transform)map[go._transform];
                GameObject.All.Add(c);
                foreach (var comp in c._components)
                {
                    if (comp is Transform t) t._children = t._children.Select(x => (Transform)map[x]).ToList();
                    for (var type = comp.GetType(); type != typeof(Il2CppSystem.Object); type = type.BaseType)
                        foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            var v = f.GetValue(comp);
                            if (v is Object) f.SetValue(comp, Map(v));
                            else if (v is ICopyable cp) f.SetValue(comp, cp.CopyWith(Map));
                            else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                            {
                                var na = (Array)a.Clone();
                                for (int i = 0; i < na.Length; i++) na.SetValue(Map(na.GetValue(i)), i);
                                f.SetValue(comp, na);
                            }
                        }
                }
            }
            var root = (GameObject)map[original];
            root.name = original.name + "(Clone)";
            root._transform._parent = null;
            root._scene = SceneManager.GetActiveScene();
            root._transform.SetParent(parent, false);
            return root;
        }

        /// <summary>
        /// Destroys at once, whereas Unity defers Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        /// <summary>
        /// No OnDisable or OnDestroy is called, unlike Unity. A Transform falls to the last branch
        /// and is only flagged while staying in its object, whereas Unity refuses to destroy a
        /// Transform and logs an error.
        /// </summary>
        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go)
            {
                go._transform.SetParent(null, false);
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                {
                    GameObject.All.Remove(t.gameObject);
                    t.gameObject._destroyed = true;
                    foreach (var c in t.gameObject._components) c._destroyed = true;
                }
            }
            else if (o is Component c && !(c is Transform))
            {
                c.gameObject._components.Remove(c);
                c._destroyed = true;
            }
            else o._destroyed = true;
        }

        /// <summary>
        /// Detaches a child object and moves it, whereas Unity applies DontDestroyOnLoad only to
        /// root objects and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            go._transform.SetParent(null, true);
            go._scene = SceneManager.DontDestroyOnLoadScene;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy && g.scene.isLoaded)
                .SelectMany(g => g._components.OfType<Object>().Prepend(g)).OfType<T>().ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal Scene _scene;
        bool _active = true;
        public bool isStatic;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _scene = SceneManager.GetActiveScene();
            _transform = new Transform { _go = this };
            _components.Add(_transform);
            All.Add(this);
        }

        public Transform transform => _transform;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag, whereas Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        public Scene scene => _transform._parent == null ? _scene : _transform._parent.gameObject.scene;

        /// <summary>
        /// Awake runs even on an inactive object, whereas Unity waits until the object is active;
        /// OnEnable and Start are never called here, unlike Unity.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var c = Activator.CreateInstance<T>();
            c._go = this;
            if (c is Transform t)
            {
                var old = _transform;
                t._parent = old._parent;
                t._children = old._children;
                t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
                if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = t;
                foreach (var ch in t._children) ch._parent = t;
                _components[0] = _transform = t;
            }
            else _components.Add(c);
            if (c is MonoBehaviour mb) mb.Awake();
            return c;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Searches inactive parents too, whereas Unity's call without arguments returns only
        /// components on active objects.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = _transform; t != null; t = t._parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                found.AddRange(g._components.OfType<T>());
                foreach (var ch in g._transform._children) Walk(ch.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>A unit shape: a 1 m mesh box with a renderer and a box collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }
        public T GetComponent<T>() where T : class => _go.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => _go.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() where T : class => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => _go.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        protected internal virtual void Awake() { }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(localRotation) * ((_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public bool IsChildOf(Transform t)
        {
            for (var c = this; c != null; c = c._parent) if (c == t) return true;
            return false;
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            var scene = gameObject.scene;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (p == null) gameObject._scene = scene;
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        /// <summary>The world box around a local box of this transform.</summary>
        internal Bounds World(Bounds local)
        {
            var b = new Bounds(TransformPoint(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
            return b;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public class Renderer : Component
    {
        bool _set;
        Bounds _bounds;
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Rendering.LightProbeUsage lightProbeUsage = Rendering.LightProbeUsage.BlendProbes;

        public Bounds bounds
        {
            get
            {
                if (_set) return _bounds;
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? transform.World(mesh.bounds) : new Bounds(transform.position, Vector3.zero);
            }
            set { _bounds = value; _set = true; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        /// <summary>
        /// The arrays are handed out and kept as they are, whereas Unity's getters return copies.
        /// Unlike Unity, assigning triangles does not recalculate bounds here; only
        /// RecalculateBounds or a direct set changes them.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Bounds bounds;

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                var f = Vector3.Cross(b - a, c - a);
                n[triangles[i]] += f; n[triangles[i + 1]] += f; n[triangles[i + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => transform.World(new Bounds(center, size));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public override Bounds bounds => sharedMesh != null ? transform.World(sharedMesh.bounds) : base.bounds;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type;
        public float range, intensity;
        public Color color;
        public LightShadows shadows;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public class LODGroup : Behaviour
    {
        LOD[] _lods = new LOD[0];
        /// <summary>
        /// Returns the stored array itself, whereas Unity returns a new copy.
        /// </summary>
        public LOD[] GetLODs() => _lods;
        public void SetLODs(LOD[] lods) => _lods = lods;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Makes a shader for any name, whereas Unity returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        /// <summary>
        /// Kept apart from the colour table, so GetColor("_Color") does not see it, whereas in
        /// Unity color and the _Color property are the same value.
        /// </summary>
        public Color color;
        public Material(Shader shader) { this.shader = shader; }
        public void SetFloat(string n, float v) => _floats[n] = v;
        public float GetFloat(string n) => _floats.TryGetValue(n, out var v) ? v : 0f;
        public void SetColor(string n, Color v) => _colors[n] = v;
        public Color GetColor(string n) => _colors.TryGetValue(n, out var v) ? v : default;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0f, 1f);
        public override string ToString() => ToString("F2");
        public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 right => new Vector2(1, 0);
        public static Vector2 up => new Vector2(0, 1);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0, 0, 0);
        public static Color white => new Color(1, 1, 1);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        static Quaternion Axis(Vector3 axis, float deg)
        {
            float h = deg * Mathf.PI / 360f;
            return new Quaternion(axis.x * MathF.Sin(h), axis.y * MathF.Sin(h), axis.z * MathF.Sin(h), MathF.Cos(h));
        }

        /// <summary>Degrees about z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            var r = Vector3.Cross(up, f).normalized;
            var u = Vector3.Cross(f, r);
            float tr = r.x + u.y + f.z;
            if (tr > 0f) { float s = MathF.Sqrt(tr + 1f) * 2f; return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s); }
            if (r.x > u.y && r.x > f.z) { float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f; return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s); }
            if (u.y > f.z) { float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f; return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s); }
            float s2 = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s2, (f.y + u.z) / s2, 0.25f * s2, (r.y - u.x) / s2);
        }

        public Vector3 eulerAngles
        {
            get
            {
                float deg = 180f / Mathf.PI;
                float ex = MathF.Asin(Mathf.Clamp(2f * (w * x - y * z), -1f, 1f)) * deg;
                float ey = MathF.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y)) * deg;
                float ez = MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z)) * deg;
                return new Vector3((ex + 360f) % 360f, (ey + 360f) % 360f, (ez + 360f) % 360f);
            }
        }
    }

    /// <summary>
    /// Holds only the translation, rotation and scale given to TRS, whereas Unity's Matrix4x4 is a
    /// 4 by 4 float matrix.
    /// </summary>
    public struct Matrix4x4
    {
        public Vector3 position, scale;
        public Quaternion rotation;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { position = pos, rotation = q, scale = s };
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            lo = new Vector3(Mathf.Min(lo.x, p.x), Mathf.Min(lo.y, p.y), Mathf.Min(lo.z, p.z));
            hi = new Vector3(Mathf.Max(hi.x, p.x), Mathf.Max(hi.y, p.y), Mathf.Max(hi.z, p.z));
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }

        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }

        public bool Intersects(Bounds b) =>
            min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);
        public static int RoundToInt(float v) => (int)MathF.Round(v, MidpointRounding.ToEven);
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Return, Escape, Space }

    /// <summary>Rays and boxes tested against the world boxes of the enabled colliders.</summary>
    public static class Physics
    {
        /// <summary>
        /// The layerMask arguments below are ignored, so every layer is hit, unlike Unity.
        /// </summary>
        static IEnumerable<Collider> Colliders(QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// Tests each collider's world axis-aligned box rather than its real shape, and has no
        /// surface normal. A ray starting inside a box hits it at distance 0, whereas Unity does
        /// not report colliders that contain the ray's origin.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            var d = direction.normalized;
            foreach (var c in Colliders(q))
            {
                var b = c.bounds;
                float t0 = 0f, t1 = maxDistance;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z, v = i == 0 ? d.x : i == 1 ? d.y : d.z;
                    float lo = i == 0 ? b.min.x : i == 1 ? b.min.y : b.min.z, hi = i == 0 ? b.max.x : i == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(v) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float a = (lo - o) / v, e = (hi - o) / v;
                    t0 = Math.Max(t0, Math.Min(a, e));
                    t1 = Math.Min(t1, Math.Max(a, e));
                    miss = t0 > t1;
                }
                if (!miss) hits.Add(new RaycastHit { point = origin + d * t0, distance = t0, collider = c });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        /// <summary>
        /// The rotated query box is widened to the axis-aligned box around its eight corners, and
        /// colliders are compared by their boxes, so this finds more colliders than Unity's exact
        /// test would.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(orientation * -halfExtents + center, Vector3.zero);
            for (int i = 1; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return Colliders(q).Where(c => box.Intersects(c.bounds)).ToArray();
        }
    }

    public static class Time
    {
        /// <summary>
        /// Settable and never advanced by this stub, whereas in Unity these are read-only and
        /// change every frame.
        /// </summary>
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class Input
    {
        /// <summary>Keys pressed this frame; the host adds them and clears them after the frame.</summary>
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class GUI
    {
        /// <summary>The labels drawn in this frame's GUI pass.</summary>
        public static readonly List<string> Drawn = new List<string>();
        public static void Label(Rect position, string text) => Drawn.Add(text);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
        public bool isLoaded => SceneManager.Loaded.Contains(handle);
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal static readonly HashSet<int> Loaded = new HashSet<int>();
        static int _next;
        static Scene _active = New("Init");
        internal static readonly Scene DontDestroyOnLoadScene = New("DontDestroyOnLoad");

        static Scene New(string name)
        {
            var s = new Scene { name = name, handle = ++_next };
            Loaded.Add(s.handle);
            return s;
        }

        public static Scene GetActiveScene() => _active;

        /// <summary>Loads a scene in place of the active one, which is unloaded.</summary>
        public static void LoadScene(string name)
        {
            UnloadScene(_active);
            _active = New(name);
        }

        public static bool UnloadScene(Scene scene)
        {
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null && g.scene == scene).ToList()) Object.DestroyImmediate(go);
            Loaded.Remove(scene.handle);
            if (scene == _active) _active = New("Init");
            return true;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go._scene = scene;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void Invoke() { foreach (var c in _calls.ToList()) c(); }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID;
    }

    public enum NavMeshObstacleShape { Capsule, Box }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape;
        public Vector3 center, size;
        public bool carving, carveOnlyStationary;
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID;
    }

    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape m_Shape;
        public Vector3 m_Size;
        public Matrix4x4 m_Transform;
        public int m_Area;
    }

    public class NavMeshData : Object
    {
        public NavMeshBuildSettings settings;
        public List<NavMeshBuildSource> sources;
        public Bounds sourceBounds;
    }

    public struct NavMeshDataInstance { public int id; }
    public struct NavMeshLinkInstance { public int id; }

    public struct NavMeshLinkData
    {
        public Vector3 m_StartPosition, m_EndPosition;
        public float m_Width, m_CostModifier;
        public int m_Bidirectional, m_Area, m_AgentTypeID;
    }

    /// <summary>Keeps the walk data and links it is given, by handle.</summary>
    public static class NavMesh
    {
        static int _next;
        public static readonly Dictionary<int, NavMeshData> Data = new Dictionary<int, NavMeshData>();
        public static readonly Dictionary<int, NavMeshLinkData> Links = new Dictionary<int, NavMeshLinkData>();
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings { agentTypeID = agentTypeID };

        public static NavMeshDataInstance AddNavMeshData(NavMeshData data)
        {
            Data[++_next] = data;
            return new NavMeshDataInstance { id = _next };
        }

        public static void RemoveNavMeshData(NavMeshDataInstance i) => Data.Remove(i.id);

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            Links[++_next] = link;
            return new NavMeshLinkInstance { id = _next };
        }

        public static void RemoveLink(NavMeshLinkInstance i) => Links.Remove(i.id);
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// Computes no walkable mesh: it only keeps the settings, a copy of the sources and the
        /// bounds, and position and rotation are ignored, unlike Unity.
        /// </summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings settings, Il2CppSystem.Collections.Generic.List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            if (sources.Count == 0) return null;
            return new NavMeshData { settings = settings, sources = sources.ToList(), sourceBounds = localBounds };
        }
    }
}
