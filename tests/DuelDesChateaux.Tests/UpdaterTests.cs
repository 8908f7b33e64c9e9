using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DuelDesChateaux.Host;
using UnityEngine;
using Xunit;

namespace DuelDesChateaux.Tests
{
    /// <summary>
    /// The content updater in the host's updater scene, on a file:// release made in a temporary
    /// folder. The updater reads -duel-update-manifest from the process's command line, so each
    /// test adds it there, and HOME points persistentDataPath at the same folder.
    /// </summary>
    public sealed class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Private static field read by Environment.GetCommandLineArgs; setting it by reflection is
        /// how the manifest argument reaches the updater.
        /// </summary>
        static readonly FieldInfo CommandLine = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);
        readonly string folder = Path.Combine(Path.GetTempPath(), "duel-maj-" + Guid.NewGuid().ToString("N"));
        readonly string home = Environment.GetEnvironmentVariable("HOME");
        /// <summary>
        /// The arguments at construction, put back in Dispose and used as the base in Start.
        /// </summary>
        readonly string[] arguments = Environment.GetCommandLineArgs();
        /// <summary>
        /// Per-platform cache folder under persistentDataPath, created before each test.
        /// </summary>
        string Cache => Path.Combine(Application.persistentDataPath, "ContentUpdates", UpdaterScene.Platform);

        public UpdaterTests()
        {
            StandInPlayer.Reset();
            Environment.SetEnvironmentVariable("HOME", Path.Combine(folder, "home"));
            Directory.CreateDirectory(Cache);
        }

        public void Dispose()
        {
            StandInPlayer.Reset();
            CommandLine.SetValue(null, arguments);
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AnUpdateDownloadsVerifiesLoadsTheDuelSceneAndDropsOldBundles()
        {
            // A cache file not named in the release, expected to be deleted once the update
            // completes.
            string old = Path.Combine(Cache, new string('0', 64) + ".bundle");
            File.WriteAllText(old, "Assets/Scenes/Ancienne.unity\n");
            DuelContentFile[] files = { Bundle("duel", UpdaterScene.EntryScene + "\n"), Bundle("arenes", "Assets/Scenes/Arenes.unity\n") };
            DuelContentUpdater updater = Start(files);
            // The updater's private list of loaded bundles, read by reflection.
            var loaded = (List<AssetBundle>)typeof(DuelContentUpdater).GetField("loaded", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(updater);
            var bundles = new HashSet<AssetBundle>();

            // The bundles are gathered on every frame because the updater is gone by the end; the
            // loop stops once it has been destroyed.
            Run(() => { bundles.UnionWith(loaded); return !updater; });
            Assert.Single(UnityEngine.Object.FindObjectsOfType<DuelGameController>());
            // The game scene keeps the bundles the updater loaded for it.
            Assert.Equal(2, bundles.Count);
            // Each bundle is still alive after the updater went away.
            Assert.All(bundles, bundle => Assert.True(bundle));
            // Both files are in the cache and pass verification.
            Assert.All(files, file => Assert.True(DuelContentRelease.VerifyFile(DuelContentRelease.CachePath(Cache, file), file)));
            Assert.False(File.Exists(old));
        }

        [Fact]
        public void ACorruptedDownloadKeepsTheCachedFileAndOffersARetry()
        {
            DuelContentFile file = Bundle("duel", UpdaterScene.EntryScene + "\n");
            string cached = DuelContentRelease.CachePath(Cache, file);
            // A cached file for the same entry whose content is not what a valid download would
            // bring.
            File.WriteAllText(cached, "Assets/Scenes/Duel");
            // Overwrites the release file after Bundle wrote it, so its bytes no longer match the
            // manifest's hash, size and CRC.
            File.WriteAllText(Path.Combine(folder, "release", file.path), "Assets/Scenes/Piege.unity\n");
            DuelContentUpdater updater = Start(file);

            Run(() => updater.actionLabel.text == "RÉESSAYER");
            Assert.Equal("Le téléchargement est incomplet ou corrompu. Réessaie.", updater.detail.text);
            // The failed download left the cached file untouched.
            Assert.Equal("Assets/Scenes/Duel", File.ReadAllText(cached));
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<DuelGameController>());
        }

        /// <summary>Writes the manifest, builds the scene as the host does and accepts the download.</summary>
        DuelContentUpdater Start(params DuelContentFile[] files)
        {
            // runtimeId is the hash of the assembly that holds DuelContentUpdater, and the minimum
            // client version is 1.
            var release = new DuelContentRelease
            {
                minimumClientVersion = 1, platform = UpdaterScene.Platform, contentVersion = "essai", entryBundle = "duel",
                entryScene = UpdaterScene.EntryScene, files = files,
                runtimeId = DuelContentRelease.HashFile(typeof(DuelContentUpdater).Assembly.Location)
            };
            string manifest = Path.Combine(folder, "release", "manifest.json");
            File.WriteAllText(manifest, JsonUtility.ToJson(release));
            // Appended to the saved arguments, never to those of an earlier test.
            CommandLine.SetValue(null, arguments.Concat(new[] { "-duel-update-manifest", new Uri(manifest).AbsoluteUri }).ToArray());
            DuelContentUpdater updater = UpdaterScene.Build(new[] { "-scene", "updater" });
            // Waits until the manifest is read and the download is offered.
            Run(() => updater.actionLabel.text == "TÉLÉCHARGER");
            Assert.Equal("Mise à jour disponible", updater.status.text);
            updater.action.onClick.Invoke();
            return updater;
        }

        DuelContentFile Bundle(string name, string scenes)
        {
            byte[] data = Encoding.UTF8.GetBytes(scenes);
            // Lowercase hex SHA-256, used both as the file name and in the manifest.
            string sha = Convert.ToHexStringLower(SHA256.HashData(data));
            Directory.CreateDirectory(Path.Combine(folder, "release", "bundles"));
            File.WriteAllBytes(Path.Combine(folder, "release", "bundles", sha + ".bundle"), data);
            // Bitwise CRC-32 with the reflected polynomial 0xEDB88320, started from all ones and
            // inverted at the end, the standard zip CRC.
            uint crc = ~data.Aggregate(~0u, (c, b) => Enumerable.Range(0, 8).Aggregate(c ^ b, (r, _) => (r >> 1) ^ (0xEDB88320 & (uint)-(int)(r & 1))));
            return new DuelContentFile { name = name, path = "bundles/" + sha + ".bundle", sha256 = sha, size = data.Length, crc = crc };
        }

        /// <summary>Frames until the condition holds, with short sleeps for the transfers and hashing off the main thread.</summary>
        static void Run(Func<bool> done)
        {
            // At most 400 frames of 1/60 s, each followed by a 5 ms sleep; the assert after the
            // loop fails the test if the condition never held.
            for (int i = 0; i < 400 && !done(); i++) { StandInPlayer.Frame(1 / 60f); Thread.Sleep(5); }
            Assert.True(done());
        }
    }
}
