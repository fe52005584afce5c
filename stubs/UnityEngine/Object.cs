// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform): a scene graph of plain objects. A destroyed object compares equal
// to null and tests false, as in Unity. Behaviours get Awake/OnEnable when added and
// OnDisable/OnDestroy when destroyed, called by reflection like Unity's messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int id = ++nextId;
        private string objectName;
        internal bool destroyed;

        public Object() { Live.Add(this); }
        public virtual string name { get => objectName ?? GetType().Name; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;

        private static readonly List<(Object target, float due)> timedDestroys = new List<(Object, float)>();
        // With a delay the object lives on until DestroyDue runs at or after Time.time + delay.
        public static void Destroy(Object o, float delay = 0)
        {
            // With no delay the object is destroyed at once, where Unity waits until the end of
            // the frame, so Destroy and DestroyImmediate act alike here.
            if (delay > 0f) timedDestroys.Add((o, Time.time + delay));
            else if (Alive(o)) o.OnDestroyed();
        }
        // The frame loop calls this once a frame.
        public static void DestroyDue()
        {
            foreach (var entry in timedDestroys.ToArray())
                if (entry.due <= Time.time) { timedDestroys.Remove(entry); Destroy(entry.target); }
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        // The object's root leaves its scene for one that no scene load or unload touches.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.ownScene = SceneManagement.SceneManager.dontDestroyOnLoad;
        }
        internal virtual void OnDestroyed() { destroyed = true; Live.Remove(this); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// The sort mode is ignored, and results come in creation order; with Exclude, inactive
        /// GameObjects are still returned, because only components are filtered, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().Where(o => Alive(o) && (inactive == FindObjectsInactive.Include || !(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => CopyOf(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => CopyOf(original, parent);
        // A component is copied with its whole GameObject, and the copy's matching component is
        // returned.
        private static T CopyOf<T>(T original, Transform parent) where T : Object
        {
            // A copy keeps the original's name, where Unity appends "(Clone)"; fields are copied
            // shallowly, so references to objects inside the copied hierarchy are not redirected
            // to their copies as Unity does.
            if (!(original is Component component)) return (T)original.Clone(parent);
            GameObject copy = (GameObject)component.gameObject.Clone(parent);
            return (T)(Object)copy.components[component.gameObject.components.IndexOf(component)];
        }
        // A copy placed under parent keeps its local pose, or its world pose when worldPositionStays.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = CopyOf(original, null);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = CopyOf(original, null);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }
        internal virtual Object Clone(Transform parent)
        {
            Object copy = (Object)MemberwiseClone();
            typeof(Object).GetField(nameof(id), BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, ++nextId);
            Live.Add(copy);
            return copy;
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            this.components.Add(new Transform { owner = this });
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, where Unity throws for a tag that is not defined
        /// in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public HideFlags hideFlags { get; set; }
        // A new object belongs to the active scene; a child belongs to its root's scene.
        internal SceneManagement.Scene ownScene = SceneManagement.SceneManager.GetActiveScene();
        public SceneManagement.Scene scene => transform.root.gameObject.ownScene;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            foreach (Behaviour behaviour in GetComponentsInChildren<Behaviour>(true)) behaviour.SendActivation();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            if (component is Transform replacement && components.Count > 0)
            {
                // A RectTransform takes the place of the plain Transform, with its place in the tree.
                Transform old = transform;
                replacement.SetParent(old.parent, false);
                old.parentTransform?.children.Remove(old);
                foreach (Transform child in old.children.ToArray()) child.SetParent(replacement, false);
                replacement.SetLocalPositionAndRotation(old.localPosition, old.localRotation);
                replacement.localScale = old.localScale;
                components[0] = replacement;
                old.OnDestroyed();
                return replacement;
            }
            components.Add(component);
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            (component as Behaviour)?.SendActivation();
            return component;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.TryGetComponent(out T found)) return found;
            return default;
        }

        // Takes a built object out of the scenes, as a prefab asset is: no search or frame finds it,
        // and Instantiate copies it into the active scene.
        public static GameObject Prefab(GameObject built)
        {
            foreach (Transform part in built.transform.Walk()) { Live.Remove(part.gameObject); Live.RemoveAll(o => o is Component c && c.owner == part.gameObject); }
            return built;
        }

        /// <summary>
        /// Only a plain name is matched here, where Unity also accepts a path with slashes.
        /// </summary>
        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in components.ToArray()) if (!component.destroyed) component.OnDestroyed();
            transform.SetParent(null, false);
            base.OnDestroyed();
        }

        internal override Object Clone(Transform parent)
        {
            GameObject copy = new GameObject(name);
            // The copied Transform takes the place of the one the new object made.
            Live.Remove(copy.components[0]);
            copy.components.Clear();
            copy.active = active;
            // The tag is not carried over to the copy, which starts as "Untagged", unlike Unity,
            // which keeps the original's tag.
            copy.layer = layer;
            foreach (Component component in components)
            {
                Component clone = (Component)component.Clone(null);
                clone.owner = copy;
                copy.components.Add(clone);
            }
            Transform copyTransform = copy.transform;
            copyTransform.children.Clear();
            copyTransform.parentTransform = null;
            copyTransform.SetParent(parent, false);
            foreach (Transform child in transform.children) child.gameObject.Clone(copyTransform);
            foreach (Behaviour behaviour in copy.components.OfType<Behaviour>()) { behaviour.awoken = false; behaviour.started = false; behaviour.wasEnabled = false; behaviour.SendActivation(); }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        internal override Object Clone(Transform parent) => base.Clone(parent);
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;
        internal bool awoken, started, wasEnabled;
        public bool enabled { get => enabledSelf; set { enabledSelf = value; SendActivation(); } }
        public bool isActiveAndEnabled => enabledSelf && owner != null && owner.activeInHierarchy && !destroyed;

        internal void Message(string method, params object[] arguments)
        {
            MethodInfo found = null;
            Type[] types = arguments.Length == 0 ? Type.EmptyTypes : Array.ConvertAll(arguments, a => a.GetType());
            for (Type type = GetType(); type != null && found == null; type = type.BaseType)
                found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, types, null);
            found?.Invoke(this, arguments);
        }

        // Awake once the object is active; OnEnable/OnDisable as the enabled state changes.
        internal void SendActivation()
        {
            if (destroyed || owner == null || !owner.activeInHierarchy) { if (wasEnabled) { wasEnabled = false; Message("OnDisable"); } return; }
            if (!awoken) { awoken = true; Message("Awake"); if (destroyed) return; }
            bool now = isActiveAndEnabled;
            if (now == wasEnabled) return;
            wasEnabled = now;
            Message(now ? "OnEnable" : "OnDisable");
        }

        internal override void OnDestroyed()
        {
            if (wasEnabled) { wasEnabled = false; Message("OnDisable"); }
            if (awoken) Message("OnDestroy");
            base.OnDestroyed();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Coroutines step once a frame (Coroutines.Step, called by the frame loop), from the frame
        // after the one they started in.
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even on an inactive object, where Unity logs an error and does
            // not start it.
            Coroutine coroutine = new Coroutine { Routine = routine, Owner = this, Started = Time.frameCount };
            Coroutines.Running.Add(coroutine);
            Coroutines.Advance(coroutine);
            return coroutine;
        }
        public void StopCoroutine(Coroutine coroutine) => Coroutines.Running.Remove(coroutine);
        public void StopAllCoroutines() => Coroutines.Running.RemoveAll(c => c.Owner == this);
    }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
        internal MonoBehaviour Owner;
        internal int Started;
    }

    public static class Coroutines
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal static void Advance(Coroutine coroutine)
        {
            // Whatever the routine yields is ignored, so a wait or a nested coroutine lasts one
            // frame here; deactivating the object does not stop the routine, unlike Unity.
            if (!coroutine.Owner || !coroutine.Routine.MoveNext()) Running.Remove(coroutine);
        }
        public static void Step() { foreach (Coroutine coroutine in Running.ToArray()) if (coroutine.Started != Time.frameCount) Advance(coroutine); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        // A copy starts with no children and no parent; GameObject's copy fills them in.
        internal override Object Clone(Transform parent)
        {
            Transform copy = (Transform)base.Clone(parent);
            copy.children = new List<Transform>();
            copy.parentTransform = null;
            return copy;
        }
        /// <summary>
        /// A root gives 0 here, where Unity gives its index among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(children.ToList().SelectMany(c => c.Walk()));

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position), scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector) => rotation * Vector3.Scale(lossyScale, vector);

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only position and rotation are kept; localScale is left as it was, where Unity
            // adjusts it to keep the world scale.
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
        }
        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation) { rotation = newRotation; position = newPosition; }
        public void SetLocalPositionAndRotation(Vector3 newPosition, Quaternion newRotation) { localPosition = newPosition; localRotation = newRotation; }
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true;
            return false;
        }
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }
        public void SetAsLastSibling() { if (parentTransform != null) { parentTransform.children.Remove(this); parentTransform.children.Add(this); } }
    }

    public static class Time
    {
        // Advanced by the frame loop that drives the behaviours.
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
        /// <summary>
        /// This counts from system start, not from the start of the program as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)Environment.TickCount64 / 1000f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);
    }
}
