// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Rendering),
// which no registry serves: an engine without a renderer or physics simulation. It keeps objects,
// their hierarchy and transforms with real maths, calls MonoBehaviour messages by name, runs
// coroutines on a real-time clock, raycasts against box colliders and loads scenes. Only the
// members that src/ calls, plus Engine, which plays the player loop for the start program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public override string ToString() => ToString("F2");

        public string ToString(string format) =>
            "(" + string.Join(", ", new[] { x, y, z }.Select(v => v.ToString(format, CultureInfo.InvariantCulture))) + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// Rotates about z, then x, then y, in degrees, as Unity does.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) =>
            Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }

        public Vector3 eulerAngles
        {
            get
            {
                float m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y);
                float m12 = 2f * (y * z - w * x), m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z);
                return new Vector3(
                    Degrees(Math.Asin(Math.Max(-1f, Math.Min(1f, -m12)))),
                    Degrees(Math.Atan2(m02, m22)),
                    Degrees(Math.Atan2(m10, m11)));
            }
        }

        private static float Degrees(double radians) => (float)((radians * 180.0 / Math.PI + 360.0) % 360.0);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => time;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        /// <summary>
        /// A destroyed object equals null, as in Unity.
        /// </summary>
        public static bool operator ==(Object a, Object b) =>
            Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => Alive(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// The object is destroyed at once and OnDisable and OnDestroy run during this call,
        /// whereas Unity waits until the end of the current frame's update. Children go first, then
        /// the components, and then the object leaves the scene list.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj))
                return;

            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                    Destroy(child.gameObject);

                foreach (Component component in gameObject.components.ToArray())
                    Destroy(component);

                gameObject.transform.SetParent(null, false);
                Engine.objects.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour)
                {
                    if (behaviour.enabled)
                        Engine.Send(behaviour, "OnDisable");

                    Engine.Send(behaviour, "OnDestroy");
                }

                if (!(component is Transform))
                    component.gameObject.components.Remove(component);
            }

            obj.destroyed = true;
        }

        /// <summary>
        /// Only a GameObject can be cloned in this stub. Passing a component fails the cast,
        /// whereas Unity clones the component's whole object and returns the copy of that
        /// component.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = Clone((GameObject)(Object)original, null);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return (T)(Object)copy;
        }

        private static GameObject Clone(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;

            // Each component is a shallow copy, so arrays such as materials or line positions stay
            // shared with the original. No Awake or OnEnable is sent to the copies, unlike Unity's
            // Instantiate.
            foreach (Component component in original.components.Where(c => !(c is Transform)))
                copy.components.Add(component.CloneFor(copy));

            foreach (Transform child in original.transform.children)
                Clone(child.gameObject, copy.transform);

            return copy;
        }

        public static T FindFirstObjectByType<T>() where T : Object =>
            Engine.objects.SelectMany(o => o.components).OfType<T>().FirstOrDefault(Alive);

        /// <summary>
        /// Keeps the root of the object when a scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // Unity keeps only root objects and warns for a child. This stub instead climbs to the
            // root and keeps the whole tree.
            Transform root = target is GameObject g ? g.transform : ((Component)target).transform;

            while (root.parent != null)
                root = root.parent;

            root.gameObject.kept = true;
        }
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;

        public GameObject(string name) : this(name, false)
        {
        }

        /// <summary>
        /// An asset, such as a bundle's prefab, is not part of any scene.
        /// </summary>
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });

            if (!asset)
                Engine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);

            // TextMesh requires a MeshRenderer, which Unity adds with it.
            if (component is TextMesh)
                AddComponent<MeshRenderer>();

            // Only Awake is sent here, and only to an object already in the scene. Unity also
            // sends OnEnable after Awake.
            if (component is MonoBehaviour && Engine.objects.Contains(this))
                Engine.Send(component, "Awake");

            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored because this stub has no inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();

                if (found != null)
                    return found;
            }

            return default(T);
        }

        /// <summary>
        /// Unity also adds a MeshFilter and a collider that matches the shape, such as a
        /// BoxCollider for a Cube. This stub always adds a MeshCollider, which its Raycast never
        /// hits.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<MeshCollider>();
            return primitive;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal Component CloneFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        /// <summary>
        /// With worldPositionStays, only world position and rotation are kept. Local scale is left
        /// as it was, whereas Unity also adjusts scale to keep the object's world size.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;

            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent == null ? point : parent.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == other)
                    return true;
            }

            return false;
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                    return;

                isEnabled = value;
                Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine up to its first yield at once, as Unity does, then once a frame.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = this, routine = routine };
            Engine.coroutines.Add(coroutine);
            Engine.Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            Engine.coroutines.Remove(coroutine);
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Unity picks an enabled camera tagged MainCamera. This stub returns the first Camera
        /// component in the scene, whatever its tag or state.
        /// </summary>
        public static Camera main => Object.FindFirstObjectByType<Camera>();
    }

    /// <summary>
    /// No physics step runs, so velocity, gravity and mass are stored but never move anything.
    /// </summary>
    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class MeshCollider : Collider
    {
    }

    public class Shader : Object
    {
        private static readonly string[] known =
        {
            "Universal Render Pipeline/Lit", "Unlit/Color", "Sprites/Default", "Unlit/Transparent", "Standard"
        };

        public static Shader Find(string name) => known.Contains(name) ? new Shader { name = name } : null;
    }

    /// <summary>
    /// A material is a bag of named properties; color is _Color.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Color GetColor(string name) => properties.TryGetValue(name, out object value) ? (Color)value : default(Color);
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;

        public override string ToString() =>
            (name == "" ? shader.name : name) +
            (HasProperty("_BaseColor") ? " " + GetColor("_BaseColor") : HasProperty("_Color") ? " " + color : "");
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materials.FirstOrDefault();
            set => materials = new[] { value };
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public class Font : Object
    {
        public Material material { get; internal set; }
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font) || path != "Arial.ttf")
                return null;

            return (T)(Object)new Font { name = "Arial", material = new Material(Shader.Find("Unlit/Transparent")) { name = "Font Material" } };
        }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum TextAlignment
    {
        Left,
        Center,
        Right
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public Font font { get; set; }
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class Animator : Behaviour
    {
        private readonly List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public AnimatorControllerParameter[] parameters => declared.ToArray();

        /// <summary>
        /// Stand-in only: what the game's animator controller declares.
        /// </summary>
        public void AddParameter(string name, AnimatorControllerParameterType type, object value)
        {
            declared.Add(new AnimatorControllerParameter { name = name, type = type });
            values[name] = value;
        }

        public bool GetBool(string name) => values.TryGetValue(name, out object v) && v is bool b && b;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetBool(string name, bool value) => Set(name, value);
        public void SetFloat(string name, float value) => Set(name, value);

        private void Set(string name, object value)
        {
            // Like Unity, a parameter the controller does not declare is not set.
            if (values.ContainsKey(name))
                values[name] = value;
        }

        public override string ToString() =>
            string.Join(", ", declared.Select(p => p.name + "=" + Convert.ToString(values[p.name], CultureInfo.InvariantCulture)));
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        /// <summary>
        /// Tests the ray against every enabled box collider in the scene, in its own space.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Only enabled BoxColliders are tested, and layerMask and queryTriggerInteraction are
            // ignored. A ray that starts inside a box hits it at distance 0, while Unity ignores
            // colliders containing the origin. The direction is not normalized, so distances count
            // lengths of direction: with a direction of length 2, a maxDistance of 10 reaches 20
            // world units, where Unity would reach 10.
            hitInfo = default(RaycastHit);
            float best = maxDistance;

            foreach (BoxCollider box in Engine.objects.SelectMany(o => o.components).OfType<BoxCollider>().Where(b => b.enabled))
            {
                Vector3 start = box.transform.InverseTransformPoint(origin) - box.center;
                Vector3 step = box.transform.InverseTransformPoint(origin + direction) - box.center - start;
                float near = 0f, far = best;
                float[] s = { start.x, start.y, start.z }, d = { step.x, step.y, step.z };
                float[] half = { box.size.x / 2f, box.size.y / 2f, box.size.z / 2f };

                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    if (Math.Abs(d[axis]) < 1e-9f)
                    {
                        if (Math.Abs(s[axis]) > half[axis])
                            far = -1f;

                        continue;
                    }

                    float t1 = (-half[axis] - s[axis]) / d[axis], t2 = (half[axis] - s[axis]) / d[axis];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }

                if (near <= far)
                {
                    best = near;
                    hitInfo = new RaycastHit { collider = box };
                }
            }

            return hitInfo.collider != null;
        }
    }

    /// <summary>
    /// The art is not here: every bundle file gives one placeholder model, a box with one material.
    /// </summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) =>
            File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;

        public T[] LoadAllAssets<T>() where T : Object
        {
            GameObject model = new GameObject(name, true);
            model.AddComponent<BoxCollider>().size = new Vector3(0.7f, 0.4f, 0.3f);

            Material body = new Material(Shader.Find("Standard")) { name = "BoomboxBody" };
            body.SetColor("_Color", new Color(0.2f, 0.2f, 0.25f));
            model.AddComponent<MeshRenderer>().sharedMaterial = body;

            return model is T asset ? new[] { asset } : new T[0];
        }
    }

    /// <summary>
    /// Stand-in only: the player loop that the game's executable runs, and a printout of the scene.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static float lastFrame = Time.realtimeSinceStartup;

        /// <summary>
        /// Runs before Update each frame, where networking reads its messages and FMOD updates.
        /// </summary>
        public static event Action earlyUpdate;

        /// <summary>
        /// One frame: Update, the coroutines, then LateUpdate, with the time since the last frame.
        /// </summary>
        public static void Frame()
        {
            float now = Time.realtimeSinceStartup;
            Time.deltaTime = Math.Min(now - lastFrame, 1f / 3f);
            Time.time += Time.deltaTime;
            Time.frameCount++;
            lastFrame = now;

            earlyUpdate?.Invoke();
            // Start is never sent, unlike Unity, which calls it before a script's first Update.
            Broadcast("Update");

            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutines.Contains(coroutine) && now >= coroutine.resumeAt)
                    Step(coroutine);
            }

            Broadcast("LateUpdate");
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour behaviour in objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour && behaviour.enabled)
                    Send(behaviour, message);
            }
        }

        internal static void Step(Coroutine coroutine)
        {
            if (!coroutine.owner || !Run(() => coroutine.routine.MoveNext()))
            {
                coroutines.Remove(coroutine);
                return;
            }

            // Only WaitForSecondsRealtime delays a coroutine. Any other yield, including null, a
            // nested IEnumerator or another Coroutine, resumes on the next frame, whereas Unity
            // runs a nested IEnumerator to its end first.
            coroutine.resumeAt = coroutine.routine.Current is WaitForSecondsRealtime wait
                ? Time.realtimeSinceStartup + wait.seconds
                : 0f;
        }

        internal static void Send(Component target, string message)
        {
            (Type, string) key = (target.GetType(), message);

            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                messages[key] = method = target.GetType().GetMethod(message,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }

            if (method != null)
            {
                Run(() =>
                {
                    method.Invoke(target, null);
                    return true;
                });
            }
        }

        /// <summary>
        /// An exception in a script is printed and the frame goes on, as in Unity.
        /// </summary>
        private static bool Run(Func<bool> action)
        {
            try
            {
                return action();
            }
            catch (Exception exception)
            {
                Console.WriteLine((exception is TargetInvocationException ? exception.InnerException : exception).ToString());
                return false;
            }
        }

        /// <summary>
        /// Every object of the scene under its parent, with its world position, local scale and what
        /// each component shows.
        /// </summary>
        public static string Dump()
        {
            StringBuilder text = new StringBuilder();

            foreach (GameObject root in objects.Where(o => o.transform.parent == null).ToArray())
                Dump(root.transform, "", text);

            return text.ToString();
        }

        private static void Dump(Transform transform, string indent, StringBuilder text)
        {
            text.AppendLine(indent + transform.name + " pos " + transform.position.ToString("F3") + " scale " + transform.localScale.ToString("F3"));

            foreach (Component component in transform.gameObject.components.Where(c => !(c is Transform)))
                text.AppendLine(indent + "  [" + component.GetType().Name + "] " + Describe(component));

            foreach (Transform child in transform.children)
                Dump(child, indent + "    ", text);
        }

        private static string Describe(Component component)
        {
            switch (component)
            {
                case TextMesh textMesh:
                    return "text \"" + textMesh.text + "\"";
                case LineRenderer line:
                    return string.Format(CultureInfo.InvariantCulture, "width {0:F4} radius {1:F3} alpha {2:F3}",
                        line.startWidth, line.positionCount > 0 ? new Vector3(line.GetPosition(0).x, line.GetPosition(0).y, 0f).magnitude : 0f, line.startColor.a);
                case Renderer renderer:
                    return "materials: " + string.Join(", ", renderer.sharedMaterials.Select(m => m == null ? "none" : m.ToString()));
                case Collider collider:
                    return collider.enabled ? "on" : "off";
                case Rigidbody body:
                    return "kinematic " + body.isKinematic;
                case Animator animator:
                    return animator.ToString();
                default:
                    return "";
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "Main" };

        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// Destroys every root object not kept with DontDestroyOnLoad, then makes the new scene
        /// active.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // Loading happens at once during this call, whereas Unity finishes a single-mode load
            // on the next frame. Roots marked kept survive, and every other root gets OnDisable
            // and OnDestroy before the scene changes.
            foreach (GameObject root in Engine.objects.Where(o => o.transform.parent == null && !o.kept).ToArray())
                Object.Destroy(root);

            Scene old = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(old, active);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}
