// Stand-in for the Unity engine (UnityEngine), which can't be had here. It keeps only what the
// plug-in and its host call: object life, transforms with parents, collider bounds, box queries,
// keys, time and a frame loop (Engine). It renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public enum KeyCode { E, H, J, K, LeftControl, LeftAlt }

    public enum FindObjectsSortMode { None }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static float Distance(Vector3 a, Vector3 b) => N.Vector3.Distance(a, b);

        public static implicit operator N.Vector3(Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new(v.X, v.Y, v.Z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => (N.Quaternion)a * (N.Quaternion)b;
        public static Vector3 operator *(Quaternion rotation, Vector3 point) => N.Vector3.Transform(point, rotation);
        public static Quaternion Inverse(Quaternion rotation) => N.Quaternion.Inverse(rotation);

        public static implicit operator N.Quaternion(Quaternion q) => new(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(N.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
    }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 low = Vector3.Min(min, point), high = Vector3.Max(max, point);
            center = (low + high) * .5f;
            extents = (high - low) * .5f;
        }

        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }

        internal bool Overlaps(Bounds other) =>
            min.x < other.max.x && other.min.x < max.x && min.y < other.max.y && other.min.y < max.y &&
            min.z < other.max.z && other.min.z < max.z;

        /// <summary>The axis-aligned box around this box turned and placed by the given transform.</summary>
        internal Bounds Around(Func<Vector3, Vector3> place)
        {
            Bounds result = default;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = place(center + Vector3.Scale(extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (i == 0) result = new Bounds(corner, Vector3.zero); else result.Encapsulate(corner);
            }
            return result;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Abs(float value) => MathF.Abs(value);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
        public static bool Approximately(float a, float b) =>
            MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new();

        public static bool GetKey(KeyCode key) => Pressed.Contains(key);
        /// <summary>
        /// Unity's GetKeyDown is true only in the frame a key goes down, while GetKey stays true as
        /// long as it is held. Here Engine.Frame lets every key go after one frame, so both give
        /// the same answer.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        /// <summary>Host side: these keys go down together for the next frame and are let go after it.</summary>
        public static void Press(params KeyCode[] keys) => Pressed.UnionWith(keys);
    }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        /// <summary>
        /// This stub destroys at once, unlike Unity, which only marks the object and destroys it
        /// after the current frame's updates.
        /// </summary>
        public static void Destroy(Object value) => Engine.Destroy(value);

        /// <summary>Copies a hierarchy under a new parent; each copy keeps its original's local pose.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = new(original.name) { layer = original.layer, tag = original.tag };
            copy.SetActive(original.activeSelf);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            // Each copied component is a shallow field copy whose references into the hierarchy
            // are not remapped. It gets Awake as soon as it is added, before the copy's children
            // exist and whether or not the copy is active. Unity remaps those references, builds
            // the whole clone first and runs Awake only on active objects.
            foreach (Component component in original.components.Where(c => c is not Transform))
            {
                Component clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                Engine.Send(clone, "Awake");
            }
            foreach (Transform child in original.transform)
            {
                Instantiate(child.gameObject, copy.transform);
            }
            return copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Engine.Live<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here. Unity also sends OnEnable or OnDisable to the object's
        /// behaviours; this stub sends neither.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and runs its Awake at once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            // Awake runs here even on an inactive object; Unity holds it back until the object
            // first becomes active.
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            !includeInactive && !activeInHierarchy ? Array.Empty<T>() :
            GetComponents<T>().Concat(transform.Cast<Transform>().SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at is not null; at = at.parent)
            {
                if (at.gameObject.GetComponent<T>() is T found) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public bool CompareTag(string tag) => gameObject.tag == tag;
    }

    public sealed class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public Vector3 position => parent is null ? localPosition : parent.TransformPoint(localPosition);
        public Quaternion rotation => parent is null ? localRotation : parent.rotation * localRotation;
        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            // Only position and rotation are kept. Unity with worldPositionStays also adjusts
            // localScale, which this stub leaves as it was.
            if (worldPositionStays)
            {
                localPosition = parent is null ? worldPosition : parent.InverseTransformPoint(worldPosition);
                localRotation = parent is null ? worldRotation : Quaternion.Inverse(parent.rotation) * worldRotation;
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent is null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent is null ? point : parent.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform at = this; at is not null; at = at.parent)
            {
                if (at == parent) return true;
            }
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.Invokes.Add(new Engine.Repeat { Target = this, Method = methodName, Next = Time.unscaledTime + time, Rate = repeatRate });

        public void CancelInvoke() => Engine.Invokes.RemoveAll(repeat => repeat.Target == this);
    }

    public class Renderer : Component { }

    public class Rigidbody : Component { }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicsMaterial sharedMaterial;
        public float contactOffset = .01f;

        internal virtual Bounds LocalBounds => default;

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds => LocalBounds.Around(transform.TransformPoint);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        internal override Bounds LocalBounds => new(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;

        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : default;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2f;

        internal override Bounds LocalBounds => new(center, new Vector3(radius * 2f, MathF.Max(height, radius * 2f), radius * 2f));
    }

    /// <summary>
    /// No radius here: its local box is the empty default, so its bounds are a point at its
    /// object's origin, unlike Unity's sphere.
    /// </summary>
    public class SphereCollider : Collider { }

    /// <summary>
    /// Queries work on the colliders' world boxes, read from their transforms when asked.
    /// </summary>
    public static class Physics
    {
        public const int AllLayers = -1;

        /// <summary>Nothing to sync: collider bounds always follow their transforms here.</summary>
        public static void SyncTransforms() { }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            // Unity tests the real shapes. Here the turned query box and each collider are both
            // widened to axis-aligned boxes, so a turned query can report colliders it does not
            // touch.
            Bounds query = new Bounds(Vector3.zero, halfExtents * 2f).Around(point => center + orientation * point);
            return Engine.Live<Collider>().Where(collider => collider.enabled &&
                (layerMask & (1 << collider.gameObject.layer)) != 0 &&
                !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) &&
                query.Overlaps(collider.bounds)).ToArray();
        }

        /// <summary>The shallowest overlap of the two boxes, each moved to the position given for it.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // rotationA and rotationB are ignored: each collider keeps its current world box, only
            // moved. Unity computes the overlap of the real shapes in the given poses.
            Bounds a = colliderA.bounds, b = colliderB.bounds;
            a.center += positionA - colliderA.transform.position;
            b.center += positionB - colliderB.transform.position;
            Vector3 push = Vector3.Min(b.max - a.min, a.max - b.min);
            distance = MathF.Min(push.x, MathF.Min(push.y, push.z));
            direction = distance == push.x ? new Vector3(MathF.Sign(a.center.x - b.center.x), 0f, 0f)
                : distance == push.y ? new Vector3(0f, MathF.Sign(a.center.y - b.center.y), 0f)
                : new Vector3(0f, 0f, MathF.Sign(a.center.z - b.center.z));
            if (distance > 0f) return true;
            distance = 0f;
            direction = Vector3.zero;
            return false;
        }
    }

    /// <summary>
    /// Host side of the stand-in: the engine's main loop and its bookkeeping of live objects.
    /// </summary>
    public static class Engine
    {
        internal sealed class Repeat
        {
            internal MonoBehaviour Target;
            internal string Method;
            internal float Next, Rate;
        }

        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Repeat> Invokes = new();
        private static readonly HashSet<MonoBehaviour> Started = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        internal static IEnumerable<T> Live<T>() =>
            Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToList();

        /// <summary>One frame: Start for new behaviours, then Update, then the invokes that are due.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour behaviour in Live<MonoBehaviour>())
            {
                if (behaviour && behaviour.enabled && Started.Add(behaviour)) Send(behaviour, "Start");
                if (behaviour && behaviour.enabled) Send(behaviour, "Update");
            }
            foreach (Repeat repeat in Invokes.ToList())
            {
                if (!repeat.Target || repeat.Next > Time.unscaledTime) continue;
                repeat.Next = Time.unscaledTime + repeat.Rate;
                Send(repeat.Target, repeat.Method);
            }
            Input.Pressed.Clear();
        }

        /// <summary>Lets the game run that many seconds, in frames of 1/60 s.</summary>
        public static void Run(float seconds)
        {
            for (int frame = (int)MathF.Round(seconds * 60f); frame > 0; frame--) Frame();
        }

        /// <summary>Destroys every object and starts the clock again.</summary>
        public static void Reset()
        {
            foreach (GameObject root in Objects.Where(o => o.transform.parent is null).ToList()) Destroy(root);
            Objects.Clear();
            Invokes.Clear();
            Started.Clear();
            Input.Pressed.Clear();
            Time.unscaledTime = 0f;
        }

        /// <summary>Calls a message method (Awake, Start, Update ...) declared on the object's own type or a base type.</summary>
        internal static void Send(object target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type at = type; at is not null && method is null; at = at.BaseType)
                {
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                Messages[(type, message)] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException exception) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(exception.InnerException); }
        }

        internal static void Destroy(Object value)
        {
            if (!value) return;
            if (value is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToList()) DestroyComponent(component);
                gameObject.transform.SetParent(null, false);
                gameObject.destroyed = true;
                Objects.Remove(gameObject);
            }
            else if (value is Component component && component is not Transform)
            {
                DestroyComponent(component);
                component.gameObject.components.Remove(component);
            }
        }

        private static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                Send(behaviour, "OnDestroy");
                behaviour.CancelInvoke();
                Started.Remove(behaviour);
            }
            component.destroyed = true;
        }
    }
}
