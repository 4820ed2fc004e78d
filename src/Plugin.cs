/*
 * A BepInEx plugin that, on every scene load and whenever the reload key is pressed, walks all
 * loaded materials and replaces game images with files from two folders next to the plugin. Any
 * texture whose name matches a file in Texturas is swapped in place. Materials named after an
 * atlas in PaintingSlots get a rebuilt atlas with the images from Cuadros pasted into their slots.
 * Objects whose swapped texture is listed in SquareTextures then get a square plate mesh. The
 * dictionaries record every original texture and mesh, so a rebuild can restore and destroy what
 * was created before applying everything again.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace GWYFCustomPaintings;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "rendalor.gwyf.custompaintings";
    public const string Name = "GWYF Custom Paintings";
    public const string Version = "0.4.0";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> CropToFill;
    internal static ConfigEntry<Key> ReloadKey;
    internal static ConfigEntry<int> AtlasScale;
    internal static ConfigEntry<string> SquareTextures;

    private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg" };

    private string _imagesDir;
    private string _texturesDir;

    /// <summary>
    /// Keyed by atlas material name and never cleared, so a rebuild always starts from the game's
    /// texture and never from a patched one.
    /// </summary>
    private readonly Dictionary<string, Texture> _originals = new();
    /// <summary>
    /// A null value means the atlas has no custom images; it is still cached so the atlas is not
    /// rebuilt until the next reload.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _patched = new();
    /// <summary>
    /// Keyed by original texture name; a cached null means no file was found, so the disk is not
    /// checked again until reload.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _swaps = new();
    private readonly Dictionary<(Material Material, string Property), Texture> _swapped = new();
    private readonly Dictionary<MeshFilter, Mesh> _reshaped = new();
    /// <summary>
    /// Not cleared on reload, so each source mesh gets one square mesh for the whole session.
    /// </summary>
    private readonly Dictionary<Mesh, Mesh> _squareCache = new();

    private void Awake()
    {
        Log = Logger;

        CropToFill = Config.Bind("General", "CropToFill", true,
            "true: la imagen llena el cuadro recortando lo que sobra. false: se estira para caber exacta.");
        ReloadKey = Config.Bind("General", "ReloadKey", Key.F6,
            "Tecla para recargar las imágenes de la carpeta Cuadros sin reiniciar el juego.");
        SquareTextures = Config.Bind("Texturas", "SquareTextures",
            "T_JeffBooth_Image",
            "Texturas (separadas por coma) cuyos objetos se cambian por una placa " +
            "cuadrada cuando tienen imagen propia, para que la imagen se vea completa " +
            "en vez de con la silueta original.");
        AtlasScale = Config.Bind("General", "AtlasScale", 2,
            new ConfigDescription(
                "Multiplica la resolución del atlas cuando hay imágenes propias (más nitidez, más memoria).",
                new AcceptableValueRange<int>(1, 4)));

        _imagesDir = Path.Combine(Path.GetDirectoryName(Info.Location), "Cuadros");
        Directory.CreateDirectory(_imagesDir);
        _texturesDir = Path.Combine(Path.GetDirectoryName(Info.Location), "Texturas");
        Directory.CreateDirectory(_texturesDir);

        // ApplyAll(false) keeps the caches, so materials and objects already handled are skipped
        // and only new ones are processed.
        SceneManager.sceneLoaded += (_, _) => ApplyAll(false);
        Log.LogInfo($"{Name} {Version} cargado. Imágenes en: {_imagesDir} y {_texturesDir}");
    }

    private void Update()
    {
        var keyboard = Keyboard.current;
        // Keyboard.current is null when no keyboard is present.
        if (keyboard != null && keyboard[ReloadKey.Value].wasPressedThisFrame)
        {
            Log.LogInfo("Recargando cuadros...");
            ApplyAll(true);
        }
    }

    // ------------------------------------------------------------------
    // aplicación
    // ------------------------------------------------------------------

    private void ApplyAll(bool rebuild)
    {
        // Restores the original textures and meshes and destroys the created textures, so the pass
        // below reads the folders again from scratch.
        if (rebuild)
        {
            foreach (var tex in _patched.Values)
                if (tex != null) Destroy(tex);
            _patched.Clear();
            foreach (var entry in _swapped)
                if (entry.Key.Material != null)
                    entry.Key.Material.SetTexture(entry.Key.Property, entry.Value);
            _swapped.Clear();
            foreach (var tex in _swaps.Values)
                if (tex != null) Destroy(tex);
            _swaps.Clear();
            foreach (var entry in _reshaped)
                if (entry.Key != null) entry.Key.sharedMesh = entry.Value;
            _reshaped.Clear();
        }

        // FindObjectsOfTypeAll also returns materials that are loaded but not used in the open
        // scene.
        foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
        {
            SwapTextures(mat);

            var atlas = FindAtlas(mat.name);
            if (atlas == null) continue;

            if (!_patched.TryGetValue(atlas.MaterialName, out var tex))
            {
                var original = GetOriginal(atlas.MaterialName, mat);
                if (original == null) continue;
                tex = BuildAtlas(atlas, original);
                _patched[atlas.MaterialName] = tex;
            }

            // With no custom images, tex is null and the saved original is used, so removing every
            // image and reloading puts the game's atlas back.
            var target = tex != null ? tex : _originals[atlas.MaterialName];
            if (mat.mainTexture != target)
                SetTexture(mat, target);
        }

        ReshapeMeshes();
    }

    /// <summary>
    /// Los objetos cuyo material lleve una textura en la lista recibirán una
    /// malla cuadrada, para que la imagen se vea completa y no cortada por
    /// una silueta (el cuadro del CD del jukebox).
    /// </summary>
    private void ReshapeMeshes()
    {
        var targets = new HashSet<string>();
        foreach (var t in SquareTextures.Value.Split(','))
            if (t.Trim().Length > 0) targets.Add(t.Trim());

        var materials = new HashSet<Material>();
        // Entry values hold the original textures, so names are matched against the game's texture
        // names, and only materials that really got a swap qualify.
        foreach (var entry in _swapped)
            if (entry.Value != null && targets.Contains(entry.Value.name))
                materials.Add(entry.Key.Material);
        if (materials.Count == 0) return;

        int changed = 0;
        foreach (var mf in Resources.FindObjectsOfTypeAll<MeshFilter>())
        {
            // An invalid scene means the filter belongs to an asset rather than to an object in a
            // loaded scene.
            if (!mf.gameObject.scene.IsValid() || mf.sharedMesh == null) continue;
            if (_reshaped.ContainsKey(mf)) continue;

            var mr = mf.GetComponent<MeshRenderer>();
            if (mr == null) continue;

            bool match = false;
            foreach (var m in mr.sharedMaterials)
                if (m != null && materials.Contains(m)) { match = true; break; }
            if (!match) continue;

            if (!_squareCache.TryGetValue(mf.sharedMesh, out var square))
                _squareCache[mf.sharedMesh] = square = BuildSquare(mf.sharedMesh);

            _reshaped[mf] = mf.sharedMesh;
            mf.sharedMesh = square;
            changed++;
        }

        if (changed > 0)
            Log.LogInfo($"{changed} objeto(s) cambiados a placa cuadrada");
    }

    private static Mesh BuildSquare(Mesh original)
    {
        // Builds a square of side min(width, height) centred on the XY bounds, for example bounds
        // of 2 by 1 give a 1 by 1 square around the same centre.
        var b = original.bounds;
        float half = Mathf.Min(b.size.x, b.size.y) / 2f;
        // One quad sits at each Z extreme of the bounds.
        float z0 = b.min.z, z1 = b.max.z;
        float cx = b.center.x, cy = b.center.y;
        float x0 = cx - half, x1 = cx + half;
        float y0 = cy - half, y1 = cy + half;

        var mesh = new Mesh { name = original.name + "_Square" };
        mesh.vertices = new[]
        {
            new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x0, y1, z0),
            new Vector3(x0, y0, z1), new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1)
        };
        // The back quad's U runs reversed so the image is not mirrored when seen from that side.
        mesh.uv = new[]
        {
            new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1),
            new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1)
        };
        // The two quads use opposite winding, so each is visible from the opposite side.
        mesh.triangles = new[]
        {
            0, 2, 1, 0, 3, 2,
            4, 5, 6, 4, 6, 7
        };
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Cambia las texturas sueltas (como las de CD del jukebox) por la
    /// imagen que se tenga en Texturas/ con el mismo nombre.
    /// </summary>
    private void SwapTextures(Material mat)
    {
        foreach (var prop in mat.GetTexturePropertyNames())
        {
            var original = mat.GetTexture(prop);
            if (original == null) continue;
            // Skips pairs already replaced, which happens when ApplyAll runs again on a later
            // scene load.
            if (_swapped.ContainsKey((mat, prop))) continue;

            if (!_swaps.TryGetValue(original.name, out var tex))
            {
                tex = LoadImage(_texturesDir, original.name, true);
                if (tex != null)
                {
                    tex.name = original.name + "_Custom";
                    Log.LogInfo($"Textura {original.name} reemplazada");
                }
                _swaps[original.name] = tex;
            }
            if (tex == null) continue;

            // The original is recorded before the swap so a rebuild can put it back.
            _swapped[(mat, prop)] = original;
            mat.SetTexture(prop, tex);
        }
    }

    private static PaintingSlots.Atlas FindAtlas(string materialName)
    {
        // Strips the suffix Unity adds to runtime copies of a material, so copies match the same
        // atlas.
        var name = materialName.Replace(" (Instance)", "");
        foreach (var a in PaintingSlots.All)
            if (a.MaterialName == name) return a;
        return null;
    }

    /// <summary>
    /// Textura original del atlas. La primera vez se toma del material y se
    /// guarda para poder revertir.
    /// </summary>
    private Texture GetOriginal(string key, Material mat)
    {
        // Only the first texture seen for a key is kept.
        if (_originals.TryGetValue(key, out var saved)) return saved;
        var tex = mat.mainTexture;
        if (tex == null) return null;
        _originals[key] = tex;
        return tex;
    }

    private static void SetTexture(Material mat, Texture tex)
    {
        mat.mainTexture = tex;
        // Also sets the usual main-texture properties of the built-in and URP shaders when the
        // material has them.
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
    }

    private Texture2D BuildAtlas(PaintingSlots.Atlas atlas, Texture original)
    {
        var custom = new List<(PaintingSlot slot, Texture2D image)>();
        foreach (var slot in atlas.Slots)
        {
            var img = LoadImage(_imagesDir, slot.Id, false);
            if (img != null) custom.Add((slot, img));
        }
        // Null tells ApplyAll to keep the original texture.
        if (custom.Count == 0) return null;

        // The atlas is square; with RefSize 1024 and AtlasScale 2 it is 2048 pixels a side, unless
        // the original is wider.
        int target = Mathf.Max(original.width, atlas.RefSize * AtlasScale.Value);
        var copy = ReadableCopy(original, target, target);
        // For a 2048 copy and RefSize 1024 the scale is 2, so casino_03 lands at x 664 with width
        // 498.
        float scale = copy.width / (float)atlas.RefSize;

        foreach (var (slot, img) in custom)
        {
            int w = Mathf.RoundToInt(slot.W * scale);
            int h = Mathf.RoundToInt(slot.H * scale);
            int x = Mathf.RoundToInt(slot.X * scale);
            // Slot Y counts from the top but texture rows count from the bottom; casino_01 at
            // scale 2 gives y = 2048 - 18 - 540 = 1490.
            int y = copy.height - Mathf.RoundToInt(slot.Y * scale) - h;
            copy.SetPixels(x, y, w, h, Resample(img, w, h, CropToFill.Value));
            // The loaded image is no longer needed once its pixels are in the atlas.
            Destroy(img);
            Log.LogInfo($"  {slot.Id} reemplazado");
        }

        // Regenerates the mipmaps and uploads the pixels to the GPU.
        copy.Apply(true);
        copy.name = original.name + "_Custom";
        Log.LogInfo($"{atlas.MaterialName}: {custom.Count} cuadro(s) personalizados");
        return copy;
    }

    // ------------------------------------------------------------------
    // imágenes
    // ------------------------------------------------------------------

    private Texture2D LoadImage(string dir, string id, bool mipmaps)
    {
        // Extensions are tried in order, so a .png wins over a .jpg with the same name.
        foreach (var ext in Extensions)
        {
            var path = Path.Combine(dir, id + ext);
            if (!File.Exists(path)) continue;

            // The 2x2 size is replaced by the image's size when LoadImage succeeds.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
            try
            {
                // The second argument of LoadImage is markNonReadable, so swapped textures (true)
                // drop their CPU copy while slot images (false) stay readable for GetPixelBilinear
                // in Resample.
                if (tex.LoadImage(File.ReadAllBytes(path), mipmaps)) return tex;
                Log.LogWarning($"No se pudo leer {path}");
            }
            catch (System.Exception e)
            {
                Log.LogWarning($"Error leyendo {path}: {e.Message}");
            }
            // Reached only on failure; the texture is freed and the next extension is tried.
            Destroy(tex);
        }
        return null;
    }

    private static Texture2D ReadableCopy(Texture src, int width, int height)
    {
        // A GPU blit scales the source to the requested size and gives pixels that can be read
        // back even when the source texture is not readable.
        var rt = RenderTexture.GetTemporary(width, height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var previous = RenderTexture.active;
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;

        var copy = new Texture2D(width, height, TextureFormat.RGBA32, true);
        copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);

        // The previously active render target is restored so rendering elsewhere is not affected.
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);
        return copy;
    }

    /// <summary>
    /// Remuestreo bilineal de la imagen al tamaño del hueco. crop=true recorta
    /// lo que sobra sin deformar; crop=false la estira hasta el borde.
    /// </summary>
    private static Color[] Resample(Texture2D img, int w, int h, bool crop)
    {
        float u0 = 0f, v0 = 0f, us = 1f, vs = 1f;
        if (crop)
        {
            float imgAspect = img.width / (float)img.height;
            float slotAspect = w / (float)h;
            // Example: a 1600x900 image (aspect 1.78) in a 498x540 slot (0.92) gives us ≈ 0.52 and
            // u0 ≈ 0.24, keeping the centre strip.
            if (imgAspect > slotAspect)
            {
                us = slotAspect / imgAspect;
                u0 = (1f - us) / 2f;
            }
            else
            {
                vs = imgAspect / slotAspect;
                v0 = (1f - vs) / 2f;
            }
        }

        var pixels = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            // The half-pixel offset samples pixel centres; row 0 is the bottom row, matching the
            // order SetPixels expects.
            float v = v0 + (y + .5f) / h * vs;
            for (int x = 0; x < w; x++)
                pixels[y * w + x] = img.GetPixelBilinear(u0 + (x + .5f) / w * us, v);
        }
        return pixels;
    }
}
