// Stand-in for the Unity engine (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, coroutines and their yield instructions. The lifecycle, the frame loop and destruction
// are carried out by EngineHost (EngineHost.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        string mName = "";
        internal bool destroyed;   // carried out: the object now compares equal to null
        internal bool dying;       // Destroy was called; carried out at the end of the frame

        public virtual string name { get { return mName; } set { mName = value; } }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return ReferenceEquals(this, o) || (o == null && destroyed); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return destroyed ? "null" : name + " (" + GetType().FullName + ")"; }

        public static void Destroy(Object obj) { EngineHost.Destroy(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.kept = true;
        }

        public static Object Instantiate(Object original) { return EngineHost.Clone(original); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            var clone = EngineHost.Clone(original);
            var t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t != null) { t.position = position; t.localRotation = rotation; }
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var go in EngineHost.objects.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is T t && c) return t;
            return null;
        }

        internal Object MemberwiseCopy() { var o = (Object)MemberwiseClone(); o.destroyed = o.dying = false; return o; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool inScene;   // false for Resources templates: no lifecycle, not found
        internal bool kept;               // DontDestroyOnLoad (on a root)
        internal bool mActive = true;

        public string tag = "Untagged";
        public Transform transform { get; private set; }
        public GameObject gameObject { get { return this; } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            if (inScene) EngineHost.objects.Add(this);
        }

        public bool activeSelf { get { return mActive; } }
        public bool activeInHierarchy
        {
            get { return mActive && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (mActive == value) return;
            mActive = value;
            EngineHost.SyncTree(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            EngineHost.SerializedDefaults(c);
            components.Add(c);
            EngineHost.Register(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return default(T);
        }

        // Depth first over this object and its children; inactive objects only when asked.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var go in child.gameObject.Tree(includeInactive)) yield return go;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (var go in Tree(includeInactive))
            {
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return Tree(includeInactive).SelectMany(go => go.components.Where(c => !c.destroyed).OfType<T>()).ToArray();
        }

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            EngineHost.SendMessage(this, methodName, value, options);
        }

        public static GameObject Find(string name)
        {
            // Only the object's own name is compared, so a name containing '/' never matches as a
            // path, whereas Unity's Find treats '/' as a hierarchy path.
            return EngineHost.objects.FirstOrDefault(go => go.name == name && go.activeInHierarchy);
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            // A tag that no object carries gives an empty array in this stub, while Unity throws
            // when the tag is not defined in its tag list.
            return EngineHost.objects.Where(go => go.tag == tag && go.activeInHierarchy).ToArray();
        }
    }

    public class Component : Object
    {
        GameObject mGameObject;
        internal void Attach(GameObject go) { mGameObject = go; }

        public GameObject gameObject { get { return mGameObject; } }
        public Transform transform { get { return mGameObject.transform; } }
        public override string name { get { return mGameObject.name; } set { mGameObject.name = value; } }
        public string tag { get { return mGameObject.tag; } set { mGameObject.tag = value; } }

        public T GetComponent<T>() { return mGameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return mGameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return mGameObject.GetComponentsInChildren<T>(includeInactive); }
        public void SendMessage(string methodName) { mGameObject.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { mGameObject.SendMessage(methodName, value); }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool mEnabled = true;
        internal bool awoken, started, onState;

        public bool enabled
        {
            get { return mEnabled; }
            set { if (mEnabled != value) { mEnabled = value; EngineHost.Sync(this); } }
        }
        public bool isActiveAndEnabled { get { return mEnabled && !destroyed && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return EngineHost.StartCoroutine(this, routine); }
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        Transform mParent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 lossyScale { get { return mParent == null ? localScale : Vector3.Scale(mParent.lossyScale, localScale); } }
        public Vector3 position
        {
            // Position composes only parent positions and scales, so rotations are never applied,
            // unlike Unity, where a parent's rotation turns its children's offsets.
            get { return mParent == null ? localPosition : mParent.position + Vector3.Scale(mParent.lossyScale, localPosition); }
            set { localPosition = mParent == null ? value : Divide(value - mParent.position, mParent.lossyScale); }
        }
        public Transform root { get { return mParent == null ? this : mParent.root; } }
        public Transform parent { get { return mParent; } set { SetParent(value, true); } }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p == mParent) return;
            for (var t = p; t != null; t = t.mParent)
                if (t == this) throw new ArgumentException("Cannot parent " + name + " under its own descendant");
            Vector3 worldPos = position, worldScale = lossyScale;
            if (mParent != null) mParent.children.Remove(this);
            mParent = p;
            if (p != null) p.children.Add(this);
            // Only world position and scale are kept here, whereas Unity also keeps the world
            // rotation.
            if (worldPositionStays)
            {
                localScale = p == null ? worldScale : Divide(worldScale, p.lossyScale);
                position = worldPos;
            }
            EngineHost.SyncTree(gameObject);
        }

        static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
        }

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return children[index];
        }

        // A direct child by name, or a path of names separated by '/'.
        public Transform FindChild(string name)
        {
            Transform t = this;
            foreach (var part in name.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part && !c.destroyed);
                if (t == null) return null;
            }
            return t;
        }

        public IEnumerator<Transform> GetEnumerator() { return children.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // Waits while keepWaiting is true (WWW is one).
    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object wait;          // what the routine last yielded
        internal int readyFrame;       // frame from which a null / end-of-frame wait is over
        internal double readyTime;     // Time.time at which a WaitForSeconds is over
        internal bool done;
    }
}
