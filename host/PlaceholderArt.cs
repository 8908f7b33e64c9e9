using System.Linq;
using UnityEngine;

namespace DuelDesChateaux.Host
{
    /// <summary>
    /// The blank art of the game scene and the server scene, made in code: plain single-colour
    /// textures and sprites, solid where the duel needs matter (the ground below row 455, each
    /// castle's rectangle, the cannon's barrel).
    /// </summary>
    public static class PlaceholderArt
    {
        const int Width = DuelSimulation.Width, Height = DuelSimulation.Height, Ground = DuelSimulation.GroundRow;
        static readonly string[] ColourTitles = { "Azur", "Braise", "Émeraude", "Améthyste" };
        static readonly Color32[] Colours = { new Color32(70, 120, 220, 255), new Color32(210, 80, 50, 255), new Color32(60, 170, 90, 255), new Color32(150, 80, 190, 255) };
        /// <summary>Castle sprites are 110 pixels wide (220 in the world); one height per form.</summary>
        static readonly int[] CastleHeights = { 90, 76, 104, 84 };

        public static Texture2D Texture(int width, int height, Color32 colour, string name = "")
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };
            texture.SetPixels32(Enumerable.Repeat(colour, width * height).ToArray());
            texture.Apply();
            return texture;
        }

        public static Sprite Sprite(int width, int height, Color32 colour, string name = "")
        {
            Sprite sprite = UnityEngine.Sprite.Create(Texture(width, height, colour, name), new Rect(0, 0, width, height), new Vector2(.5f, .5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>A 1200×660 world layer, clear but for one solid rectangle (world rows top..bottom−1, y down).</summary>
        static Texture2D Layer(string name, Color32 colour, int left, int right, int top, int bottom)
        {
            var pixels = new Color32[Width * Height];
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++) pixels[(Height - 1 - y) * Width + x] = colour;
            var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { name = name };
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>The four layers DuelSimulation.ConfigureTerrain takes: the two castles, the obstacles (none), the ground.</summary>
        public static Texture2D[] TerrainLayers()
        {
            int top = Ground - 2 * CastleHeights[0];
            return new[] { Layer("Château 0", Colours[0], 40, 260, top, Ground), Layer("Château 1", Colours[1], 940, 1160, top, Ground),
                Layer("Obstacles", default(Color32), 0, 0, 0, 0), Layer("Sol", new Color32(110, 85, 55, 255), 0, Width, Ground, Height) };
        }

        /// <summary>The eighteen original missiles, each with a plain sprite.</summary>
        public static DuelCatalog Catalog()
        {
            var catalog = ScriptableObject.CreateInstance<DuelCatalog>();
            catalog.name = "Missiles";
            catalog.missiles = DuelCatalog.OriginalMissiles();
            for (int i = 0; i < catalog.missiles.Length; i++)
            {
                MissileDefinition missile = catalog.missiles[i];
                missile.artwork = Sprite(40, 16, new Color32((byte)(90 + 9 * i), 60, (byte)(230 - 9 * i), 255), missile.id);
                missile.secondaryArtwork = Sprite(16, 16, new Color32(255, 200, 60, 255), missile.id + " (éclat)");
            }
            return catalog;
        }

        /// <summary>One map for each of the four arenas: a plain background, no obstacles, the ground.</summary>
        public static DuelMapCatalog Maps()
        {
            Texture2D[] terrain = TerrainLayers();
            var maps = ScriptableObject.CreateInstance<DuelMapCatalog>();
            maps.name = "Cartes";
            maps.maps = Enumerable.Range(0, 4).Select(arena => new DuelMapDefinition
            {
                id = "arene-" + arena, title = DuelCastleFightUI.ArenaNames[arena], arenaIndex = arena,
                background = Texture(120, 66, new Color32(120, (byte)(170 + 20 * arena), 230, 255), "Ciel " + arena),
                obstacles = terrain[2], ground = terrain[3], miniTop = 200, miniBottom = 560
            }).ToArray();
            return maps;
        }

        /// <summary>
        /// Four colours of four forms (a solid rectangle each) and five cannons, classic then one
        /// matched to each colour: a 60×20 barrel drawn at 0°, pivot (15, 10), muzzle (60, 10).
        /// </summary>
        public static DuelCastleSkins Skins()
        {
            var skins = ScriptableObject.CreateInstance<DuelCastleSkins>();
            skins.name = "Châteaux";
            skins.colours = Enumerable.Range(0, 4).Select(colour => new DuelCastleColour
            {
                title = ColourTitles[colour], cannon = colour + 1, battlementPixels = new float[4],
                variants = CastleHeights.Select((height, form) => Sprite(110, height, Colours[colour], ColourTitles[colour] + " " + (form + 1))).ToArray()
            }).ToArray();
            skins.cannons = Enumerable.Range(0, 5).Select(style => new DuelCannonSkin
            {
                title = style == 0 ? "Classique" : "Assorti " + ColourTitles[style - 1],
                sprite = Sprite(60, 20, style == 0 ? new Color32(60, 60, 60, 255) : Colours[style - 1], "Canon " + style),
                pivotPixels = new Vector2(15, 10), muzzlePixels = new Vector2(60, 10)
            }).ToArray();
            return skins;
        }
    }
}
