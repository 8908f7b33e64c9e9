using UnityEngine;

namespace DuelDesChateaux.Host
{
    /// <summary>
    /// The bootstrap scene: DuelContentUpdater with its texts, bar and buttons. Its runtime id is
    /// the sha256 of the game assembly (Assembly-CSharp.dll), so content is tied to one client
    /// build. The duel scene is registered under EntryScene, the path a release's entry bundle
    /// lists; the updater opens it once the bundles are verified and loaded.
    /// </summary>
    public static class UpdaterScene
    {
        public const string EntryScene = "Assets/Scenes/Duel.unity", Platform = "StandaloneLinux64";
        /// <summary>The configured address; -duel-update-manifest overrides it (and may be file://).</summary>
        public const string ManifestUrl = "https://localhost:8443/duel/manifest.json";
        const string Tree = @"
MiseAJour: status@20,300,500,60 detail@20,370,500,120 progress@40,520,460,24 action@170,600,200,56 store@170,680,200,56
action: actionLabel";

        public static DuelContentUpdater Build(string[] args)
        {
            bool desktop = DuelDedicatedServer.Argument("-layout", null) == "desktop";
            StandInPlayer.RegisterScene(EntryScene, () => GameScene.Build(desktop));
            var size = new Vector2(540, 976);
            Screen.width = (int)size.x; Screen.height = (int)size.y;
            // The updater sits on the root, so DontDestroyOnLoad keeps its screen and Destroy removes it.
            var root = new GameObject("MiseAJour");
            root.SetActive(false);
            root.AddComponent<RectTransform>().sizeDelta = size;
            var scene = new SceneBuilder(root, size);
            scene.Nodes(Tree);
            var updater = scene.Add<DuelContentUpdater>(root);
            updater.manifestUrl = ManifestUrl;
            updater.platform = Platform;
            updater.runtimeId = DuelContentRelease.HashFile(typeof(DuelContentUpdater).Assembly.Location);
            scene.FillAll();
            updater.progress.type = UnityEngine.UI.Image.Type.Filled;
            updater.progress.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            root.SetActive(true);
            return updater;
        }
    }
}
