// Stand-in for the Unity engine, which can't run here: live objects, materials, textures that
// hold real pixels (rows from the bottom), meshes, scene loads and the keyboard, as the plugin
// calls them, plus the host's calls that drive them (LoadScene, RunFrame). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();

        public Object() => Live.Add(this);

        public string name { get; set; } = "";

        /// <summary>
        /// The object leaves the live list at once in this stub, while Unity destroys it only after
        /// the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => Live.Remove(obj);

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name) => this.name = name;

        public Scene scene { get; internal set; }

        /// <summary>Adds the component and calls its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            // Only Awake is called here, while Unity also calls OnEnable and, later, Start on the
            // new component.
            var component = new T { gameObject = this };
            _components.Add(component);
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Host side: runs one frame, calling each live behaviour's Update with the given keys
        /// pressed for that frame only.
        /// </summary>
        public static void RunFrame(params Key[] keys)
        {
            Keyboard.Pressed = keys;
            foreach (var behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                behaviour.Call("Update");
            Keyboard.Pressed = new Key[0];
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new() { ["_MainTex"] = null };

        public Texture mainTexture
        {
            get => _textures["_MainTex"];
            set => _textures["_MainTex"] = value;
        }

        public string[] GetTexturePropertyNames() => _textures.Keys.ToArray();
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var tex) ? tex : null;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        /// <summary>
        /// Only texture properties count here, while Unity's HasProperty answers for any property
        /// of the material's shader.
        /// </summary>
        public bool HasProperty(string name) => _textures.ContainsKey(name);
    }

    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }

    public class Texture : Object
    {
        internal Color[] Pixels = new Color[0];

        public int width { get; private set; }
        public int height { get; private set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color[w * h];
        }

        /// <summary>Samples between the four nearest pixel centres, clamped at the edges.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - .5f, fy = v * height - .5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color At(int x, int y) => Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
            return Color.Lerp(Color.Lerp(At(x0, y0), At(x0 + 1, y0), tx),
                Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored here and every texture holds float
        /// colours, while Unity stores pixels in the given format, with mipmaps when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        public Color[] GetPixels() => (Color[])Pixels.Clone();

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(colors, row * blockWidth, Pixels, (y + row) * width + x, blockWidth);
        }

        /// <summary>Copies the source rectangle of RenderTexture.active into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
                Array.Copy(src.Pixels, ((int)source.y + row) * src.width + (int)source.x,
                    Pixels, (destY + row) * width + destX, (int)source.width);
        }

        /// <summary>Nothing to upload here.</summary>
        public void Apply(bool updateMipmaps) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Each call makes a new texture here, ignoring the depth buffer, format and colour
            // space, while Unity reuses pooled temporaries that match.
            var rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Draws the source scaled over the whole target, which becomes the active one.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] =
                        source.GetPixelBilinear((x + .5f) / dest.width, (y + .5f) / dest.height);
            RenderTexture.active = dest;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG into the texture at the image's size; false for data that is no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult img;
            // markNonReadable is ignored here, while in Unity passing true frees the CPU copy, so
            // GetPixels no longer works on the texture.
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (InvalidOperationException) { return false; }

            tex.Resize(img.Width, img.Height);
            for (int i = 0; i < tex.Pixels.Length; i++)
            {
                // The decoder gives rows from the top; the texture keeps them from the bottom.
                int x = i % img.Width, y = img.Height - 1 - i / img.Width, s = 4 * i;
                tex.Pixels[y * img.Width + x] = new Color(img.Data[s] / 255f, img.Data[s + 1] / 255f,
                    img.Data[s + 2] / 255f, img.Data[s + 3] / 255f);
            }
            return true;
        }
    }

    public class Mesh : Object
    {
        /// <summary>
        /// The array itself is kept and handed back here, while Unity's getter returns a copy of
        /// the vertex positions.
        /// </summary>
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; private set; }

        public void RecalculateBounds() => bounds = new Bounds
        {
            min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z)),
            max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z))
        };

        /// <summary>Nothing is lit here.</summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Bounds
    {
        public Vector3 min, max;

        public Vector3 center => new((min.x + max.x) / 2, (min.y + max.y) / 2, (min.z + max.z) / 2);
        public Vector3 size => new(max.x - min.x, max.y - min.y, max.z - min.z);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// t is not clamped here, so values outside 0 to 1 extrapolate, while Unity's Color.Lerp
        /// clamps t to that range.
        /// </summary>
        public static Color Lerp(Color x, Color y, float t) =>
            new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }

        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Host side: every game object not yet in a scene goes into a newly loaded scene, then
        /// sceneLoaded is raised.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // Objects from earlier loads stay live here, while a single-mode load in Unity
            // destroys the objects of the scenes it replaces.
            var scene = new Scene { name = sceneName };
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (!go.scene.IsValid()) go.scene = scene;
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        internal static Key[] Pressed = new Key[0];

        /// <summary>The connected keyboard, set by the host; null when there is none.</summary>
        public static Keyboard current { get; set; }

        public KeyControl this[Key key] => new() { wasPressedThisFrame = Array.IndexOf(Pressed, key) >= 0 };
    }
}
