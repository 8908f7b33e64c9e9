using UnityEngine;

namespace DuelDesChateaux.Host
{
    /// <summary>
    /// The dedicated server scene: one GameObject with DuelDedicatedServer and its
    /// DuelServerAssets, filled with the same placeholder art as the duel scene. The server reads
    /// its -duel-* options from the command line and starts when the player runs with -batchmode.
    /// </summary>
    public static class ServerScene
    {
        public static void Build(string[] args)
        {
            var root = new GameObject("Serveur dédié");
            var scene = new SceneBuilder(root, new Vector2(DuelSimulation.Width, DuelSimulation.Height));
            scene.Assets(PlaceholderArt.Catalog(), PlaceholderArt.Maps(), PlaceholderArt.Skins());
            var assets = scene.Add<DuelServerAssets>(root);
            assets.terrain = PlaceholderArt.TerrainLayers();
            scene.Add<DuelDedicatedServer>(root);
            scene.FillAll();
            assets.fingerprint = DuelNetworkProtocol.Fingerprint(assets.catalog);
        }
    }
}
