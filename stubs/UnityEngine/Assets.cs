// Stand-in for the Unity engine: rendering-side objects (canvas, camera, material, sprite,
// texture, light, particles) as plain data holders, and the engine's random numbers. Nothing is
// drawn; values set on them are kept so the plugins can read them back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main;
        /// <summary>Projects straight onto the screen: world x and y are screen pixels, and the
        /// depth is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 origin = transform != null ? transform.position : Vector3.zero;
            return new Vector3(position.x, position.y, position.z - origin.z);
        }
    }

    public class Material : Object
    {
        readonly HashSet<string> properties;

        /// <summary>Not an engine member: a material whose shader has these properties.</summary>
        public Material(params string[] shaderProperties) { properties = new HashSet<string>(shaderProperties); }
        public Material(Material source)
        {
            name = source.name;
            properties = new HashSet<string>(source.properties);
        }
        public bool HasProperty(string property) { return properties.Contains(property); }
        public void SetFloat(string property, float value) { }
        public void SetColor(string property, Color value) { }
        public void EnableKeyword(string keyword) { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public void SetPixels(Color[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite { texture = texture, rect = rect, border = border };
        }
    }

    public class Collider : Component
    {
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.one); } }
    }

    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public float intensity = 1, range = 10, bounceIntensity = 1;
        public LightShadows shadows = LightShadows.Soft;
    }

    public static class Random
    {
        static System.Random source = new System.Random();
        /// <summary>Not an engine member: the values the next draws of value return, in order,
        /// before the random sequence resumes (a test's own call sets it).</summary>
        public static readonly Queue<float> Next = new Queue<float>();
        public static float value { get { return Next.Count > 0 ? Next.Dequeue() : (float)source.NextDouble(); } }
        public static int Range(int min, int max) { return max <= min ? min : source.Next(min, max); }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return GameObject.Live.SelectMany(g => g.Components.Cast<Object>().Prepend(g)).OfType<T>().ToArray();
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen points are canvas units here: a screen-space overlay canvas maps one to
        /// one onto the screen.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera camera)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint)
        {
            return camera != null ? (Vector2)camera.WorldToScreenPoint(worldPoint) : new Vector2(worldPoint.x, worldPoint.y);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
