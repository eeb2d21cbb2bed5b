// Stand-in for the Unity engine's object model (UnityEngine.dll), which can't be had here:
// objects, game objects, components, transforms and the messages sent to behaviours.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        private string objectName = "";
        internal bool destroyed;
        public virtual string name { get { return objectName; } set { objectName = value; } }

        /// <summary>
        /// Destruction happens at once here, with OnDisable and OnDestroy sent during the call,
        /// whereas Unity delays it to the end of the current frame; a Transform passed in is also
        /// removed from its game object, where Unity refuses to destroy a Transform component.
        /// </summary>
        public static void Destroy(Object obj) {
            if (!obj) return;
            var gameObject = obj as GameObject;
            var component = obj as Component;
            if (gameObject != null) gameObject.DestroyAll();
            else if (component != null) component.gameObject.RemoveComponent(component);
            obj.destroyed = true;
        }

        public static implicit operator bool(Object obj) { return !ReferenceEquals(obj, null) && !obj.destroyed; }
        public static bool operator ==(Object a, Object b) {
            bool aLive = a, bLive = b;
            return aLive && bLive ? ReferenceEquals(a, b) : aLive == bLive;
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;
        public Transform transform { get; private set; }

        public GameObject(string name) {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            All.Add(this);
        }

        public bool activeInHierarchy { get { return activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value) {
            if (value == activeSelf) return;
            var before = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            activeSelf = value;
            foreach (MonoBehaviour behaviour in Behaviours()) {
                if (!behaviour.awake) { if (behaviour.gameObject.activeInHierarchy) behaviour.Wake(); }
                else if (before.Contains(behaviour) != behaviour.isActiveAndEnabled) behaviour.Send(value ? "OnEnable" : "OnDisable");
            }
        }

        private List<MonoBehaviour> Behaviours() { return transform.GetComponentsInChildren<MonoBehaviour>(true).ToList(); }

        public T AddComponent<T>() where T : Component {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            var behaviour = component as MonoBehaviour;
            if (behaviour != null) {
                Engine.Behaviours.Add(behaviour);
                if (activeInHierarchy) behaviour.Wake();
            }
            return component;
        }

        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }

        internal void RemoveComponent(Component component) {
            var behaviour = component as MonoBehaviour;
            if (behaviour != null) {
                if (behaviour.isActiveAndEnabled) behaviour.Send("OnDisable");
                if (behaviour.awake) behaviour.Send("OnDestroy");
                Engine.Behaviours.Remove(behaviour);
            }
            components.Remove(component);
            component.destroyed = true;
        }

        internal void DestroyAll() {
            for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            foreach (Component component in components.ToList()) if (!(component is Transform)) RemoveComponent(component);
            transform.SetParent(null);
            transform.destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() {
            foreach (Component component in gameObject.components) if (component is T) return (T)(object)component;
            return default(T);
        }

        public Component GetComponent(string typeName) {
            return gameObject.components.FirstOrDefault(c => c.GetType().Name == typeName);
        }

        /// <summary>
        /// Inactive parents are searched too in this stub; Unity's default GetComponentInParent
        /// skips components on inactive game objects.
        /// </summary>
        public T GetComponentInParent<T>() {
            for (Transform current = transform; current; current = current.parent) {
                T found = current.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive) {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found) {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (Transform child in node.children) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component {
        private bool isEnabled = true;
        internal bool isActiveAndEnabled { get { return isEnabled && gameObject.activeInHierarchy; } }
        public bool enabled {
            get { return isEnabled; }
            set {
                if (value == isEnabled) return;
                isEnabled = value;
                var behaviour = this as MonoBehaviour;
                if (behaviour != null && behaviour.awake && gameObject.activeInHierarchy) behaviour.Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour {
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> Messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        internal bool awake, started;

        internal void Wake() {
            if (awake) return;
            awake = true;
            Send("Awake");
            if (!destroyed && isActiveAndEnabled) Send("OnEnable");
        }

        /// <summary>
        /// Calls the message method of that name, whatever its access, as the engine does;
        /// an exception is logged and does not stop the caller.
        /// </summary>
        internal void Send(string message) {
            var key = new KeyValuePair<Type, string>(GetType(), message);
            MethodInfo method;
            if (!Messages.TryGetValue(key, out method)) {
                for (Type type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public sealed class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localPosition;

        public Transform parent { get { return parentTransform; } }
        public int childCount { get { return children.Count; } }
        public int hierarchyCount { get { return 1 + children.Sum(c => c.hierarchyCount); } }
        /// <summary>
        /// Position is only the sum of local offsets up the parent chain: the parents' rotation and
        /// scale are ignored, unlike Unity, which applies each parent's full transform.
        /// </summary>
        public Vector3 position {
            get { return parentTransform ? parentTransform.position + localPosition : localPosition; }
            set { localPosition = parentTransform ? value - parentTransform.position : value; }
        }

        public void SetParent(Transform newParent) {
            Vector3 world = position;
            if (!ReferenceEquals(parentTransform, null)) {
                parentTransform.children.Remove(this);
                parentTransform.ChildrenChanged();
            }
            parentTransform = newParent;
            if (newParent) {
                newParent.children.Add(this);
                newParent.ChildrenChanged();
            }
            position = world;
        }

        private void ChildrenChanged() {
            if (destroyed) return;
            foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().ToList())
                if (behaviour.awake) behaviour.Send("OnTransformChildrenChanged");
        }

        public Transform GetChild(int index) { return children[index]; }
        public int GetSiblingIndex() { return parentTransform ? parentTransform.children.IndexOf(this) : 0; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; private set; }
    }

    /// <summary>
    /// The host's side of the engine (not in the real engine): runs frames, sends the mouse and
    /// clears the scene between runs.
    /// </summary>
    public static class Engine {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, int> Orders = new Dictionary<Type, int>();
        private static Event pending;

        /// <summary>
        /// Runs one frame: Start before a behaviour's first Update, then Update, LateUpdate and
        /// OnGUI for every active and enabled behaviour, in execution order.
        /// </summary>
        public static void Frame(float seconds) {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            foreach (MonoBehaviour behaviour in Live()) if (behaviour && !behaviour.started && behaviour.isActiveAndEnabled) { behaviour.started = true; behaviour.Send("Start"); }
            SendAll("Update");
            SendAll("LateUpdate");
            // OnGUI runs once per frame with a single event, either the queued mouse event or a
            // Repaint; Unity calls OnGUI several times a frame, including a Layout pass, which
            // this stub never sends.
            Event.current = pending ?? new Event { type = EventType.Repaint };
            pending = null;
            GUI.BeginFrame();
            SendAll("OnGUI");
        }

        private static void SendAll(string message) {
            foreach (MonoBehaviour behaviour in Live()) if (behaviour && behaviour.isActiveAndEnabled) behaviour.Send(message);
        }

        /// <summary>
        /// Queues a mouse event at a screen point (y grows downward) for the next OnGUI.
        /// </summary>
        public static void Mouse(EventType type, Vector2 screenPoint) {
            pending = new Event { type = type, button = 0, screenPosition = screenPoint };
        }

        /// <summary>
        /// Destroys every object, so the next run starts from an empty scene.
        /// </summary>
        public static void Clear() {
            foreach (GameObject gameObject in GameObject.All.Where(g => !g.transform.parent).ToList()) Object.Destroy(gameObject);
            pending = null;
        }

        private static List<MonoBehaviour> Live() {
            return Behaviours.Where(b => b).OrderBy(b => Order(b.GetType())).ToList();
        }

        private static int Order(Type type) {
            int order;
            if (!Orders.TryGetValue(type, out order)) {
                var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder));
                Orders[type] = order = attribute != null ? attribute.order : 0;
            }
            return order;
        }
    }
}
