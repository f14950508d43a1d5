// Stand-in for the Unity engine's objects, components and transform
// hierarchy, scenes, camera, physics raycast, Resources, Time, Screen and
// Input, which are not here: only what EditorPossess and its host call,
// each doing the plain thing its name says. StandIn is not Unity's: it is
// the one call that runs a frame, and the one that loads an asset.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public enum KeyCode { None, Space, C, F, Mouse0, Mouse1 }

    public enum QueryTriggerInteraction { Collide = 2 }

    public class Object
    {
        // Every live object of a scene or loaded as an asset.
        internal static readonly List<Object> Loaded = new List<Object>();
        private bool _destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        private static bool IsNull(Object o) => (object)o == null || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : (object)a == b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => this == other as Object;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction is immediate here. Unity waits until the end of the frame, so there the
        /// object still compares non-null for the rest of the current frame's code.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (IsNull(o))
            {
                return;
            }
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                foreach (Component c in go.components.ToArray())
                {
                    Destroy(c);
                }
                go.transform.SetParent(null, true);
            }
            else if (o is Component component)
            {
                component.gameObject.components.Remove(component);
            }
            o._destroyed = true;
            Loaded.Remove(o);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? ((Component)o).gameObject;
            go.transform.root.gameObject.ownScene = new Scene("DontDestroyOnLoad");
        }

        /// <summary>
        /// Every instance field is copied here, private and non-serialized ones too, and arrays and
        /// lists end up shared with the original. Unity copies only serialized fields and gives
        /// each copy its own arrays.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            // Copy the hierarchy, then point references into it at the copies.
            var copies = new Dictionary<Object, Object>();
            GameObject copy = original.Copy(null, copies);
            foreach (Component c in copies.Values.OfType<Component>())
            {
                foreach (FieldInfo field in Fields(c.GetType()))
                {
                    if (field.GetValue(c) is Object target && copies.TryGetValue(target, out Object mapped))
                    {
                        field.SetValue(c, mapped);
                    }
                }
            }
            return copy;
        }

        // The fields a component's own classes declare, below Component.
        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return field;
                }
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // Active objects of the scenes only.
        public static T[] FindObjectsOfType<T>() where T : Object => Loaded.OfType<T>()
            .Where(o => (o as GameObject ?? ((Component)(Object)o).gameObject).InScene).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Scene ownScene = new Scene("UnitCreator");
        private bool _active = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Loaded.Add(this);
            // Of the listed types only RectTransform is honoured here. Unity adds a component of
            // each type given.
            Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        }

        public Transform transform { get; private set; }
        public Scene scene => transform.root.gameObject.ownScene;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => activeInHierarchy && scene.IsValid();

        /// <summary>
        /// No OnEnable or OnDisable runs here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        private Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            Loaded.Add(c);
            if (c is Transform t)
            {
                transform = t;
            }
            // Awake runs here even on an inactive object, where Unity waits until the object is
            // active. OnEnable and Start are never called, unlike Unity.
            c.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return new T[0];
            }
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        /// <summary>
        /// Activity is ignored here, where Unity skips components on inactive objects by default.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            T found = GetComponent<T>();
            return found != null || transform.parent == null ? found : transform.parent.gameObject.GetComponentInParent<T>();
        }

        internal GameObject Copy(Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name) { _active = _active };
            copies[this] = copy;
            copies[transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components.Where(c => !(c is Transform)))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType());
                foreach (FieldInfo field in Fields(c.GetType()))
                {
                    field.SetValue(clone, field.GetValue(c));
                }
                // Each copy's Awake runs here, before its children exist and before references are
                // remapped. Unity calls Awake only after the whole copy is built.
                copies[c] = copy.Attach(clone);
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.Copy(copy.transform, copies);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 oldPosition = position;
            Quaternion oldRotation = rotation;
            _parent?.children.Remove(this);
            _parent = newParent;
            _parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = oldPosition;
                rotation = oldRotation;
            }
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

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    // Layout is the renderer's work: the anchors are only kept.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        // Perspective projection: x and y in pixels from the bottom left,
        // z the depth along the view.
        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            float focal = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(Screen.width * 0.5f + local.x * focal / local.z,
                Screen.height * 0.5f + local.y * focal / local.z, local.z);
        }
    }

    public class Canvas : Behaviour
    {
    }

    public class Rigidbody : Component
    {
        public Vector3 position => transform.position;
    }

    public class Renderer : Component
    {
        public Bounds bounds { get; set; }
    }

    // A box along the world axes, centred on the object.
    public class Collider : Component
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// size ignores the transform's scale and rotation here, where the bounds of Unity's box
        /// collider follow both.
        /// </summary>
        public Bounds bounds => new Bounds(transform.TransformPoint(center), size);
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        // The nearest collider box that the ray enters within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            Vector3 ray = direction.normalized;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                Bounds box = collider.bounds;
                float near = 0f, far = maxDistance;
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    if (Math.Abs(ray[axis]) < 1e-6f)
                    {
                        far = origin[axis] < box.min[axis] || origin[axis] > box.max[axis] ? -1f : far;
                        continue;
                    }
                    float a = (box.min[axis] - origin[axis]) / ray[axis];
                    float b = (box.max[axis] - origin[axis]) / ray[axis];
                    near = Math.Max(near, Math.Min(a, b));
                    far = Math.Min(far, Math.Max(a, b));
                }
                if (near <= far)
                {
                    hitInfo.collider = collider;
                    maxDistance = near;
                }
            }
            return hitInfo.collider != null;
        }
    }

    public static class Resources
    {
        // Inactive objects and loaded assets too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Loaded.OfType<T>().ToArray();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> HeldBefore = new HashSet<KeyCode>();
        internal static Vector2 Mouse;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !HeldBefore.Contains(key);
        /// <summary>
        /// Axis names other than these give 0 here, where Unity throws for an axis that is not set
        /// up.
        /// </summary>
        public static float GetAxis(string axisName) => axisName == "Mouse X" ? Mouse.x : axisName == "Mouse Y" ? Mouse.y : 0f;
    }

    public static class StandIn
    {
        // Runs one frame: advances Time, takes the keys held and the mouse
        // motion for Input, then calls Update, LateUpdate and OnGUI on each
        // enabled behaviour of an active object.
        public static void RunFrame(float deltaTime, Vector2 mouse, IEnumerable<KeyCode> keys)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Input.HeldBefore = Input.Held;
            Input.Held = new HashSet<KeyCode>(keys);
            Input.Mouse = mouse;
            GUI.Drawn.Clear();
            // OnGUI runs once per frame here. Unity calls it for each GUI event, at least once for
            // layout and once for repaint.
            foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                foreach (Behaviour behaviour in Object.FindObjectsOfType<Behaviour>())
                {
                    if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    {
                        behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            ?.Invoke(behaviour, null);
                    }
                }
            }
        }

        // Makes a built object a loaded asset: it leaves the scene.
        public static void LoadAsset(GameObject asset) => asset.ownScene = default(Scene);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) => this.name = name;

        public string name { get; }
        public bool IsValid() => name != null;
    }
}
