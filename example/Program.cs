// The host's part, standing in for BepInEx and the game: it loads the plugin, loads a scene of
// blank placeholder art, runs a frame for each key typed on standard input, and writes what each
// material shows to GAME_FOLDER/screen/<material name>.png.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using StbImageWriteSharp;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Color = UnityEngine.Color;

namespace GWYFCustomPaintings.Example;

public static class Program
{
    private static readonly Dictionary<Material, Texture> Shown = new();

    public static void Main(string[] args)
    {
        var cd = Start(args[0]);
        Show(args[0], cd);
        for (string line; (line = Console.ReadLine()?.Trim()) != null;)
        {
            if (!Enum.IsDefined(typeof(Key), line))
            {
                Console.WriteLine($"{line}: no es una tecla");
                continue;
            }
            MonoBehaviour.RunFrame(Enum.Parse<Key>(line));
            Show(args[0], cd);
        }
    }

    /// <summary>
    /// Loads the plugin as BepInEx does, from GAME_FOLDER/BepInEx/plugins with its .cfg in
    /// GAME_FOLDER/BepInEx/config, then loads a scene with both atlases and the jukebox CD on a
    /// 2 by 3 mesh. Returns the CD's mesh filter.
    /// </summary>
    public static MeshFilter Start(string game)
    {
        Paths.PluginPath = Path.Combine(game, "BepInEx", "plugins");
        Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
        Keyboard.current = new Keyboard();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        _ = new Material { name = "Paintings", mainTexture = Blank("Paintings", 1024) };
        _ = new Material { name = "Paintings_Win", mainTexture = Blank("Paintings_Win", 2048) };
        var mesh = new Mesh
        {
            name = "CD",
            vertices = new[] { new Vector3(-1, -1.5f, 0), new Vector3(1, -1.5f, 0), new Vector3(1, 1.5f, 0), new Vector3(-1, 1.5f, 0) }
        };
        mesh.RecalculateBounds();
        var cd = Place("Jukebox_CD", mesh, new Material { name = "CD", mainTexture = Blank("T_JeffBooth_Image", 256) });
        SceneManager.LoadScene("Casino");
        return cd;
    }

    /// <summary>A game object showing the mesh with the materials; returns its mesh filter.</summary>
    public static MeshFilter Place(string name, Mesh mesh, params Material[] materials)
    {
        var go = new GameObject(name);
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        var filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        return filter;
    }

    /// <summary>A grey placeholder for the game's art.</summary>
    public static Texture2D Blank(string name, int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
        tex.SetPixels(0, 0, size, size, Enumerable.Repeat(new Color(.5f, .5f, .5f), size * size).ToArray());
        return tex;
    }

    /// <summary>Writes each material whose texture changed, and prints the CD's mesh size.</summary>
    private static void Show(string game, MeshFilter cd)
    {
        var screen = Directory.CreateDirectory(Path.Combine(game, "screen")).FullName;
        foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
            if (!Shown.TryGetValue(mat, out var tex) || tex != mat.mainTexture)
                Save((Texture2D)(Shown[mat] = mat.mainTexture), Path.Combine(screen, mat.name + ".png"));
        var size = cd.sharedMesh.bounds.size;
        Console.WriteLine($"Malla del CD: {size.x} x {size.y}");
    }

    public static void Save(Texture2D tex, string path)
    {
        var pixels = tex.GetPixels();
        var data = new byte[pixels.Length * 4];
        for (int i = 0; i < pixels.Length; i++)
        {
            // PNG rows run from the top.
            var c = pixels[(tex.height - 1 - i / tex.width) * tex.width + i % tex.width];
            data[4 * i] = (byte)(c.r * 255 + .5f);
            data[4 * i + 1] = (byte)(c.g * 255 + .5f);
            data[4 * i + 2] = (byte)(c.b * 255 + .5f);
            data[4 * i + 3] = (byte)(c.a * 255 + .5f);
        }
        using var file = File.Create(path);
        new ImageWriter().WritePng(data, tex.width, tex.height, ColorComponents.RedGreenBlueAlpha, file);
    }
}
