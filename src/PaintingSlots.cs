using System.Collections.Generic;

namespace GWYFCustomPaintings;

/// <summary>
/// Hueco rectangular de un cuadro dentro de su atlas.
/// X, Y y tamaño en píxeles sobre el atlas de referencia, con Y contando
/// desde arriba (como se ve en una imagen).
/// </summary>
internal readonly struct PaintingSlot
{
    public readonly string Id;
    public readonly int X, Y, W, H;

    public PaintingSlot(string id, int x, int y, int w, int h)
    {
        Id = id; X = x; Y = y; W = w; H = h;
    }
}

/// <summary>
/// Un atlas de UV como slots: nombre de material, lado del atlas de
/// referencia y huecos.
/// </summary>
internal static class PaintingSlots
{
    /// <summary>
    /// An atlas entry matched by material name, with slots in pixels of a square reference atlas of
    /// side RefSize; they are scaled to the real atlas size when drawn.
    /// </summary>
    public sealed class Atlas
    {
        public string MaterialName;
        public int RefSize;
        public PaintingSlot[] Slots;
    }

    /// <summary>
    /// Slots are in top-down pixels of the reference atlas; each rectangle must fit inside RefSize,
    /// e.g. casino_03 spans 332..581 across and 0..571 down within 1024.
    /// </summary>
    public static readonly List<Atlas> All = new()
    {
        new Atlas
        {
            // Compared with the material name after " (Instance)" is removed, so it must match the
            // game's material name exactly.
            MaterialName = "Paintings",
            RefSize = 1024,
            Slots = new[]
            {
                new PaintingSlot("casino_01",   12,   9, 300, 270),
                new PaintingSlot("casino_02",    4, 294, 315, 221),
                new PaintingSlot("casino_03",  332,   0, 249, 571),
                new PaintingSlot("casino_04",  596, 191, 272, 385),
                new PaintingSlot("casino_05",  886,  16, 122, 183),
                new PaintingSlot("casino_06",  904, 205,  94, 140),
                new PaintingSlot("casino_07",  915, 355,  85, 117),
                new PaintingSlot("casino_08",    0, 538, 250, 210),
                new PaintingSlot("casino_09",    0, 749, 251, 210),
                new PaintingSlot("casino_10",  252, 734, 257, 232),
            }
        },
        new Atlas
        {
            MaterialName = "Paintings_Win",
            RefSize = 2048,
            Slots = new[]
            {
                new PaintingSlot("win_01",   800,    0, 185, 175),
                new PaintingSlot("win_02",   527,  229, 450, 208),
                new PaintingSlot("win_03",   544,  441, 441, 248),
                new PaintingSlot("win_04",   275,  231, 230, 414),
                new PaintingSlot("win_05",    25,  519, 226, 230),
                new PaintingSlot("win_06",   437,  723, 408, 298),
                new PaintingSlot("win_07",    27,  769, 382, 300),
                new PaintingSlot("win_08",   908,  795, 218, 187),
                new PaintingSlot("win_09",    35, 1089, 714, 252),
                new PaintingSlot("win_10",   776, 1088, 144, 189),
                new PaintingSlot("win_11",  1419, 1115, 629, 322),
                new PaintingSlot("win_12",     9, 1379, 428, 642),
            }
        }
    };
}
