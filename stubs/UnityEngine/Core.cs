// A stand-in for Unity's engine API (objects, game objects, components, the frame loop, time and input), written from the plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None }

    /// <summary>
    /// Only these keys exist here, and their numeric values differ from Unity's KeyCode, so only
    /// the key names carry over.
    /// </summary>
    public enum KeyCode
    {
        None, UpArrow, DownArrow, RightArrow, LeftArrow,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    /// <summary>
    /// Every object registers itself while it lives. A destroyed object compares equal to null, as in Unity.
    /// </summary>
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _lastId;
        private readonly int _id = ++_lastId;
        private bool _destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public string name { get; set; } = "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>Immediate here; the stand-in has no end of frame to wait for.</summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            obj.OnDestroyed();
            obj._destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>Tears down what hangs off the object, while it still counts as alive.</summary>
        internal virtual void OnDestroyed()
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.Copy();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// Types that do not override Copy cannot be instantiated here, whereas Unity's Instantiate
        /// clones any object.
        /// </summary>
        internal virtual Object Copy() => throw new NotSupportedException("The stand-in cannot instantiate a " + GetType().Name);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().Where(o => findObjectsInactive == FindObjectsInactive.Include || ActiveInScene(o)).ToArray();

        private static bool ActiveInScene(Object o) =>
            o is Component c ? c.gameObject != null && c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy;

        public static bool operator ==(Object x, Object y)
        {
            if (x is null && y is null) return true;
            if (y is null) return x._destroyed;
            if (x is null) return y._destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => exists != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;

        public override int GetHashCode() => _id;
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Runs Awake and OnEnable on what becomes active, OnDisable on what stops.</summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            MonoBehaviour[] before = GetComponentsInChildren<MonoBehaviour>(false);
            activeSelf = value;
            foreach (MonoBehaviour behaviour in value ? GetComponentsInChildren<MonoBehaviour>(false) : before) behaviour.Activate(value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Activate(true);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> Tree() => transform.Children.SelectMany(c => c.gameObject.Tree()).Prepend(this);

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray()) DestroyImmediate(child.gameObject);
            for (int i = Components.Count - 1; i >= 0; i--) DestroyImmediate(Components[i]);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroyed() => gameObject?.Components.Remove(this);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour b && b.Awoken && gameObject.activeInHierarchy) b.Send(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>Unity's messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are found by name, any visibility.</summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool Awoken;
        internal bool Started;

        internal bool Running => this != null && Awoken && isActiveAndEnabled;

        internal void Activate(bool on)
        {
            if (on && !Awoken)
            {
                Awoken = true;
                Send("Awake");
            }

            if (enabled) Send(on ? "OnEnable" : "OnDisable");
        }

        internal void Send(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }

                Messages[(type, message)] = method;
            }

            // An exception thrown by a message reaches the caller here and stops the rest of Step,
            // whereas Unity logs it and goes on with the other behaviours.
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal override void OnDestroyed()
        {
            if (Awoken)
            {
                if (isActiveAndEnabled) Send("OnDisable");
                Send("OnDestroy");
            }

            base.OnDestroyed();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
            localScale = parent == null ? scale : Vector3.Scale(scale, Inverse(parent.lossyScale));
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix =>
            (_parent == null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix =>
            Matrix4x4.Scale(Inverse(localScale)) * Matrix4x4.Rotate(Quaternion.Inverse(localRotation)) * Matrix4x4.Translate(-localPosition)
            * (_parent == null ? Matrix4x4.identity : _parent.worldToLocalMatrix);

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        private static Vector3 Inverse(Vector3 scale) => new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);

        internal override void OnDestroyed()
        {
            _parent?.Children.Remove(this);
            base.OnDestroyed();
        }
    }

    /// <summary>Advanced only by <see cref="StubEngine.Step"/>; never goes backwards.</summary>
    public static class Time
    {
        public static float deltaTime { get; private set; }

        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float realtimeSinceStartup { get; private set; }

        public static int frameCount { get; private set; }

        /// <summary>
        /// Every clock moves by the same step here, whereas in Unity time and deltaTime follow
        /// Time.timeScale and realtimeSinceStartup follows the wall clock.
        /// </summary>
        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
            frameCount++;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>Stand-in only: the key reads as down during the next <see cref="StubEngine.Step"/> only.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        /// <summary>
        /// GetKey reads the same set as GetKeyDown, so a key counts as held for one Step only,
        /// whereas Unity's GetKey stays true on every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => Down.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        internal static void BeginFrame()
        {
            Down.UnionWith(Pressed);
            Pressed.Clear();
        }

        internal static void EndFrame() => Down.Clear();

        internal static void Clear()
        {
            Pressed.Clear();
            Down.Clear();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>Stand-in only: drives the world the way Unity's player loop would.</summary>
    public static class StubEngine
    {
        /// <summary>Advances time, then runs pending Start, Update and LateUpdate of live, enabled behaviours on active objects.</summary>
        public static void Step(float deltaSeconds = 1f / 60f)
        {
            Time.Advance(deltaSeconds);
            Input.BeginFrame();
            try
            {
                MonoBehaviour[] live = Object.Live.OfType<MonoBehaviour>().ToArray();
                foreach (MonoBehaviour b in live)
                {
                    if (!b.Running || b.Started) continue;
                    b.Started = true;
                    b.Send("Start");
                }

                foreach (MonoBehaviour b in live) if (b.Running) b.Send("Update");
                foreach (MonoBehaviour b in live) if (b.Running) b.Send("LateUpdate");
            }
            finally
            {
                Input.EndFrame();
            }
        }

        /// <summary>
        /// Destroys every live object (running OnDestroy), clears shader globals and pressed keys, and puts the
        /// settings back to their defaults. Time keeps running and Camera.onPreCull keeps its subscribers.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject root in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.DestroyImmediate(root);
            foreach (Object rest in Object.Live.ToArray()) Object.DestroyImmediate(rest);
            Shader.Globals.Clear();
            Input.Clear();
            ReflectionProbe.blends.Clear();
            Texture.anisotropicFilteringLimits = (-1, -1);
            QualitySettings.Reset();
            RenderSettings.Reset();
            GraphicsSettings.Reset();
            SystemInfo.Reset();
            Screen.Reset();
            Application.Reset();
        }
    }
}
