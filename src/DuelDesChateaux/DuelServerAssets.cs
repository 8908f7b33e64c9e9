using UnityEngine;

namespace DuelDesChateaux
{
    /// <summary>
    /// What the dedicated server needs to build a match, beside DuelDedicatedServer: the same
    /// catalog, terrain, maps and castle skins as the client's duel scene.
    /// </summary>
    public sealed class DuelServerAssets : MonoBehaviour
    {
        public DuelCatalog catalog;
        /// <summary>The four layers ConfigureTerrain takes: the two castles, the obstacles, the ground.</summary>
        public Texture2D[] terrain;
        public DuelMapCatalog maps;
        public DuelCastleSkins castleSkins;
        /// <summary>The rules string, DuelNetworkProtocol.Fingerprint(catalog): a client's hello must carry the same.</summary>
        public string fingerprint;

        /// <summary>
        /// A ready online duel: terrain, a map for the lower trophy count, each castle from its
        /// player's colour, form and cannon as DuelArenaView.ConfigureAppearance builds it.
        /// </summary>
        public DuelSimulation Create(DuelProfile seat0, DuelProfile seat1, int seed)
        {
            var game = new DuelSimulation(catalog.missiles, seed);
            game.ConfigureTerrain(terrain);
            game.ConfigureMap(maps, maps.Pick(seed, DuelMapCatalog.MatchTrophies(seat0.trophies, seat1.trophies)));
            DuelProfile[] players = { seat0, seat1 };
            for (int side = 0; side < 2; side++)
            {
                int colour = Mathf.Clamp(players[side].castleColour, 0, 3), variant = Mathf.Clamp(players[side].castleVariant, 0, 3);
                int style = players[side].classicCannon ? 0 : castleSkins.colours[colour].cannon;
                game.surfaces[side] = new DuelSurface(castleSkins.CastlePixels(side, colour, variant), DuelSimulation.Width, DuelSimulation.Height);
                game.cannonOrigins[side] = castleSkins.Mount(side, colour, variant, style);
                game.cannonReach[side] = castleSkins.cannons[style].Reach;
            }
            game.StartMultiplayer(seat0, seat1);
            return game;
        }
    }
}
