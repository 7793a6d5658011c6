// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): the frame loop, lifecycle
// calls, coroutines, SendMessage, destruction, cloning and scene loading, plus the host's handle on them.
// Single-threaded: everything runs on the host's thread inside RunFrame (or in the host's own calls).
//
// Host members (static class UnityEngine.EngineHost):
//   float FrameSeconds                       Time.time advance per frame (default 0.1)
//   void RunFrame()                          Start (first time) / Update / coroutines / LateUpdate / OnGUI /
//                                            end-of-frame coroutines / destroys (OnDisable, OnDestroy) /
//                                            pending LoadScene; clears one-frame input
//   void RunFrames(int n)
//   bool RunUntil(Func<bool> done, int maxFrames = 600)   runs frames (sleeping ~1 ms between) until done
//   int PendingCoroutines { get; }
//   bool Click(GameObject go)                the OnClick message to an active object (false: inactive, or
//                                            its collider is disabled), as the UI toolkit delivers a click
//   void PressKey(KeyCode key)               Input.GetKeyDown(key) is true during the next frame
//   void PressGUIButton(string text)         the next GUI.Button(rect, text) call returns true
//   void SetMouse(Vector3 pos, bool down)    Input.mousePosition / GetMouseButton(0)
//   void SetTouches(params Touch[] touches)  Input.touches until set again
//   Action<string> SceneBuilder              LoadScene(name), at the end of the frame, destroys every object
//                                            not kept by DontDestroyOnLoad, sets the scene name, calls this
//   List<string> Shown                       the URLs / movie files OpenURL / PlayFullScreenMovie were asked
//                                            to show (also printed)
//   bool QuitRequested                       set by Application.Quit
//   void Reset()                             destroys every object incl. kept ones and clears all state
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static float FrameSeconds = 0.1f;
        public static Action<string> SceneBuilder;
        public static readonly List<string> Shown = new List<string>();
        public static bool QuitRequested;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> toDestroy = new List<Object>();
        static readonly Dictionary<string, MethodInfo[]> methodCache = new Dictionary<string, MethodInfo[]>();
        internal static int frame;
        internal static double time;
        static bool inFrame, inEndOfFrame;
        static string sceneToLoad;
        internal static string sceneName = "";

        internal static Vector3 mousePosition;
        internal static bool mouseDown;
        internal static Touch[] touches = new Touch[0];
        static HashSet<KeyCode> keysNext = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> keysNow = new HashSet<KeyCode>();
        static readonly List<string> guiPresses = new List<string>();

        public static int PendingCoroutines { get { return coroutines.Count(c => !c.done); } }

        public static void RunFrame()
        {
            if (inFrame) throw new InvalidOperationException("RunFrame called from inside a frame");
            inFrame = true;
            frame++;
            time += FrameSeconds;
            keysNow = keysNext;
            keysNext = new HashSet<KeyCode>();
            try
            {
                var list = behaviours.ToArray();
                foreach (var b in list)
                    if (!b.started && b.isActiveAndEnabled) { b.started = true; Call(b, "Start"); }
                foreach (var b in list) if (b.started && b.isActiveAndEnabled) Call(b, "Update");
                RunCoroutines(false);
                foreach (var b in list) if (b.started && b.isActiveAndEnabled) Call(b, "LateUpdate");
                // OnGUI is called once per frame here, while Unity calls it several times per
                // frame, once for each GUI event such as layout and repaint, so code that counts
                // OnGUI calls or acts on every call sees fewer calls here.
                foreach (var b in list) if (b.started && b.isActiveAndEnabled) Call(b, "OnGUI");
                inEndOfFrame = true;
                RunCoroutines(true);
                while (toDestroy.Count > 0)
                {
                    var batch = toDestroy.ToArray();
                    toDestroy.Clear();
                    foreach (var o in batch) DestroyNow(o);
                }
                coroutines.RemoveAll(c => c.done);
                if (sceneToLoad != null)
                {
                    var name = sceneToLoad;
                    sceneToLoad = null;
                    foreach (var go in objects.ToArray()) if (go.transform.parent == null && !go.kept) DestroyNow(go);
                    sceneName = name;
                    SceneBuilder?.Invoke(name);
                }
            }
            finally
            {
                inFrame = inEndOfFrame = false;
                keysNow.Clear();
            }
        }

        public static void RunFrames(int n) { for (int i = 0; i < n; i++) RunFrame(); }

        public static bool RunUntil(Func<bool> done, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                RunFrame();
                Thread.Sleep(1);
            }
            return done();
        }

        public static bool Click(GameObject go)
        {
            if (!go || !go.activeInHierarchy) { Debug.LogWarning("Click: " + (go ? go.name : "null") + " is not active"); return false; }
            var collider = go.GetComponent<Collider>();
            if (collider && !collider.enabled) { Debug.LogWarning("Click: the collider of " + go.name + " is disabled"); return false; }
            go.SendMessage("OnClick", null, SendMessageOptions.DontRequireReceiver);
            return true;
        }

        public static void PressKey(KeyCode key) { keysNext.Add(key); }
        public static void PressGUIButton(string text) { guiPresses.Add(text); }
        public static void SetMouse(Vector3 pos, bool down) { mousePosition = pos; mouseDown = down; }
        public static void SetTouches(params Touch[] touches) { EngineHost.touches = touches ?? new Touch[0]; }

        internal static void Show(string how, string what) { Console.WriteLine(how + ": " + what); Shown.Add(what); }

        internal static bool TakeGUIPress(string text) { return guiPresses.Remove(text); }

        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            objects.Clear(); behaviours.Clear(); coroutines.Clear(); toDestroy.Clear();
            frame = 0; time = 0; FrameSeconds = 0.1f;
            sceneToLoad = null; sceneName = ""; SceneBuilder = null; QuitRequested = false;
            Shown.Clear(); guiPresses.Clear(); keysNext.Clear(); keysNow.Clear();
            mousePosition = Vector3.zero; mouseDown = false; touches = new Touch[0];
            Resources.ClearCache();
            PlayerPrefs.Unload();
            EasyCodeScanner.NextCode = null;
        }

        internal static void LoadScene(string name) { sceneToLoad = name; }

        // ---- lifecycle ----

        internal static void Register(Component c)
        {
            var b = c as Behaviour;
            if (b == null || !c.gameObject.inScene) return;
            behaviours.Add(b);
            Sync(b);
        }

        // Brings a behaviour's Awake / OnEnable / OnDisable calls in line with its current state.
        internal static void Sync(Behaviour b)
        {
            if (b.destroyed || !b.gameObject.inScene) return;
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awoken) { b.awoken = true; Call(b, "Awake"); }
            bool on = b.enabled && b.gameObject.activeInHierarchy && !b.destroyed;
            if (on && !b.onState) { b.onState = true; Call(b, "OnEnable"); }
            else if (!on && b.onState) { b.onState = false; Call(b, "OnDisable"); }
            if (!b.gameObject.activeInHierarchy && b is MonoBehaviour) StopCoroutines((MonoBehaviour)b);
        }

        internal static void SyncTree(GameObject root)
        {
            if (!root.inScene) return;
            foreach (var go in root.Tree(true).ToArray())
                foreach (var b in go.components.OfType<Behaviour>().ToArray()) Sync(b);
        }

        static MethodInfo[] Methods(Type type, string name)
        {
            var key = type.FullName + ":" + name;
            MethodInfo[] found;
            if (!methodCache.TryGetValue(key, out found))
            {
                var list = new List<MethodInfo>();
                for (var t = type; t != null && t != typeof(Component); t = t.BaseType)
                    list.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition));
                methodCache[key] = found = list.ToArray();
            }
            return found;
        }

        static object Invoke(MethodInfo m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        // Calls a lifecycle method (any visibility, most derived first); an IEnumerator result runs as a coroutine.
        static void Call(Behaviour b, string name)
        {
            var m = Methods(b.GetType(), name).FirstOrDefault(x => x.GetParameters().Length == 0);
            if (m == null) return;
            var result = Invoke(m, b, null) as IEnumerator;
            if (result != null && b is MonoBehaviour) StartCoroutine((MonoBehaviour)b, result);
        }

        internal static void SendMessage(GameObject go, string name, object value, SendMessageOptions options)
        {
            bool received = false;
            if (go && go.activeInHierarchy)
                foreach (var c in go.components.OfType<Behaviour>().ToArray())
                {
                    if (c.destroyed) continue;
                    foreach (var m in Methods(c.GetType(), name))
                    {
                        var ps = m.GetParameters();
                        if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value)))
                            Invoke(m, c, new[] { value });
                        else if (ps.Length == 0) Invoke(m, c, null);
                        else continue;
                        received = true;
                        break;
                    }
                }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + name + " has no receiver on " + (go ? go.name : "null") + "!");
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!owner || !owner.gameObject.inScene || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + (owner ? owner.name : "null") + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines) if (ReferenceEquals(co.owner, owner)) co.done = true;
        }

        static void Step(Coroutine co)
        {
            object current;
            try
            {
                if (!co.routine.MoveNext()) { Finish(co); return; }
                current = co.routine.Current;
            }
            catch (Exception e) { Debug.LogException(e); Finish(co); return; }
            co.wait = current;
            co.readyFrame = frame + 1;
            if (current is WaitForSeconds) co.readyTime = time + ((WaitForSeconds)current).seconds;
            else if (current is WaitForEndOfFrame) co.readyFrame = inEndOfFrame ? frame + 1 : frame;
            else if (current is IEnumerator) co.wait = StartCoroutine(co.owner, (IEnumerator)current);
        }

        // A routine waiting on this one goes on at once.
        static void Finish(Coroutine co)
        {
            co.done = true;
            foreach (var waiter in coroutines.ToArray())
                if (!waiter.done && waiter.wait == co) Step(waiter);
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            if (co.wait is WaitForEndOfFrame) return endOfFrame && frame >= co.readyFrame;
            if (endOfFrame) return false;
            if (co.wait is WaitForSeconds) return time >= co.readyTime;
            if (co.wait is Coroutine) return ((Coroutine)co.wait).done;
            if (co.wait is CustomYieldInstruction) return !((CustomYieldInstruction)co.wait).keepWaiting;
            return frame >= co.readyFrame;
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
                if (!co.done && Ready(co, endOfFrame)) Step(co);
        }

        // ---- destruction ----

        internal static void Destroy(Object obj)
        {
            if (!obj || obj.dying) return;
            if (obj is Transform) { Debug.LogError("Can't destroy a Transform; destroy its GameObject"); return; }
            obj.dying = true;
            toDestroy.Add(obj);
        }

        static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            var go = obj as GameObject;
            var comps = go != null ? go.Tree(true).SelectMany(g => g.components).ToArray()
                : obj is Component ? new[] { (Component)obj } : new Component[0];
            foreach (var b in comps.OfType<Behaviour>())
                if (b.onState) { b.onState = false; Call(b, "OnDisable"); }
            foreach (var b in comps.OfType<Behaviour>())
                if (b.awoken) Call(b, "OnDestroy");
            foreach (var c in comps)
            {
                c.destroyed = true;
                if (c is MonoBehaviour) StopCoroutines((MonoBehaviour)c);
                if (c is Behaviour) behaviours.Remove((Behaviour)c);
                if (!(c is Transform)) c.gameObject.components.Remove(c);
            }
            if (go != null)
            {
                foreach (var g in go.Tree(true).ToArray()) { g.destroyed = true; objects.Remove(g); }
                var parent = go.transform.parent;
                if (parent != null) parent.children.Remove(go.transform);
            }
            obj.destroyed = true;
        }

        // ---- cloning (Instantiate) ----

        internal static Object Clone(Object original)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return original.MemberwiseCopy();
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = CloneTree(srcGo, null, map, pairs);
            root.name = srcGo.name + "(Clone)";
            // The clone root gets the original's world position but, through CloneTree, only its
            // local rotation. Unity gives the clone the original's world rotation, so the two
            // differ when the original sits under a rotated parent.
            root.transform.localPosition = srcGo.transform.position;
            root.transform.localScale = srcGo.transform.lossyScale;
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            foreach (var p in pairs) if (p.Value is Behaviour) behaviours.Add((Behaviour)p.Value);
            SyncTree(root);
            return original is GameObject ? root : map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var dst = new GameObject(src.name, true) { tag = src.tag, mActive = src.mActive };
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localScale = src.transform.localScale;
            dst.transform.localRotation = src.transform.localRotation;
            if (parent != null) dst.transform.SetParent(parent, false);
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.Attach(dst);
                dst.components.Add(n);
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            foreach (var child in src.transform.children.ToArray())
                if (!child.destroyed) CloneTree(child.gameObject, dst.transform, map, pairs);
            return dst;
        }

        // Copies the serialized fields (public or [SerializeField]) as the engine does, remapping references
        // to objects inside the cloned hierarchy onto their clones.
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            // A field holding a plain class instance, or any public field whatever its type (a
            // Dictionary, say), has only its reference copied, so the clone and the original share
            // that object. Unity serializes [Serializable] class fields by value, which gives the
            // clone its own copy, and skips field types it cannot serialize.
            foreach (var f in SerializedFields(src.GetType())) f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                        yield return f;
        }

        // As the engine's loader leaves them: serialized strings, arrays and lists are never null.
        internal static void SerializedDefaults(Component c)
        {
            // Only strings, arrays and List<T> fields are filled. A null field of a [Serializable]
            // class type stays null here, while Unity's loader gives it a new instance.
            foreach (var f in SerializedFields(c.GetType()))
            {
                if (f.GetValue(c) != null) continue;
                if (f.FieldType == typeof(string)) f.SetValue(c, "");
                else if (f.FieldType.IsArray) f.SetValue(c, Array.CreateInstance(f.FieldType.GetElementType(), 0));
                else if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(c, Activator.CreateInstance(f.FieldType));
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            Object mapped;
            if (value is Object) return map.TryGetValue((Object)value, out mapped) ? mapped : value;
            if (value is Array)
            {
                var a = (Array)((Array)value).Clone();
                for (int i = 0; i < a.Length; i++) a.SetValue(Remap(a.GetValue(i), map), i);
                return a;
            }
            if (value is IList && value.GetType().IsGenericType)
            {
                var list = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in (IList)value) list.Add(Remap(item, map));
                return list;
            }
            return value;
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
        public static Scene GetActiveScene() { return new Scene { name = EngineHost.sceneName }; }

        // Carried out at the end of the current (or next) frame, as the engine does.
        public static void LoadScene(string sceneName) { EngineHost.LoadScene(sceneName); }
    }
}
