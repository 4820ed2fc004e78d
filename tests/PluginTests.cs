using System.IO;
using System.Linq;
using GWYFCustomPaintings;
using GWYFCustomPaintings.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

// The stand-ins hold static state: one plugin and one game serve the whole run, and the tests of
// this class run one at a time. Each test puts its files in the folders and presses the reload key.
public class PluginTests
{
    private static readonly Color Red = new(1, 0, 0), Green = new(0, 1, 0), Blue = new(0, 0, 1);
    private static readonly string Game = Path.Combine(Path.GetTempPath(), "gwyf-" + Path.GetRandomFileName());
    private static readonly string Plugins = Path.Combine(Game, "BepInEx", "plugins");
    private static readonly string Cfg = Path.Combine(Game, "BepInEx", "config", Plugin.Guid + ".cfg");
    private static readonly MeshFilter Cd, Cd2, Poster;
    private static readonly Mesh CdMesh, PosterMesh;
    private static readonly Material Paintings, Instance, PosterMat;
    private static readonly Texture Placeholder, Loaded, PosterTex;

    static PluginTests()
    {
        // A user's edit of the .cfg and an image for casino_01, both there before the first start.
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
        File.WriteAllText(Cfg, "[General]\nReloadKey = F5\n");
        Directory.CreateDirectory(Path.Combine(Plugins, "Cuadros"));
        Image("Cuadros/casino_01.png", Red);

        Cd = Program.Start(Game);
        CdMesh = Cd.sharedMesh;
        Paintings = Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == "Paintings");
        Loaded = Paintings.mainTexture;
        Placeholder = Resources.FindObjectsOfTypeAll<Texture>().First(t => t.name == "Paintings");

        // A second scene: a runtime copy of the atlas material, another filter on the CD's mesh,
        // and a poster whose unlisted texture T_Poster sits on a property other than _MainTex.
        Instance = new Material { name = "Paintings (Instance)", mainTexture = Placeholder };
        Cd2 = Program.Place("Jukebox_CD2", Cd.sharedMesh, Cd.GetComponent<MeshRenderer>().sharedMaterials);
        PosterMat = new Material { mainTexture = Program.Blank("T_Base", 4) };
        PosterMat.SetTexture("_EmissionMap", PosterTex = Program.Blank("T_Poster", 4));
        PosterMesh = new Mesh { vertices = new[] { new Vector3(0, 0, 0), new Vector3(4, 1, 0) } };
        PosterMesh.RecalculateBounds();
        Poster = Program.Place("Poster", PosterMesh, PosterMat);
        SceneManager.LoadScene("Extra");
    }

    /// <summary>Writes a PNG two rows high with one column for each colour.</summary>
    private static void Image(string file, params Color[] columns)
    {
        var tex = new Texture2D(columns.Length, 2, TextureFormat.RGBA32, false);
        tex.SetPixels(0, 0, columns.Length, 2, columns.Concat(columns).ToArray());
        Program.Save(tex, Path.Combine(Plugins, file));
    }

    private static void Clear()
    {
        foreach (var dir in new[] { "Cuadros", "Texturas" })
            foreach (var file in Directory.GetFiles(Path.Combine(Plugins, dir))) File.Delete(file);
    }

    /// <summary>Empties both folders, writes the given images and presses the reload key.</summary>
    private static void Reload(params (string file, Color[] columns)[] images)
    {
        Clear();
        foreach (var (file, columns) in images) Image(file, columns);
        MonoBehaviour.RunFrame(Key.F5);
    }

    /// <summary>A pixel of a 2048 atlas, at x and at y from the top.</summary>
    private static Color Pixel(Texture atlas, int x, int y) => ((Texture2D)atlas).GetPixels()[(2047 - y) * 2048 + x];

    [Fact]
    public void LoadBindsTheSettingsKeepingTheUsersEditAndMakesTheFolders()
    {
        var cfg = File.ReadAllText(Cfg);
        Assert.Contains("ReloadKey = F5", cfg);
        foreach (var key in new[] { "CropToFill = True", "AtlasScale = 2", "SquareTextures = T_JeffBooth_Image" })
            Assert.Contains(key, cfg);
        Assert.True(Directory.Exists(Path.Combine(Plugins, "Texturas")));
    }

    [Fact]
    public void SceneLoadPutsTheImageIntoItsSlotOfTheEnlargedAtlas()
    {
        var grey = ((Texture2D)Placeholder).GetPixels()[0];
        Assert.Equal(2048, Loaded.width);
        // casino_01 is at 12, 9, 300 by 270 of 1024: 24..623 across, 18..557 down at scale 2.
        Assert.Equal(Red, Pixel(Loaded, 24, 18));
        Assert.Equal(Red, Pixel(Loaded, 623, 557));
        Assert.Equal(grey, Pixel(Loaded, 24, 17));
        Assert.Equal(grey, Pixel(Loaded, 624, 557));
    }

    [Fact]
    public void LooseTextureIsReplacedOnThePropertyThatHoldsIt()
    {
        Reload(("Texturas/T_Poster.png", new[] { Blue }));
        Assert.Equal(Blue, ((Texture2D)PosterMat.GetTexture("_EmissionMap")).GetPixels()[0]);
        Assert.Equal("T_Base", PosterMat.mainTexture.name);
    }

    [Fact]
    public void ListedTextureWithAnImageTurnsItsObjectsIntoOneSquarePlate()
    {
        Reload(("Texturas/T_JeffBooth_Image.png", new[] { Blue }), ("Texturas/T_Poster.png", new[] { Blue }));
        var bounds = Cd.sharedMesh.bounds;
        Assert.Equal((2f, 2f, 0f, 0f), (bounds.size.x, bounds.size.y, bounds.center.x, bounds.center.y));
        Assert.Same(Cd.sharedMesh, Cd2.sharedMesh);
        Assert.Same(PosterMesh, Poster.sharedMesh);
    }

    [Fact]
    public void ReloadKeyAloneUndoesAllAndAppliesTheFoldersAfresh()
    {
        Reload(("Cuadros/casino_01.png", new[] { Red }), ("Texturas/T_JeffBooth_Image.png", new[] { Blue }),
            ("Texturas/T_Poster.png", new[] { Blue }));
        var patched = Paintings.mainTexture;
        Assert.Same(patched, Instance.mainTexture);
        Assert.Equal(Red, Pixel(Instance.mainTexture, 24, 18));

        // Another key, and no keyboard at all, change nothing.
        Clear();
        MonoBehaviour.RunFrame(Key.F6);
        var keyboard = Keyboard.current;
        Keyboard.current = null;
        MonoBehaviour.RunFrame(Key.F5);
        Keyboard.current = keyboard;
        Assert.Same(patched, Paintings.mainTexture);

        MonoBehaviour.RunFrame(Key.F5);
        Assert.Same(Placeholder, Paintings.mainTexture);
        Assert.Same(Placeholder, Instance.mainTexture);
        Assert.Same(PosterTex, PosterMat.GetTexture("_EmissionMap"));
        Assert.Same(CdMesh, Cd.sharedMesh);
    }

    [Fact]
    public void CropToFillCropsTheImageAndOtherwiseStretchesIt()
    {
        // A 4:1 image with green edges in casino_01's slot of 600 by 540.
        var wide = new[] { Green, Green, Red, Red, Red, Red, Green, Green };
        Reload(("Cuadros/casino_01.png", wide));
        Assert.Equal(Red, Pixel(Paintings.mainTexture, 24, 300));
        try
        {
            Plugin.CropToFill.Value = false;
            MonoBehaviour.RunFrame(Key.F5);
            Assert.Equal(Green, Pixel(Paintings.mainTexture, 24, 300));
        }
        finally { Plugin.CropToFill.Value = true; }
    }

    [Fact]
    public void FileThatDoesNotDecodeIsWarnedAboutAndTheNextExtensionIsTried()
    {
        var log = new StringWriter();
        var console = System.Console.Out;
        System.Console.SetOut(log);
        File.WriteAllText(Path.Combine(Plugins, "Cuadros", "casino_01.png"), "no image");
        Image("Cuadros/casino_01.jpg", Blue);
        MonoBehaviour.RunFrame(Key.F5);
        System.Console.SetOut(console);
        Assert.Contains("No se pudo leer " + Path.Combine(Plugins, "Cuadros", "casino_01.png"), log.ToString());
        Assert.Equal(Blue, Pixel(Paintings.mainTexture, 24, 18));
    }
}
