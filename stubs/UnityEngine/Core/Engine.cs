// Stand-in for Unity's engine: the host's side (frame stepping, scene and prefab builders, input for
// the next frame) and the player loop that drives the scripts' messages, coroutines and destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Component> components = new List<Component>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly List<Component> awakeQueue = new List<Component>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
        private static readonly Dictionary<string, Func<GameObject>> prefabBuilders = new Dictionary<string, Func<GameObject>>();
        internal static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        private static int suspendAwake;
        private static int buildingAsset;
        private static bool inFrame;
        private static float fixedAccumulator;
        private static (int index, AsyncOperation op)? pendingScene;

        internal static readonly Scene DontDestroyScene = new Scene(-1, "DontDestroyOnLoad");
        internal static Scene activeScene = new Scene(-2, "");

        /// Seconds of game time one Step() advances (the host's fixed frame step).
        public static float FrameStep { get; set; } = 1f / 60f;

        /// True once Application.Quit has been called: the host ends its loop.
        public static bool QuitRequested { get; internal set; }

        /// What a player would hear and see, a line each: the scene that loads, the sound that starts, the GUI text that
        /// shows or changes. The host prints it; null (the default) keeps it quiet.
        public static Action<string> Report { get; set; }

        /// Registers the builder of a scene: it creates the GameObjects the scene file would hold. Build index = order.
        public static void RegisterScene(string name, Action build)
        {
            int i = scenes.FindIndex(s => s.name == name);
            if (i >= 0) scenes[i] = (name, build); else scenes.Add((name, build));
        }

        /// Registers the builder of a prefab that Resources.Load finds under the given path.
        public static void RegisterPrefab(string path, Func<GameObject> build) { prefabBuilders[path] = build; }

        /// Holds these keys during the next frame.
        public static void Press(params KeyCode[] keys) { Input.Feed(keys, null); }

        /// Reports these touches during the next frame.
        public static void Touch(params Touch[] touches) { Input.Feed(null, touches); }

        /// Destroys every object and every pending piece of work and rewinds time: a fresh engine, builders kept.
        public static void Reset()
        {
            foreach (GameObject g in objects.Where(g => g.transform.parentRef == null).ToList()) DestroyNow(g);
            objects.Clear(); components.Clear(); coroutines.Clear(); pendingDestroy.Clear(); awakeQueue.Clear();
            prefabCache.Clear();
            Resources.ClearCache();
            suspendAwake = 0; buildingAsset = 0; inFrame = false; fixedAccumulator = 0f; pendingScene = null;
            activeScene = new Scene(-2, "");
            QuitRequested = false;
            Time.Reset();
            Input.Reset();
            SceneManager.ClearHandlers();
        }

        /// Steps the given number of seconds of frames.
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameStep));
            for (int i = 0; i < frames && !QuitRequested; i++) Step();
        }

        /// Runs one frame of the player loop.
        public static void Step()
        {
            inFrame = true;
            try
            {
                Time.Advance(FrameStep);
                Input.NextFrame();
                RunStarts();

                fixedAccumulator += Time.deltaTime;
                while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
                {
                    fixedAccumulator -= Time.fixedDeltaTime;
                    Time.inFixedStep = true;
                    Broadcast("FixedUpdate");
                    Physics.Simulate();
                    ResumeCoroutines(c => c.waitFor is WaitForFixedUpdate);
                    Time.inFixedStep = false;
                }

                Broadcast("Update");
                ResumeCoroutines(Due);
                RunStarts();
                Broadcast("LateUpdate");
                Camera.RenderAll();
                AudioSource.MixAll(Time.unscaledDeltaTime);
                ResumeCoroutines(c => c.waitFor is WaitForEndOfFrame);
                RunDestroys();
            }
            finally
            {
                inFrame = false;
            }
            if (pendingScene.HasValue)
            {
                var p = pendingScene.Value;
                pendingScene = null;
                DoLoadScene(p.index);
                p.op?.Complete();
            }
        }

        private static bool Due(Coroutine c)
        {
            switch (c.waitFor)
            {
                case null: return c.yieldFrame < Time.frameCount;
                case WaitForSeconds _: return Time.time >= c.resumeAt;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                case WaitForFixedUpdate _:
                case WaitForEndOfFrame _: return false;
                default: return c.yieldFrame < Time.frameCount;
            }
        }

        // ---- registration ----

        internal static void Register(GameObject g)
        {
            objects.Add(g);
            if (buildingAsset > 0) g.isAsset = true;
            else g.sceneRef = loadingScene ?? activeScene;
        }

        internal static void RegisterComponent(Component c) { components.Add(c); }

        internal static IEnumerable<GameObject> LiveObjects() { return objects.Where(g => !g.destroyed && !g.isAsset).ToList(); }
        internal static IEnumerable<Component> LiveComponents() { return components.Where(c => !c.destroyed && c.go.activeInHierarchy).ToList(); }

        /// Every live component of type T on an active GameObject (enabled ones, for a Behaviour), in creation order.
        internal static IEnumerable<T> Live<T>() where T : Component
        {
            return components.OfType<T>().Where(c => !c.destroyed && c.go.activeInHierarchy && (!(c is Behaviour b) || b.enabledFlag)).ToList();
        }

        internal static IEnumerable<GameObject> Subtree(GameObject g)
        {
            yield return g;
            foreach (Transform child in g.transform.children.ToList())
            {
                foreach (GameObject d in Subtree(child.go)) yield return d;
            }
        }

        // ---- messages ----

        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (methodCache.TryGetValue(key, out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argCount);
                if (m != null) break;
            }
            methodCache[key] = m;
            return m;
        }

        /// Calls the named message on the target if its type declares it; exceptions are logged, as Unity does.
        internal static bool SendTo(object target, string message, params object[] args)
        {
            MethodInfo m = FindMethod(target.GetType(), message, args.Length);
            if (m == null) return false;
            try
            {
                object result = m.Invoke(target, args);
                // Any message that returns an IEnumerator is run as a coroutine here; Unity does
                // this only for some messages such as Start, and reports an error for an Update
                // written as a coroutine.
                if (result is IEnumerator e && target is MonoBehaviour mb && mb.go.activeInHierarchy) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
            }
            return true;
        }

        private static void Broadcast(string message)
        {
            foreach (Component c in components.ToList())
            {
                if (c is MonoBehaviour mb && !mb.destroyed && mb.awoken && mb.started && mb.enabledFlag && mb.go.activeInHierarchy)
                {
                    SendTo(mb, message);
                }
            }
        }

        private static void RunStarts()
        {
            foreach (Component c in components.ToList())
            {
                if (c is MonoBehaviour mb && !mb.started && mb.awoken && !mb.destroyed && mb.enabledFlag && mb.go.activeInHierarchy)
                {
                    mb.started = true;
                    SendTo(mb, "Start");
                }
            }
        }

        // ---- life cycle ----

        internal static void ComponentAdded(Component c)
        {
            if (!c.go.activeInHierarchy) return;
            if (suspendAwake > 0) awakeQueue.Add(c);
            else Awaken(c);
        }

        private static void Awaken(Component c)
        {
            if (c.awoken || c.destroyed || !c.go.activeInHierarchy) return;
            c.awoken = true;
            if (c is Behaviour b)
            {
                SendTo(c, "Awake");
                if (b.enabledFlag && !c.destroyed && c.go.activeInHierarchy) SendTo(c, "OnEnable");
            }
        }

        internal static void ActivationChanged(GameObject g, bool nowActive)
        {
            foreach (Component c in g.components.ToList())
            {
                if (c.destroyed) continue;
                if (nowActive)
                {
                    if (!c.awoken)
                    {
                        if (suspendAwake > 0) { if (!awakeQueue.Contains(c)) awakeQueue.Add(c); }
                        else Awaken(c);
                    }
                    else if (c is Behaviour b && b.enabledFlag) SendTo(c, "OnEnable");
                }
                else
                {
                    if (c.awoken && c is Behaviour b && b.enabledFlag) SendTo(c, "OnDisable");
                    if (c is MonoBehaviour mb) StopCoroutinesOf(mb);
                }
            }
        }

        /// Runs the builder with Awake held back, then wakes every new component in creation order.
        internal static T Build<T>(Func<T> build, bool asAsset)
        {
            suspendAwake++;
            if (asAsset) buildingAsset++;
            T result;
            try
            {
                result = build();
            }
            finally
            {
                if (asAsset) buildingAsset--;
                suspendAwake--;
            }
            if (suspendAwake == 0) FlushAwake();
            return result;
        }

        private static void FlushAwake()
        {
            while (awakeQueue.Count > 0)
            {
                Component c = awakeQueue[0];
                awakeQueue.RemoveAt(0);
                Awaken(c);
            }
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            pendingDestroy.Add((obj, Time.time + t));
            if (!inFrame && t <= 0f) RunDestroys();
        }

        private static void RunDestroys()
        {
            var due = pendingDestroy.Where(p => p.at <= Time.time).ToList();
            pendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) DestroyNow(p.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject g)
            {
                bool wasActive = g.activeInHierarchy;
                foreach (Transform child in g.transform.children.ToList()) DestroyNow(child.go);
                foreach (Component c in g.components.Where(c => !(c is Transform)).Reverse().ToList()) DestroyComponent(c, wasActive);
                g.transform.parentRef?.children.Remove(g.transform);
                g.transform.destroyed = true;
                g.destroyed = true;
                objects.Remove(g);
                components.Remove(g.transform);
                g.OnEngineDestroy();
            }
            else if (obj is Component c)
            {
                DestroyComponent(c, c.go.activeInHierarchy);
            }
            else
            {
                obj.destroyed = true;
                obj.OnEngineDestroy();
            }
        }

        private static void DestroyComponent(Component c, bool wasActive)
        {
            if (c.destroyed) return;
            if (c.awoken && wasActive && c is Behaviour b && b.enabledFlag) SendTo(c, "OnDisable");
            if (c is MonoBehaviour mb) StopCoroutinesOf(mb);
            if (c.awoken) SendTo(c, "OnDestroy");
            c.destroyed = true;
            c.go.components.Remove(c);
            components.Remove(c);
            c.OnEngineDestroy();
        }

        // ---- coroutines ----

        internal static IEnumerable<Coroutine> Coroutines() { return coroutines.Where(c => !c.done); }

        internal static void StartCoroutine(Coroutine co)
        {
            if (!co.owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + co.owner.name + "' is inactive!");
                co.done = true;
                return;
            }
            coroutines.Add(co);
            Advance(co);
        }

        private static void StopCoroutinesOf(MonoBehaviour mb)
        {
            foreach (Coroutine c in coroutines.Where(c => c.owner == mb)) c.Stop();
            coroutines.RemoveAll(c => c.owner == mb);
        }

        private static void ResumeCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine c in coroutines.ToList())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner.go.activeInHierarchy) { c.Stop(); continue; }
                if (ready(c)) Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        private static void Advance(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co.Stop();
                    return;
                }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is Coroutine))
                {
                    co.stack.Push(nested);
                    continue;
                }
                if (y is Coroutine other && other.done) continue;
                if (y is AsyncOperation op && op.isDone) continue;
                co.waitFor = y;
                co.yieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                return;
            }
            co.done = true;
        }

        // ---- scenes ----

        private static Scene? loadingScene;

        internal static void LoadScene(int index, AsyncOperation op)
        {
            if (index < 0 || index >= scenes.Count)
            {
                Debug.LogError("Scene with build index " + index + " couldn't be loaded because it has not been registered.");
                return;
            }
            if (inFrame) pendingScene = (index, op);
            else { DoLoadScene(index); op?.Complete(); }
        }

        private static void DoLoadScene(int index)
        {
            Scene old = activeScene;
            foreach (GameObject g in objects.Where(g => g.transform.parentRef == null && !g.destroyed && !g.isAsset && g.sceneRef != DontDestroyScene).ToList())
            {
                DestroyNow(g);
            }
            pendingDestroy.RemoveAll(p => !p.obj);
            if (old.buildIndex >= 0) SceneManager.RaiseUnloaded(old);
            activeScene = new Scene(index, scenes[index].name);
            Report?.Invoke("SCENE " + activeScene.name);
            loadingScene = activeScene;
            try
            {
                Build<object>(() => { scenes[index].build(); return null; }, false);
            }
            finally
            {
                loadingScene = null;
            }
            SceneManager.RaiseLoaded(activeScene, LoadSceneMode.Single);
        }

        // ---- prefabs and instantiation ----

        private static readonly Dictionary<string, GameObject> prefabCache = new Dictionary<string, GameObject>();

        internal static GameObject LoadPrefab(string path)
        {
            if (prefabCache.TryGetValue(path, out GameObject cached) && cached) return cached;
            if (!prefabBuilders.TryGetValue(path, out Func<GameObject> build)) return null;
            GameObject prefab = Build(build, true);
            prefabCache[path] = prefab;
            return prefab;
        }

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject src = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject copy = Build(() =>
                {
                    GameObject root = CloneHierarchy(src, parent, map);
                    root.name = src.name + "(Clone)";
                    foreach (var pair in map.ToList())
                    {
                        if (pair.Key is Component oc && !(oc is Transform)) CopyFields(oc, (Component)pair.Value, map);
                    }
                    if (position.HasValue) root.transform.position = position.Value;
                    if (rotation.HasValue) root.transform.rotation = rotation.Value;
                    return root;
                }, false);
                return original is GameObject ? copy : (Object)map[original];
            }
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, clone, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            clone.name = original.name + "(Clone)";
            return clone;
        }

        private static GameObject CloneHierarchy(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name, src.transform is RectTransform);
            map[src] = g;
            map[src.transform] = g.transform;
            g.activeFlag = src.activeFlag;
            g.layer = src.layer; g.tag = src.tag; g.isStatic = src.isStatic;
            if (parent != null) g.transform.SetParent(parent, false);
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            if (src.transform is RectTransform sr && g.transform is RectTransform dr)
            {
                dr.anchoredPosition = sr.anchoredPosition; dr.sizeDelta = sr.sizeDelta; dr.pivot = sr.pivot;
            }
            foreach (Component c in src.components.Where(c => !(c is Transform) && !c.destroyed))
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.go = g;
                if (c is Behaviour b) ((Behaviour)nc).enabledFlag = b.enabledFlag;
                map[c] = nc;
                g.components.Add(nc);
                RegisterComponent(nc);
            }
            foreach (Transform child in src.transform.children)
            {
                CloneHierarchy(child.go, g.transform, map);
            }
            foreach (Component nc in g.components.Where(c => !(c is Transform))) ComponentAdded(nc);
            return g;
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        private static IEnumerable<FieldInfo> FieldsOf(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool engineType = t.Assembly == typeof(Engine).Assembly;
                    if (engineType ? !f.IsStatic : IsSerialized(f)) yield return f;
                }
            }
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(from.GetType()))
            {
                f.SetValue(to, CloneValue(f.GetValue(from), map, 0));
            }
        }

        private static object CloneValue(object v, Dictionary<object, object> map, int depth)
        {
            // A serialized delegate field is handed to the clone by reference here; Unity does not
            // serialize delegates, so its copy keeps whatever the new object's initializer gives.
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || v is Delegate) return v;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            if (depth > 7) return v;
            if (v is Array a)
            {
                var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CloneValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            Type t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)v) nl.Add(CloneValue(item, map, depth + 1));
                return nl;
            }
            // An instance of a class without the Serializable attribute is shared by original and
            // clone here; Unity does not serialize such a field, so its copy keeps the value its
            // own initializer gives.
            if (t.IsValueType || !t.IsDefined(typeof(SerializableAttribute), false)) return v;
            object copy = Activator.CreateInstance(t, true);
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                f.SetValue(copy, IsSerialized(f) ? CloneValue(f.GetValue(v), map, depth + 1) : f.GetValue(v));
            }
            return copy;
        }

        /// As Unity's serializer does for a new component: null serialized strings, arrays, lists and
        /// serializable classes start empty rather than null.
        internal static void InitSerializedFields(object target) { InitSerializedFields(target, 0); }

        private static void InitSerializedFields(object target, int depth)
        {
            if (depth > 7) return;
            Type type = target.GetType();
            if (type.Assembly == typeof(Engine).Assembly) return;
            for (Type t = type; t != null && t != typeof(object) && t.Assembly != typeof(Engine).Assembly; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f) || f.GetValue(target) != null) continue;
                    Type ft = f.FieldType;
                    object value = null;
                    if (ft == typeof(string)) value = "";
                    else if (ft.IsArray && ft.GetArrayRank() == 1) value = Array.CreateInstance(ft.GetElementType(), 0);
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) value = Activator.CreateInstance(ft);
                    else if (ft.IsClass && !ft.IsAbstract && !typeof(Object).IsAssignableFrom(ft) && !typeof(Delegate).IsAssignableFrom(ft)
                        && (ft.IsDefined(typeof(SerializableAttribute), false) || ft.Namespace == "UnityEngine.Events")
                        && ft.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    {
                        value = Activator.CreateInstance(ft, true);
                        InitSerializedFields(value, depth + 1);
                    }
                    if (value != null) f.SetValue(target, value);
                }
            }
        }
    }
}
