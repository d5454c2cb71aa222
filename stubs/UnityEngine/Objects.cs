// Stand-in for Unity's engine (UnityEngine): objects, the scene hierarchy, behaviours, Unity's messages and coroutines.
// Engine is the part of Unity's host that no API exposes: Tick runs one frame, Reset empties the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        internal bool _destroyed;

        public Object() {
            Engine.Objects.Add(this);
        }

        public virtual string name { get; set; }

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj._destroyed;

        public static bool operator ==(Object a, Object b) {
            bool aliveA = a, aliveB = b;
            return aliveA && aliveB ? ReferenceEquals(a, b) : aliveA == aliveB;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroy acts at once in this stub, unlike Unity, which destroys the object only at the
        /// end of the current frame, after the Update loop.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj) {
            if (!obj) {
                return;
            }

            if (obj is GameObject gameObject) {
                gameObject.transform._children.ToList().ForEach(child => DestroyImmediate(child.gameObject));
                gameObject.transform.SetParent(null);
                gameObject._components.ToList().ForEach(DestroyImmediate);
            }
            else if (obj is Component component) {
                component.gameObject._components.Remove(component);
                (component as MonoBehaviour)?.Send("OnDestroy");
            }

            obj._destroyed = true;
            Engine.Objects.Remove(obj);
        }

        // Copies the GameObject with its components and children; references inside the copy point to the copy.
        public static T Instantiate<T>(T original) where T : Object {
            var map = new Dictionary<Object, Object>();
            var source = original as GameObject ?? ((Component) (Object) original).gameObject;
            Copy(source, null, map).name = source.name + "(Clone)";
            foreach (var clone in map.Values.OfType<Component>()) {
                for (var type = clone.GetType(); type != typeof(Component); type = type.BaseType) {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                         BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        var value = field.GetValue(clone);
                        // Only fields holding an Object or an Object array are pointed at the
                        // copy; a List of Objects keeps pointing at the original, whereas Unity
                        // remaps references inside serialized lists too.
                        if (value is Object reference && map.TryGetValue(reference, out var mapped)) {
                            field.SetValue(clone, mapped);
                        }
                        else if (value is Object[] references) {
                            var copies = (Object[]) references.Clone();
                            for (var i = 0; i < copies.Length; i++) {
                                copies[i] = copies[i] != null && map.TryGetValue(copies[i], out var item) ? item : copies[i];
                            }

                            field.SetValue(clone, copies);
                        }
                    }
                }
            }

            return (T) map[original];
        }

        private static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map) {
            var copy = new GameObject(source.name) {layer = source.layer, _activeSelf = source._activeSelf};
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            foreach (var component in source._components.Where(component => !(component is Transform))) {
                // The copy takes every field, private and non-serialized ones too, shares
                // reference-typed values such as lists with the original, and gets no Awake; Unity
                // builds the copy from serialized fields only and calls Awake on its active
                // behaviours.
                var clone = (Component) component.MemberwiseClone();
                clone._gameObject = copy;
                if (clone is MonoBehaviour behaviour) {
                    behaviour._started = false;
                }

                Engine.Objects.Add(clone);
                copy._components.Add(clone);
                map[component] = clone;
            }

            source.transform._children.ForEach(child => Copy(child.gameObject, copy.transform, map));
            return copy;
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        public int layer;

        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// SetActive only sets the flag in this stub; Unity also sends OnEnable or OnDisable to the
        /// behaviours whose state changes.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T) AddComponent(typeof(T));

        public Component AddComponent(Type type) {
            var component = (Component) Activator.CreateInstance(type, true);
            component._gameObject = this;
            _components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// Inactive children are searched too, here and so in GetComponentInChildren, unlike Unity,
        /// which by default skips inactive GameObjects.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => _components.OfType<T>()
            .Concat(transform._children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;

        public override string name {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    // No scale: a child's place and rotation follow its parent's.
    public class Transform : Component {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent {
            get => _parent;
            set => SetParent(value);
        }

        public void SetParent(Transform parent, bool worldPositionStays = true) {
            var position = this.position;
            var rotation = this.rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays) {
                this.position = position;
                this.rotation = rotation;
            }
        }

        public Vector3 position {
            get => _parent ? _parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = _parent ? _parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation {
            get => _parent ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent ? Quaternion.Inverse(_parent.rotation) * value : value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];
        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

        public void LookAt(Vector3 worldPosition) {
            if (worldPosition != position) {
                rotation = Quaternion.LookRotation(worldPosition - position);
            }
        }
    }

    public class Behaviour : Component {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour {
        internal bool _started;

        // Unity's messages are found by name, private ones too.
        internal void Send(string message) {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType) {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                     BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) {
                    ((Action) Delegate.CreateDelegate(typeof(Action), this, method))();
                    return;
                }
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.Coroutines.Remove(routine);
    }

    public sealed class Coroutine {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float wait;
    }

    public class WaitForSeconds {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) {
            this.seconds = seconds;
        }
    }

    public static class Time {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute {
    }

    /// <summary>
    /// No members in this stub, unlike Unity's Random, which offers Range, value and more.
    /// </summary>
    public static class Random {
    }

    public static class LayerMask {
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>();

        // A name gets the next free user layer (8 to 31) the first time it is asked for.
        public static int NameToLayer(string layerName) {
            if (!Layers.TryGetValue(layerName, out var layer)) {
                Layers[layerName] = layer = 8 + Layers.Count;
            }

            return layer;
        }
    }

    public static class Resources {
        public static Object[] FindObjectsOfTypeAll(Type type) {
            var found = Engine.Objects.Where(type.IsInstanceOfType).ToArray();
            var typed = Array.CreateInstance(type, found.Length);
            Array.Copy(found, typed, found.Length);
            return (Object[]) typed;
        }
    }

    public static class Engine {
        internal static readonly List<Object> Objects = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        // One frame: Start once for new active behaviours, then Update, then the coroutines that were running.
        public static void Tick(float deltaTime) {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var running = Coroutines.ToList();
            var behaviours = Objects.OfType<MonoBehaviour>().Where(IsActive).ToList();
            foreach (var behaviour in behaviours.Where(behaviour => !behaviour._started)) {
                behaviour._started = true;
                behaviour.Send("Start");
            }

            behaviours.Where(IsActive).ToList().ForEach(behaviour => behaviour.Send("Update"));
            foreach (var coroutine in running.Where(Coroutines.Contains)) {
                if (!coroutine.owner) {
                    Coroutines.Remove(coroutine);
                }
                else if (IsActive(coroutine.owner) && (coroutine.wait -= deltaTime) <= 0) {
                    Step(coroutine);
                }
            }
        }

        public static void Reset() {
            Objects.ForEach(obj => obj._destroyed = true);
            Objects.Clear();
            Coroutines.Clear();
            Gizmos.Drawn.Clear();
            Networking.NetworkServer.Reset();
            Time.time = 0;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
            var coroutine = new Coroutine {owner = owner, routine = routine};
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine coroutine) {
            if (!coroutine.routine.MoveNext()) {
                Coroutines.Remove(coroutine);
            }
            else {
                coroutine.wait = (coroutine.routine.Current as WaitForSeconds)?.seconds ?? 0;
            }
        }

        private static bool IsActive(MonoBehaviour behaviour) =>
            behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
    }
}
