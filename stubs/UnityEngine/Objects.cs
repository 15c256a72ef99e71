// Stand-in for the Unity engine: objects, components, camera, meshes and text, written from the
// game's call sites. Objects live in the stand-in's scene (see StandIn.Engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        public string name { internal get; set; }

        /// <summary>
        /// These operators compare references only, unlike Unity, whose == also reports a destroyed
        /// object as equal to null.
        /// </summary>
        public static bool operator ==(Object x, Object y) => ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !ReferenceEquals(x, y);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool ActiveSelf = true;

        public string tag { internal get; set; } = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Components.Add(transform);
            Engine.Objects.Add(this);
        }

        internal bool ActiveInHierarchy =>
            ActiveSelf && (transform.Parent == null || transform.Parent.gameObject.ActiveInHierarchy);

        /// <summary>Adds the component, and those it requires first; a behaviour's Awake runs at once.</summary>
        public T AddComponent<T>() where T : Component
        {
            return (T)Add(typeof(T));
        }

        Component Add(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type required in need.Types)
                    if (Find(required) == null) Add(required);

            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.Awaken(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            return (T)(object)Find(typeof(T));
        }

        Component Find(Type type)
        {
            foreach (Component c in Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        /// <summary>
        /// Only the flag changes in this stub, unlike Unity, which also runs OnEnable or OnDisable
        /// on the object's behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            ActiveSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            name = owner.name;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal Transform Parent;
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;

        public Vector3 position
        {
            // The world position applies only the parents' rotations and offsets, because this
            // Transform has no scale, unlike Unity, where a parent's scale also stretches the
            // child's local position.
            get => Parent == null ? _localPosition : Parent.position + Quaternion.Rotate(Parent.WorldRotation, _localPosition);
            set => _localPosition = Parent == null ? value : Quaternion.Rotate(Inverse(Parent.WorldRotation), value - Parent.position);
        }

        public Vector3 localPosition
        {
            set => _localPosition = value;
        }

        public Quaternion rotation
        {
            set => _localRotation = Parent == null ? value : Quaternion.Multiply(Inverse(Parent.WorldRotation), value);
        }

        public Quaternion localRotation
        {
            set => _localRotation = value;
        }

        internal Quaternion WorldRotation => Parent == null ? _localRotation : Quaternion.Multiply(Parent.WorldRotation, _localRotation);

        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            Quaternion turn = WorldRotation;
            Parent = parent;
            if (!worldPositionStays) return;
            position = world;
            rotation = turn;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal object Waiting;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }
    }

    public class AsyncOperation
    {
        internal Func<bool> Done = () => true;

        public bool isDone => Done();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] Types;

        public RequireComponent(Type requiredComponent)
        {
            Types = new[] { requiredComponent };
        }
    }

    public enum CameraClearFlags
    {
        SolidColor
    }

    /// <summary>An orthographic camera looking down +z, with no rotation: the only kind the board uses.</summary>
    public class Camera : Component
    {
        public bool orthographic { internal get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { internal get; set; }
        public Color backgroundColor { internal get; set; }

        public static Camera main
        {
            get
            {
                foreach (GameObject go in Engine.Objects)
                    if (go.tag == "MainCamera" && go.ActiveInHierarchy && go.GetComponent<Camera>() is Camera cam)
                        return cam;
                return null;
            }
        }

        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>World units per screen pixel.</summary>
        float UnitsPerPixel => orthographicSize * 2f / Screen.height;

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 eye = transform.position;
            return new Vector3(eye.x + (position.x - Screen.width * 0.5f) * UnitsPerPixel,
                               eye.y + (position.y - Screen.height * 0.5f) * UnitsPerPixel,
                               eye.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 eye = transform.position;
            return new Vector3(Screen.width * 0.5f + (position.x - eye.x) / UnitsPerPixel,
                               Screen.height * 0.5f + (position.y - eye.y) / UnitsPerPixel,
                               position.z - eye.z);
        }
    }

    public class Mesh : Object
    {
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<Color32> Colors = new List<Color32>();
        internal readonly List<int> Triangles = new List<int>();

        public IndexFormat indexFormat { internal get; set; }

        public void Clear()
        {
            Vertices.Clear();
            Colors.Clear();
            Triangles.Clear();
        }

        public void MarkDynamic()
        {
        }

        /// <summary>
        /// Like MarkDynamic, this does nothing in this stub, unlike Unity, which recomputes the
        /// mesh bounds from the vertices.
        /// </summary>
        public void RecalculateBounds()
        {
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            Vertices.Clear();
            Vertices.AddRange(inVertices);
        }

        public void SetColors(List<Color32> inColors)
        {
            Colors.Clear();
            Colors.AddRange(inColors);
        }

        /// <summary>
        /// The submesh argument is ignored and one index list replaces any earlier one, unlike
        /// Unity, which sets the triangles of the named submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            Triangles.Clear();
            Triangles.AddRange(triangles);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { internal get; set; }
    }

    public class Renderer : Component
    {
        public bool receiveShadows { internal get; set; }
        public Material sharedMaterial { internal get; set; }
        public ShadowCastingMode shadowCastingMode { internal get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        /// <summary>
        /// Every name gives a new shader here, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            name = shader?.name;
        }

        public Texture mainTexture { internal get; set; }
    }

    public class Texture : Object
    {
        internal int Width;
        internal int Height;
    }

    public class Texture2D : Texture
    {
        static Texture2D _white;

        public Texture2D(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public static Texture2D whiteTexture => _white ?? (_white = new Texture2D(4, 4) { name = "white" });
    }

    public struct CharacterInfo
    {
        public int advance { get; internal set; }
    }

    /// <summary>A font with one plain estimate for every glyph: six tenths of the size.</summary>
    public class Font : Object
    {
        public Material material { get; } = new Material(Shader.Find("GUI/Text Shader"));

        public void RequestCharactersInTexture(string characters, int size)
        {
        }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
        {
            info = new CharacterInfo { advance = (int)Math.Round(size * (ch == ' ' ? 0.3 : 0.6)) };
            // Always reports success, unlike Unity, which returns false for a character not yet
            // placed in the font texture (the request above does nothing here).
            return true;
        }
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var resource = (T)Activator.CreateInstance(typeof(T), true);
            resource.name = path;
            return resource;
        }
    }

    public enum TextAlignment
    {
        Left,
        Center,
        Right
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        MiddleLeft,
        MiddleCenter,
        MiddleRight
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { internal get; set; }
        public Color color { internal get; set; } = Color.white;
        public float characterSize { internal get; set; } = 1f;
        public Font font { internal get; set; }
        public int fontSize { internal get; set; }
        public TextAlignment alignment { internal get; set; }
        public TextAnchor anchor { internal get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt32
    }

    public enum ShadowCastingMode
    {
        Off
    }
}
