// Stand-in for the Unity engine: objects, components, transforms, renderers, meshes, input, the frame loop
// and scene loading, as far as the plug-in and the example host use them. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public enum KeyCode
    {
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public class Object : Il2CppSystem.Object
    {
        private static int lastInstanceId;
        private int instanceId = ++lastInstanceId;
        private bool destroyed;

        public virtual string name { get; set; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        // A destroyed object compares equal to null, as in Unity
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = IsGone(a);
            bool bGone = IsGone(b);
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object target && this == target;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Destroys at once, unlike Unity, which destroys at the end of the frame. A GameObject is
        /// first taken off its parent, and then its whole subtree is destroyed.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (IsGone(target))
            {
                return;
            }

            if (target is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                gameObject.DestroyTree();
                return;
            }

            (target as Component)?.gameObject.Components.Remove((Component)target);
            target.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Flags a child object too, with no warning, whereas Unity warns that it only works on
            // root objects. LoadScene still destroys such a child along with its root.
            var gameObject = target as GameObject ?? ((Component)target).gameObject;
            gameObject.KeptOnLoad = true;
        }

        // Copies the object with its children and components; references to objects inside the copy
        // point to their copies
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copies = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            // The copy keeps the original's name, unlike Unity, which appends (Clone) to the name
            // of an instantiated object.
            var copy = original.CopyTree(copies);
            foreach (var component in copies.Values.OfType<Component>())
            {
                component.PointAtCopies(copies);
            }
            copy.transform.SetParent(parent, false);
            return copy;
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return new Il2CppReferenceArray<T>(GameObject.Live
                .Where(gameObject => includeInactive || gameObject.activeInHierarchy)
                .SelectMany(gameObject => gameObject.Components.OfType<T>())
                .ToArray());
        }

        internal void Destroyed()
        {
            destroyed = true;
        }

        internal void RenewInstanceId()
        {
            instanceId = ++lastInstanceId;
        }

        private static bool IsGone(Object target)
        {
            return ReferenceEquals(target, null) || target.destroyed;
        }
    }

    public class GameObject : Object
    {
        internal static readonly System.Collections.Generic.List<GameObject> Live = new System.Collections.Generic.List<GameObject>();
        internal readonly System.Collections.Generic.List<Component> Components = new System.Collections.Generic.List<Component>();
        internal bool KeptOnLoad;
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Live.Add(this);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            // The IL2CPP runtime only makes classes that were injected into it
            if (typeof(T).Assembly != typeof(GameObject).Assembly && !Il2CppRuntime.InjectedTypes.Contains(typeof(T)))
            {
                throw new InvalidOperationException("Class " + typeof(T).FullName + " is not registered in Il2Cpp");
            }

            var pointerConstructor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var component = pointerConstructor != null
                ? (T)pointerConstructor.Invoke(new object[] { IntPtr.Zero })
                : (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return transform.GetComponentsInChildren<T>(includeInactive);
        }

        internal GameObject CopyTree(Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name);
            copy.hideFlags = hideFlags;
            copy.layer = layer;
            copy.active = active;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copies[this] = copy;
            copies[transform] = copy.transform;

            foreach (var component in Components.Where(component => component != transform))
            {
                copies[component] = component.CopyTo(copy);
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.CopyTree(copies).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal void DestroyTree()
        {
            while (transform.childCount > 0)
            {
                var child = transform.GetChild(0);
                child.SetParent(null, false);
                child.gameObject.DestroyTree();
            }

            foreach (var component in Components)
            {
                component.Destroyed();
            }
            Components.Clear();
            Live.Remove(this);
            Destroyed();
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new System.Collections.Generic.List<T>();
            transform.Collect(includeInactive, found);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        internal Component CopyTo(GameObject owner)
        {
            // Copies every field, private and unserialized ones included, unlike Unity, which
            // copies only serialized fields when instantiating. PointAtCopies then remaps all of
            // them.
            var copy = (Component)MemberwiseClone();
            copy.RenewInstanceId();
            owner.Attach(copy);
            return copy;
        }

        internal void PointAtCopies(Dictionary<Object, Object> copies)
        {
            Func<object, object> copyOf = value => value is Object target && copies.TryGetValue(target, out var copy) ? copy : value;
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(this);
                    field.SetValue(this, value is ICopyableList list ? list.CopyWith(copyOf) : copyOf(value));
                }
            }
        }
    }

    public class Transform : Component
    {
        private readonly System.Collections.Generic.List<Transform> children = new System.Collections.Generic.List<Transform>();

        public Transform parent { get; private set; }

        public int childCount { get { return children.Count; } }

        public Vector3 localPosition { get; set; } = Vector3.zero;

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
        }

        public Vector3 lossyScale
        {
            get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            // Only position and rotation are kept here, unlike Unity, which also adjusts the local
            // scale to keep the world scale.
            if (worldPositionStays)
            {
                position = worldPosition;
                localRotation = newParent == null ? worldRotation : Quaternion.Inverse(newParent.rotation) * worldRotation;
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = parent == null ? point : parent.InverseTransformPoint(point);
            return Vector3.Divide(Quaternion.Inverse(localRotation) * (local - localPosition), localScale);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            var local = localRotation * Vector3.Scale(localScale, vector);
            return parent == null ? local : parent.TransformVector(local);
        }

        internal void Collect<T>(bool includeInactive, System.Collections.Generic.List<T> found) where T : Component
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
            {
                return;
            }

            found.AddRange(gameObject.Components.OfType<T>());
            foreach (var child in children)
            {
                child.Collect(includeInactive, found);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr pointer)
        {
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Material : Object
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public bool forceRenderingOff { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public uint renderingLayerMask { get; set; } = 1;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new Il2CppReferenceArray<Material>(new Material[0]);

        // The world box around the corners of the mesh's box
        public Bounds bounds
        {
            get
            {
                var mesh = DrawnMesh();
                var result = new Bounds(transform.position, Vector3.zero);
                if (mesh == null)
                {
                    return result;
                }

                var box = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var corner = box.center + Vector3.Scale(box.extents, new Vector3(
                        (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    if (i == 0)
                    {
                        result = new Bounds(transform.TransformPoint(corner), Vector3.zero);
                    }
                    result.Encapsulate(transform.TransformPoint(corner));
                }
                return result;
            }
        }

        internal virtual Mesh DrawnMesh()
        {
            return null;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh()
        {
            var filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh DrawnMesh()
        {
            return sharedMesh;
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }

        internal static void NextFrame()
        {
            frameCount++;
        }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return KeysDown.Contains(key);
        }
    }

    // What the engine does between the host's calls: run a frame, load a scene
    public static class Engine
    {
        public static void RunFrame(params KeyCode[] keysDown)
        {
            Time.NextFrame();
            Input.KeysDown.UnionWith(keysDown);
            foreach (var gameObject in GameObject.Live.ToArray())
            {
                foreach (var behaviour in gameObject.Components.OfType<MonoBehaviour>().ToArray())
                {
                    if (gameObject.activeInHierarchy)
                    {
                        // Only Update is called, for behaviours on active objects. Unity also
                        // calls Start before the first Update and LateUpdate after it, and skips
                        // disabled behaviours.
                        behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            ?.Invoke(behaviour, null);
                    }
                }
            }
            Input.KeysDown.Clear();
        }

        // Destroys every object but those kept with DontDestroyOnLoad
        public static void LoadScene()
        {
            foreach (var gameObject in GameObject.Live.Where(gameObject => gameObject.transform.parent == null && !gameObject.KeptOnLoad).ToArray())
            {
                Object.Destroy(gameObject);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }

    public enum LightProbeUsage
    {
        Off,
        BlendProbes,
    }
}
