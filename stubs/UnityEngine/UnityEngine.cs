// A plain stand-in for the Unity engine, not Unity itself: only the members that the game's
// scripts call, plus what a host (examples/Play, the tests) drives: the frame loop, trigger
// physics along each collider's path, prefabs and input. It renders nothing and plays no sound.
using System;
using System.Collections.Generic;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine {

    public enum Space { World, Self }

    public enum KeyCode { K }

    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }

        public float this[int i] {
            // An index other than 0 or 1 gives z here, where Unity's Vector3 throws
            // IndexOutOfRangeException for any index outside 0 to 2.
            get { return i == 0 ? x : (i == 1 ? y : z); }
        }

        public override string ToString() {
            return "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")";
        }
    }

    public struct Quaternion {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity {
            get { return new Quaternion(0, 0, 0, 1); }
        }

        private N.Quaternion Num() { return new N.Quaternion(x, y, z, w); }
        private static Quaternion Of(N.Quaternion q) { return new Quaternion(q.X, q.Y, q.Z, q.W); }

        /// <summary>
        /// Rotates about Z, then X, then Y, as Unity does; degrees.
        /// </summary>
        public static Quaternion Euler(Vector3 e) {
            float r = MathF.PI / 180f;
            return Of(N.Quaternion.CreateFromYawPitchRoll(e.y * r, e.x * r, e.z * r));
        }

        public static Quaternion Inverse(Quaternion q) { return Of(N.Quaternion.Inverse(q.Num())); }

        internal Quaternion Normalized() { return Of(N.Quaternion.Normalize(Num())); }

        public static Quaternion operator *(Quaternion a, Quaternion b) { return Of(a.Num() * b.Num()); }

        public static Vector3 operator *(Quaternion q, Vector3 v) {
            N.Vector3 n = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), q.Num());
            return new Vector3(n.X, n.Y, n.Z);
        }

        /// <summary>
        /// Degrees from 0 to 360, the inverse of Euler.
        /// </summary>
        public Vector3 eulerAngles {
            get {
                float d = 180f / MathF.PI;
                float ex = MathF.Asin(Math.Clamp(2f * (w * x - y * z), -1f, 1f));
                float ey = MathF.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
                float ez = MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
                return new Vector3((ex * d + 360f) % 360f, (ey * d + 360f) % 360f, (ez * d + 360f) % 360f);
            }
        }
    }

    public static class Time {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Debug {
        /// <summary>
        /// Writes to standard output, where Unity sends the message to its own console and log.
        /// </summary>
        public static void Log(object message) {
            Console.WriteLine(message);
        }
    }

    public static class Random {
        private static System.Random rnd = new System.Random();

        public static float Range(float min, float max) {
            // NextDouble stays below 1, so max itself is never returned; Unity's float Range
            // includes max.
            return min + (float)rnd.NextDouble() * (max - min);
        }

        public static Vector3 insideUnitSphere {
            get {
                Vector3 v;
                do {
                    v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                } while (v.x * v.x + v.y * v.y + v.z * v.z > 1f);
                return v;
            }
        }
    }

    /// <summary>
    /// Reads what the host sets: an axis holds its value until changed, a release lasts one frame.
    /// </summary>
    public static class Input {
        private static Dictionary<string, float> axes = new Dictionary<string, float>();
        private static HashSet<string> released = new HashSet<string>();

        public static float GetAxis(string axisName) {
            float v;
            // An axis the host never set reads 0, and a set value comes back unchanged. Unity
            // instead throws ArgumentException for an axis that is not set up, and it smooths
            // keyboard axes over several frames.
            return axes.TryGetValue(axisName, out v) ? v : 0f;
        }

        public static bool GetKeyUp(KeyCode key) { return released.Contains(key.ToString()); }
        public static bool GetButtonUp(string buttonName) { return released.Contains(buttonName); }

        public static void SetAxis(string axisName, float value) { axes[axisName] = value; }
        public static void Release(string keyOrButton) { released.Add(keyOrButton); }

        internal static void EndFrame() { released.Clear(); }
        internal static void Reset() { axes.Clear(); released.Clear(); }
    }

    public class Object {
        public string name;
        internal bool destroyed = false;

        /// <summary>
        /// As in Unity, a destroyed object equals null.
        /// </summary>
        public static bool operator ==(Object a, Object b) {
            // Two distinct destroyed objects compare equal here, since both count as null; Unity
            // compares them by instance id, so they differ.
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return (aNull && bNull) || ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// Copies a GameObject with its components and children; references inside the copy point at the copy.
        /// </summary>
        public static Object Instantiate(Object original) { return Engine.Copy((GameObject)original); }

        /// <summary>
        /// Takes effect at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) { Engine.doomed.Add((GameObject)obj); }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }

        public Transform transform {
            get { return gameObject.transform; }
        }

        internal Component Clone() { return (Component)MemberwiseClone(); }
    }

    public class MonoBehaviour : Component {
        internal bool started = false;

        /// <summary>
        /// Calls the named method after the delay in frame time.
        /// </summary>
        public void Invoke(string methodName, float time) {
            Engine.invokes.Add((this, methodName, Time.time + time));
        }
    }

    /// <summary>
    /// A box trigger of the given size, centred on its object and not turned with it.
    /// </summary>
    public class Collider : Component {
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public class Rigidbody : Component {
        /// <summary>
        /// Frame only moves the object by this velocity, with no gravity, mass or collision
        /// response. In Unity, a Rigidbody falls under gravity by default.
        /// </summary>
        public Vector3 velocity;
    }

    public class AudioSource : Component {
        /// <summary>
        /// There is no sound device: does nothing.
        /// </summary>
        public void Play() {
        }
    }

    public class Transform : Component {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        private Transform parentTransform = null;
        internal List<Transform> children = new List<Transform>();

        /// <summary>
        /// Setting it keeps the local position and rotation.
        /// </summary>
        public Transform parent {
            get { return parentTransform; }
            // Unity's parent setter keeps the world position and rotation instead, changing the
            // local ones to match.
            set {
                if (parentTransform != null) {
                    parentTransform.children.Remove(this);
                }
                parentTransform = value;
                if (value != null) {
                    value.children.Add(this);
                }
            }
        }

        public Vector3 position {
            get { return parent == null ? localPosition : parent.position + parent.rotation * localPosition; }
            set { localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position); }
        }

        public Quaternion rotation {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = (parent == null ? value : Quaternion.Inverse(parent.rotation) * value).Normalized(); }
        }

        public Vector3 forward { get { return rotation * new Vector3(0, 0, 1); } }
        public Vector3 right { get { return rotation * new Vector3(1, 0, 0); } }
        public Vector3 up { get { return rotation * new Vector3(0, 1, 0); } }

        public void Rotate(Vector3 eulers) {
            Rotate(eulers, Space.Self);
        }

        public void Rotate(Vector3 eulers, Space relativeTo) {
            rotation = relativeTo == Space.Self ? rotation * Quaternion.Euler(eulers) : Quaternion.Euler(eulers) * rotation;
        }
    }

    public class GameObject : Object {
        public string tag = "Untagged";
        internal bool active = true;
        internal List<Component> components = new List<Component>();

        public Transform transform { get; private set; }

        /// <summary>
        /// The new object is in the scene; Engine.MakePrefab takes it out.
        /// </summary>
        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public bool activeSelf {
            get { return active; }
        }

        public bool activeInHierarchy {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value) {
            // Only flips the flag, where Unity also sends OnEnable or OnDisable to the object's
            // scripts.
            active = value;
        }

        public T AddComponent<T>() where T : Component, new() {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() {
            foreach (Component c in components) {
                if (c is T) {
                    return (T)(object)c;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Takes at most one component from each object and includes inactive objects. Unity
        /// returns every matching component and by default skips inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>() {
            List<T> found = new List<T>();
            foreach (GameObject go in Engine.Tree(this)) {
                T c = go.GetComponent<T>();
                if (c != null) {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() {
            T[] found = GetComponentsInChildren<T>();
            return found.Length > 0 ? found[0] : default(T);
        }
    }

    /// <summary>
    /// The host's side of the engine: one global scene, run a frame at a time.
    /// </summary>
    public static class Engine {
        internal static List<GameObject> objects = new List<GameObject>();
        internal static List<GameObject> doomed = new List<GameObject>();
        internal static List<(MonoBehaviour mb, string method, float due)> invokes = new List<(MonoBehaviour mb, string method, float due)>();
        private static Dictionary<Collider, Vector3> lastPositions = new Dictionary<Collider, Vector3>();
        private static HashSet<KeyValuePair<Collider, Collider>> touching = new HashSet<KeyValuePair<Collider, Collider>>();
        private static Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Takes the object and its children out of the scene, to be copied by Instantiate.
        /// </summary>
        public static void MakePrefab(GameObject go) {
            foreach (GameObject g in Tree(go)) {
                objects.Remove(g);
            }
        }

        /// <summary>
        /// Empties the scene, the pending calls and the input.
        /// </summary>
        public static void Clear() {
            objects.Clear();
            doomed.Clear();
            invokes.Clear();
            lastPositions.Clear();
            touching.Clear();
            Input.Reset();
            Time.time = 0f;
        }

        /// <summary>
        /// Start once and Update on active components, due Invokes, Rigidbodies moved, triggers sent,
        /// then the deferred destroys.
        /// </summary>
        public static void Frame(float deltaTime) {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (GameObject go in objects.ToArray()) {
                if (go.activeInHierarchy) {
                    foreach (Component c in go.components.ToArray()) {
                        MonoBehaviour mb = c as MonoBehaviour;
                        if (mb != null) {
                            if (!mb.started) {
                                mb.started = true;
                                Call(mb, "Start");
                            }
                            Call(mb, "Update");
                        }
                    }
                }
            }
            foreach ((MonoBehaviour mb, string method, float due) inv in invokes.FindAll(i => i.due <= Time.time)) {
                invokes.Remove(inv);
                if (objects.Contains(inv.mb.gameObject)) {
                    Call(inv.mb, inv.method);
                }
            }
            // Movement and trigger messages come after every Update here, where Unity runs physics
            // and trigger messages before Update in a frame.
            foreach (GameObject go in objects) {
                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb != null && go.activeInHierarchy) {
                    go.transform.position = go.transform.position + rb.velocity * deltaTime;
                }
            }
            Triggers();
            foreach (GameObject go in doomed) {
                foreach (GameObject g in Tree(go)) {
                    g.destroyed = true;
                    objects.Remove(g);
                }
            }
            doomed.Clear();
            Input.EndFrame();
        }

        internal static List<GameObject> Tree(GameObject go) {
            List<GameObject> all = new List<GameObject> { go };
            foreach (Transform child in go.transform.children) {
                all.AddRange(Tree(child.gameObject));
            }
            return all;
        }

        /// <summary>
        /// Instantiate casts its argument to GameObject, so passing a component fails here, while
        /// Unity's Instantiate also copies a lone component.
        /// </summary>
        internal static GameObject Copy(GameObject original) {
            Dictionary<object, object> copies = new Dictionary<object, object>();
            GameObject copy = CopyTree(original, null, copies);
            foreach (object o in new List<object>(copies.Values).FindAll(k => k is MonoBehaviour)) {
                for (Type t = o.GetType(); t != typeof(Component); t = t.BaseType) {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        object v = f.GetValue(o);
                        object c;
                        if (v is Object && copies.TryGetValue(v, out c)) {
                            f.SetValue(o, c);
                        }
                    }
                }
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject g, Transform parent, Dictionary<object, object> copies) {
            // The copy keeps the original's name, where Unity appends (Clone).
            GameObject n = new GameObject(g.name);
            n.tag = g.tag;
            n.active = g.active;
            n.transform.parent = parent;
            n.transform.localPosition = g.transform.localPosition;
            n.transform.localRotation = g.transform.localRotation;
            copies[g] = n;
            copies[g.transform] = n.transform;
            foreach (Component c in g.components) {
                if (!(c is Transform)) {
                    Component k = c.Clone();
                    k.gameObject = n;
                    if (k is MonoBehaviour) {
                        ((MonoBehaviour)k).started = false;
                    }
                    n.components.Add(k);
                    copies[c] = k;
                }
            }
            foreach (Transform child in g.transform.children.ToArray()) {
                CopyTree(child.gameObject, n.transform, copies);
            }
            return n;
        }

        private static void Call(MonoBehaviour mb, string name, params object[] args) {
            string key = mb.GetType().FullName + "." + name;
            MethodInfo m;
            if (!methods.TryGetValue(key, out m)) {
                m = mb.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                methods[key] = m;
            }
            if (m != null) {
                try {
                    m.Invoke(mb, m.GetParameters().Length == 0 ? null : args);
                } catch (TargetInvocationException e) {
                    // As Unity does, a script's exception is logged and the frame goes on.
                    Debug.Log(e.InnerException);
                }
            }
        }

        private static void Triggers() {
            // Any two active colliders trigger each other here, while Unity sends trigger messages
            // only when at least one of the pair has a Rigidbody.
            List<Collider> cols = new List<Collider>();
            foreach (GameObject go in objects) {
                Collider c = go.GetComponent<Collider>();
                if (c != null && go.activeInHierarchy) {
                    cols.Add(c);
                }
            }
            HashSet<KeyValuePair<Collider, Collider>> now = new HashSet<KeyValuePair<Collider, Collider>>();
            for (int i = 0; i < cols.Count; i++) {
                for (int j = i + 1; j < cols.Count; j++) {
                    if (Touch(cols[i], cols[j])) {
                        now.Add(new KeyValuePair<Collider, Collider>(cols[i], cols[j]));
                    }
                }
            }
            foreach (KeyValuePair<Collider, Collider> p in now) {
                Send(p, touching.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
            }
            foreach (KeyValuePair<Collider, Collider> p in touching) {
                if (!now.Contains(p) && cols.Contains(p.Key) && cols.Contains(p.Value)) {
                    Send(p, "OnTriggerExit");
                }
            }
            touching = now;
            lastPositions.Clear();
            foreach (Collider c in cols) {
                lastPositions[c] = c.transform.position;
            }
        }

        /// <summary>
        /// Whether the two boxes met anywhere along the paths they travelled since the last frame.
        /// </summary>
        private static bool Touch(Collider a, Collider b) {
            Vector3 a1 = a.transform.position;
            Vector3 b1 = b.transform.position;
            Vector3 a0, b0;
            if (!lastPositions.TryGetValue(a, out a0)) {
                a0 = a1;
            }
            if (!lastPositions.TryGetValue(b, out b0)) {
                b0 = b1;
            }
            Vector3 start = a0 - b0;
            Vector3 move = (a1 - b1) - start;
            Vector3 half = (a.size + b.size) * 0.5f;
            float t0 = 0f, t1 = 1f;
            for (int k = 0; k < 3; k++) {
                if (MathF.Abs(move[k]) < 1e-6f) {
                    if (MathF.Abs(start[k]) > half[k]) {
                        return false;
                    }
                } else {
                    float e0 = (-half[k] - start[k]) / move[k];
                    float e1 = (half[k] - start[k]) / move[k];
                    t0 = MathF.Max(t0, MathF.Min(e0, e1));
                    t1 = MathF.Min(t1, MathF.Max(e0, e1));
                    if (t0 > t1) {
                        return false;
                    }
                }
            }
            return true;
        }

        private static void Send(KeyValuePair<Collider, Collider> p, string message) {
            foreach (Component c in p.Key.gameObject.components.ToArray()) {
                if (c is MonoBehaviour) {
                    Call((MonoBehaviour)c, message, p.Value);
                }
            }
            foreach (Component c in p.Value.gameObject.components.ToArray()) {
                if (c is MonoBehaviour) {
                    Call((MonoBehaviour)c, message, p.Key);
                }
            }
        }
    }
}
