// Stand-in for Unity's engine: GameObject with its components, activation and lookup by path.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeFlag = true;
        internal bool isAsset;
        internal Scene sceneRef;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public Scene scene { get { return sceneRef; } }
        public GameObject gameObject { get { return this; } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform)) { }
        public GameObject(string name, params Type[] components) : this(name, false, components) { }

        internal GameObject(string name, bool rect, params Type[] components)
        {
            this.name = name;
            bool wantsRect = rect || components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            transform = wantsRect ? new RectTransform() : new Transform();
            transform.go = this;
            this.components.Add(transform);
            Engine.Register(this);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        public bool activeSelf { get { return activeFlag; } }
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || isAsset) return false;
                for (Transform t = transform; t != null; t = t.parentRef)
                {
                    if (!t.go.activeFlag) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activeFlag == value || destroyed) return;
            var before = Engine.Subtree(this).Select(g => g.activeInHierarchy).ToArray();
            activeFlag = value;
            int i = 0;
            foreach (GameObject g in Engine.Subtree(this).ToList())
            {
                bool was = before[i++];
                if (was != g.activeInHierarchy) Engine.ActivationChanged(g, !was);
            }
        }

        /// <summary>
        /// An undefined tag just gives false in this stub, unlike Unity, which reports an error for
        /// a tag not in the tag list.
        /// </summary>
        public bool CompareTag(string tag) { return this.tag == tag; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            // Any Transform type gives back the existing transform, so
            // AddComponent<RectTransform>() on an object built with a plain Transform fails on the
            // cast. Unity replaces the Transform with a RectTransform.
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            Engine.InitSerializedFields(c);
            components.Add(c);
            Engine.RegisterComponent(c);
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type req in rc.Types)
                {
                    if (req != null && GetComponent(req) == null) AddComponent(req);
                }
            }
            Engine.ComponentAdded(c);
            return c;
        }

        internal IEnumerable<Component> Live() { return components.Where(c => !c.destroyed); }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return Live().FirstOrDefault(type.IsInstanceOfType); }
        public T[] GetComponents<T>() { return Live().OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Engine.Subtree(this).Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.Live().OfType<T>()).ToArray();
        }
        /// <summary>
        /// Inactive objects on the way up are searched too, unlike Unity, whose form without
        /// includeInactive skips inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentRef)
            {
                T c = t.go.GetComponent<T>();
                if (c != null && !(c is Object o && !o)) return c;
            }
            return default(T);
        }

        internal void SetSceneRecursive(Scene s)
        {
            foreach (GameObject g in Engine.Subtree(this)) g.sceneRef = s;
        }

        public static GameObject Find(string name)
        {
            string[] parts = name.Split('/');
            bool rooted = name.StartsWith("/");
            if (rooted) parts = parts.Skip(1).ToArray();
            foreach (GameObject g in Engine.LiveObjects())
            {
                if (!g.activeInHierarchy || g.name != parts[parts.Length - 1]) continue;
                Transform t = g.transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.parentRef;
                    ok = t != null && t.go.name == parts[i];
                }
                if (ok && (!rooted || t.parentRef == null)) return g;
            }
            return null;
        }

    }
}
