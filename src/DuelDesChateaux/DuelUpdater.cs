/*
 * Draws a custom UI panel mesh, holds missile data with its level scaling and a default catalogue,
 * and runs a content updater that installs game content from asset bundles. Start calls Check,
 * which hands the CheckRelease coroutine to Guard. CheckRelease reads and validates a release
 * manifest, sums the cached bundles that fail verification, waits for the player to accept, then
 * yields DownloadAndLoad. DownloadAndLoad downloads and commits each bundle under a name taken
 * from its SHA-256 hash, loads every bundle, opens the entry scene and deletes cached bundles the
 * release no longer lists. The busy flag, currentRequest and the loaded bundle list are shared
 * between the steps, so Guard can reset them after any failure.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace DuelDesChateaux {
    /// <summary>Vector rounded frame drawn without a Sprite or anti-aliased material.</summary>
    public sealed class DuelCastleSurface : Image {
        /// <summary>
        /// When set, the shape becomes a five-point pennant instead of the 36-point rounded
        /// rectangle.
        /// </summary>
        public bool pennant;
        public Color top = new Color(.025f, .13f, .26f);
        public Color bottom = new Color(.015f, .055f, .13f);
        public Color edge = new Color(.15f, .32f, .49f);
        public float radius = 15f;
        public float stroke = 1.5f;
        const int Steps = 8;

        /// <summary>
        /// Vertex layout: indices 0 to 2n-1 alternate outer and inner outline points for the border
        /// ring, 2n is the fill centre, and 2n+1 to 3n repeat the inner points so the fill can
        /// carry gradient colours instead of the edge colour.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh) {
            mesh.Clear();
            var r = GetPixelAdjustedRect();
            // Caps the border at a quarter of the shorter side, so inner edges cannot cross; for
            // example, stroke 1.5 on a 4 by 100 rect gives min(1.5, 1) = 1.
            float b = Mathf.Min(stroke, Mathf.Min(r.width, r.height) * .25f);
            var inner = new Rect(r.x + b, r.y + b, Mathf.Max(0, r.width - 2f * b), Mathf.Max(0, r.height - 2f * b));
            int n = pennant ? 5 : 36;
            for (int i = 0; i < n; i++) {
                var o = Point(r, radius, i);
                var p = Point(inner, Mathf.Max(0, radius - b), i);
                // Multiplying by the Graphic's color lets the usual tint and alpha apply on top of
                // the edge colour.
                mesh.AddVert(o, edge * color, Vector2.zero);
                mesh.AddVert(p, edge * color, Vector2.zero);
            }
            for (int i = 0; i < n; i++) {
                // Wraps the last point back to point 0 so the ring closes.
                int j = (i + 1) % n;
                // These two triangles fill the quad between outer points i, j and inner points i,
                // j.
                mesh.AddTriangle(2 * i, 2 * j, 2 * i + 1);
                mesh.AddTriangle(2 * j, 2 * j + 1, 2 * i + 1);
            }
            int center = 2 * n;
            mesh.AddVert(inner.center, Color.Lerp(bottom, top, .5f) * color, Vector2.zero);
            for (int i = 0; i < n; i++) {
                var p = Point(inner, Mathf.Max(0, radius - b), i);
                // The fill gradient is measured against the outer rect, so colours run from bottom
                // at yMin to top at yMax.
                mesh.AddVert(p, Color.Lerp(bottom, top, Mathf.InverseLerp(r.yMin, r.yMax, p.y)) * color, Vector2.zero);
            }
            for (int i = 0; i < n; i++) mesh.AddTriangle(center, center + 1 + i, center + 1 + (i + 1) % n);
        }
        Vector2 Point(Rect r, float corner, int index) {
            if (pennant) {
                switch (index) {
                    case 0: return new Vector2(r.xMin, r.yMax);
                    // The side points sit at 65% of the width above the bottom, so the depth of
                    // the point follows the width rather than the height.
                    case 1: return new Vector2(r.xMin, r.yMin + r.width * .65f);
                    case 2: return new Vector2(r.center.x, r.yMin);
                    case 3: return new Vector2(r.xMax, r.yMin + r.width * .65f);
                    default: return new Vector2(r.xMax, r.yMax);
                }
            }
            // Clamps the corner radius to half the shorter side so opposite arcs never overlap.
            float c = Mathf.Min(corner, Mathf.Min(r.width, r.height) * .5f);
            // Index maps to a corner and an angle in 11.25° steps: for example, index 10 gives
            // section 1 and step 1, which is 101.25° around the top-left corner centre. Sections 0
            // to 3 are top-right, top-left, bottom-left and bottom-right.
            int section = index / (Steps + 1);
            float a = (section * 90 + (index % (Steps + 1)) * 90f / Steps) * Mathf.Deg2Rad;
            var origin = new Vector2(section == 0 || section == 3 ? r.xMax - c : r.xMin + c,
                section < 2 ? r.yMax - c : r.yMin + c);
            return origin + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * c;
        }
    }

    [Serializable] public class MissileDefinition {
        public string id, title;
        [TextArea] public string description;
        public Sprite artwork, secondaryArtwork, chargedArtwork, finalArtwork;
        public int damage, environmentDamage, castleRadius, wallRadius, groundRadius;
        public MissileMechanism mechanism;
        [Min(1)] public float projectileWidth = 40f;
        [Range(0, 0.2f)] public float damageGrowth = .06f;
        [Range(0, 0.1f)] public float radiusGrowth = .02f;
        [Min(0)] public float penetrationDistance;
        /// <summary>
        /// Level is clamped to 1..10, and growth is applied linearly per level above 1. For
        /// example, damage 20 with growth .06 at level 5 gives 20 × 1.24 = 24.8, which rounds to
        /// 25; a radius of 18 at level 10 gives 18 × 1.18 = 21.24, which rounds to 21.
        /// </summary>
        public MissileStats AtLevel(int level) {
            int n = Mathf.Clamp(level, 1, 10) - 1;
            float scale = 1f + radiusGrowth * n;
            return new MissileStats {
                damage = Round(damage * (1f + damageGrowth * n)), environmentDamage = Round(environmentDamage * (1f + damageGrowth * n)),
                castleRadius = Round(castleRadius * scale), wallRadius = Round(wallRadius * scale),
                groundRadius = Round(groundRadius * scale)
            };
        }
        /// <summary>
        /// Rounds halves upward, so 24.5 becomes 25 and 24.49 becomes 24.
        /// </summary>
        public static int Round(float value) { return Mathf.FloorToInt(value + .5f); }
    }
    [CreateAssetMenu(menuName = "Duel des châteaux/Catalogue des missiles")]
    public class DuelCatalog : ScriptableObject {
        /// <summary>
        /// Matches the 18 entries returned by OriginalMissiles.
        /// </summary>
        public const int MissileCount = 18;
        public MissileDefinition[] missiles;
        [HideInInspector] public int rulesVersion = 0;
        /// <summary>
        /// Builds a new array on each call; entries created without a mechanism default to
        /// Explosion.
        /// </summary>
        public static MissileDefinition[] OriginalMissiles() {
            return new[] {
                M("siege", "Brise-château", "Faibles dégâts sur l’environnement.\nDégâts normaux sur les châteaux.", 20, 18),
                M("demolition", "Démolisseur", "Lourds dégâts sur l’environnement.\nFaibles dégâts sur les châteaux.", 12, 30),
                M("heavy", "Missile lourd", "Faibles dégâts sur l’environnement.\nLourds dégâts sur les châteaux.", 32, 12),
                M("drill", "Foreuse", "Sans explosion : creuse pendant 0,2 s après contact.\nLa distance dépend de la vitesse du tir.", 10, 5, MissileMechanism.Drill),
                M("balanced", "Polyvalent", "Dégâts moyens sur l’environnement\net sur les châteaux.", 20, 20),
                M("precision", "Aiguille", "Traverse les châteaux en leur infligeant des dégâts.\nExplose au contact de l’environnement.", 22, 8, MissileMechanism.CastlePiercing),
                M("quake", "Séisme", "Vibration à l’impact. Zone détruite au prochain tir\nde son propriétaire (rayon 25 au niveau 1).", 25, 25, MissileMechanism.GroundShock),
                M("blast", "Ricochet", "3 rebonds avant explosion ; explose sur un château.\n+100 % des dégâts de départ par rebond.", 10, 10, MissileMechanism.Ricochet),
                M("bunker", "Bunker", "Rend 50 % des dégâts réellement infligés\nau château adverse, sans dépasser les PV max.", 30, 23, MissileMechanism.LifeSteal),
                M("meteor", "Météore", "Après 2 secondes de vol, se divise en 3 missiles.\nChaque fragment conserve ses dégâts et sa zone.", 15, 15, MissileMechanism.Split),
                M("egg", "Œuf de missile", "Se pose sans exploser. Un autre missile le déclenche.\n15 / 30 / 45 dégâts après 1 / 2 / 3 tours (maximum).", 15, 15, MissileMechanism.Egg),
                M("grapple", "Grappin royal", "S’accroche au premier décor et se déploie à 360°.\nDétruit 100 % du décor dans un diamètre de 30.", 0, 30, MissileMechanism.Grapple),
                M("balloon", "Ballon farceur", "Éclate après 3 s : 8 à 10 confettis à 6 dégâts.\nIls tombent jusqu’à 45° de la verticale.", 6, 6, MissileMechanism.Balloon),
                M("ghost", "Missile fantôme", "Au premier contact, traverse la matière pendant 0,8 s,\npuis redevient solide. Château : 20 · Décor : 10.", 20, 10, MissileMechanism.Ghost),
                M("star", "Étoile collante", "À l’impact : 3 boules dans un rayon de 45.\nElles explosent après 0,5 s, à 8 dégâts chacune.", 8, 8, MissileMechanism.StickyStar),
                M("paint", "Peinturlure", "Marque le château touché : le prochain impact allié\ninflige +50 % de dégâts puis consomme la marque.", 10, 0, MissileMechanism.Paint),
                M("hammer", "Marteau royal", "Écrase le décor dans une bande verticale de 10 × 40.\nInflige 18 dégâts au château.", 18, 0, MissileMechanism.Hammer),
                M("cloud", "Nuage boudeur", "Crée un nuage de rayon 35 pendant 2 tours.\nRalentit les missiles ennemis de 40 %. Château : 5.", 5, 0, MissileMechanism.Cloud)
            };
        }
        /// <summary>
        /// Radii copy the damage values: castleRadius takes castle damage, while wall and ground
        /// radius take environment damage. For example, "siege" (20, 18) gets radii 20, 18 and 18.
        /// Artwork and growth fields keep their defaults.
        /// </summary>
        static MissileDefinition M(string id, string title, string description, int damage, int environment, MissileMechanism mechanism = MissileMechanism.Explosion) {
            return new MissileDefinition { id = id, title = title, description = description, damage = damage,
                environmentDamage = environment, castleRadius = damage, wallRadius = environment, groundRadius = environment,
                mechanism = mechanism };
        }
    }

    /// <summary>
    /// One bundle entry of a release; crc is passed to AssetBundle.LoadFromFileAsync, and sha256
    /// also names the cached file.
    /// </summary>
    [Serializable] public sealed class DuelContentFile {
        public string name, path, sha256;
        public long size;
        public uint crc;
    }
    /// <summary>
    /// Release manifest, filled from JSON by JsonUtility in CheckRelease.
    /// </summary>
    [Serializable] public sealed class DuelContentRelease {
        public int schema = 1, minimumClientVersion;
        public string platform, contentVersion, runtimeId, entryBundle, entryScene;
        public DuelContentFile[] files;
        /// <summary>
        /// Any rule broken throws InvalidDataException, whose message Guard shows to the player
        /// unchanged.
        /// </summary>
        public void Validate(string expectedPlatform) {
            if (schema != 1 || platform != expectedPlatform || minimumClientVersion < 1 ||
                !IsDigest(runtimeId) || string.IsNullOrWhiteSpace(contentVersion) || contentVersion.Length > 80)
                throw new InvalidDataException("Version de contenu invalide ou destinée à une autre plateforme.");
            // A release must list between 1 and 64 files.
            if (files == null || files.Length == 0 || files.Length > 64) throw new InvalidDataException("Liste de fichiers invalide.");
            // The entry scene must be a project path starting with Assets/ and ending in .unity,
            // with no ".." and no backslash.
            if (string.IsNullOrEmpty(entryScene) ||
                !entryScene.StartsWith("Assets/", StringComparison.Ordinal) ||
                !entryScene.EndsWith(".unity", StringComparison.Ordinal) ||
                entryScene.Contains("..") || entryScene.Contains("\\"))
                throw new InvalidDataException("Scène de démarrage invalide.");
            var names = new HashSet<string>(StringComparer.Ordinal);
            long total = 0;
            foreach (var file in files) {
                // File names must be unique lowercase identifiers, since a duplicate makes
                // names.Add return false. The server path must be exactly bundles/<sha256>.bundle,
                // so the download location always matches the hash. Size must be 1 byte to 4 GiB,
                // and crc must be nonzero.
                if (file == null || string.IsNullOrEmpty(file.name) ||
                    !System.Text.RegularExpressions.Regex.IsMatch(file.name, @"\A[a-z0-9_-]{1,64}\z") ||
                    !names.Add(file.name) || !IsDigest(file.sha256) ||
                    file.path != "bundles/" + file.sha256 + ".bundle" ||
                    file.size <= 0 || file.size > 4294967296 || file.crc == 0)
                    throw new InvalidDataException("Fichier de mise à jour invalide.");
                total += file.size;
            }
            // The combined size is capped at 8 GiB, and entryBundle must name one of the listed
            // files.
            if (total > 8589934592 || entryBundle == null || !names.Contains(entryBundle)) throw new InvalidDataException("Contenu de démarrage invalide.");
        }
        /// <summary>
        /// True when the installed client is older than required or its runtime id differs even by
        /// case; for example, installed 1 against a minimum of 2 returns true.
        /// </summary>
        public bool NeedsClientUpdate(int installedVersion, string installedRuntime) {
            return installedVersion < minimumClientVersion || !string.Equals(runtimeId, installedRuntime, StringComparison.Ordinal);
        }
        /// <summary>
        /// Exactly 64 lowercase hex characters, the same form HashFile produces.
        /// </summary>
        public static bool IsDigest(string value) {
            return value != null && System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[a-f0-9]{64}\z");
        }
        /// <summary>
        /// HTTPS is required; a file URI passes only when allowLocalFile is set and it is not a UNC
        /// share. Addresses with user info or a fragment are rejected.
        /// </summary>
        public static Uri ManifestUri(string value, bool allowLocalFile) {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && (!allowLocalFile || !uri.IsFile || uri.IsUnc)) ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidDataException("Une adresse HTTPS de mise à jour est nécessaire.");
            return uri;
        }
        /// <summary>
        /// Returns the digest as lowercase hex without dashes, so it compares directly with a
        /// manifest sha256.
        /// </summary>
        public static string HashFile(string path) {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// The existence and length checks run first, so a wrong-sized file is rejected without
        /// hashing it.
        /// </summary>
        public static bool VerifyFile(string path, DuelContentFile file) {
            return File.Exists(path) && new FileInfo(path).Length == file.size && HashFile(path) == file.sha256;
        }
        /// <summary>
        /// Because the digest is validated first, the cache file name can only be 64 hex characters
        /// plus .bundle and cannot carry path components.
        /// </summary>
        public static string CachePath(string directory, DuelContentFile file) {
            if (!IsDigest(file.sha256)) throw new InvalidDataException("Empreinte de fichier invalide.");
            return Path.Combine(directory, file.sha256 + ".bundle");
        }
        /// <summary>
        /// The temporary file is verified before the cached copy is replaced. The existing
        /// destination is deleted first because File.Move throws when the target exists.
        /// </summary>
        public static void CommitFile(string temporaryPath, string destination, DuelContentFile file) {
            if (!VerifyFile(temporaryPath, file)) throw new InvalidDataException("Le téléchargement est incomplet ou corrompu. Réessaie.");
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(temporaryPath, destination);
        }
    }
    public sealed class DuelContentUpdater : MonoBehaviour {
        public string manifestUrl, platform, runtimeId, storeUrl;
        public int clientVersion = 1;
        public Text status, detail, actionLabel;
        public Image progress;
        public Button action, store;
        /// <summary>
        /// Tracked so Guard and OnDestroy can dispose or abort a request that is still running.
        /// </summary>
        UnityWebRequest currentRequest;
        /// <summary>
        /// Callback for the single action button, swapped by ShowAction.
        /// </summary>
        Action nextAction;
        DuelContentRelease release;
        Uri manifestUri;
        string cacheDirectory;
        /// <summary>
        /// busy blocks a second Check while a run is active; accepted is set by the download
        /// button.
        /// </summary>
        bool busy, accepted;
        /// <summary>
        /// Bundles loaded in this run; Unload releases them after a failure or on destroy.
        /// </summary>
        readonly List<AssetBundle> loaded = new List<AssetBundle>();
        /// <summary>
        /// DontDestroyOnLoad keeps the updater alive across the scene load in DownloadAndLoad,
        /// which then destroys it itself. The cache directory is separate for each platform.
        /// </summary>
        void Start() {
            DontDestroyOnLoad(gameObject);
            action.onClick.AddListener(() => nextAction?.Invoke());
            store.onClick.AddListener(OpenStore);
            store.gameObject.SetActive(false);
            cacheDirectory = Path.Combine(Application.persistentDataPath, "ContentUpdates", platform);
            Check();
        }
        void Check() {
            if (busy) return;
            store.gameObject.SetActive(false);
            Begin(CheckRelease());
        }
        /// <summary>
        /// Hides the action button and resets progress before the coroutine starts, so a stale
        /// retry cannot be pressed during a run.
        /// </summary>
        void Begin(IEnumerator operation) {
            busy = true; action.gameObject.SetActive(false); progress.fillAmount = 0;
            StartCoroutine(Guard(operation));
        }
        /// <summary>
        /// Runs nested enumerators by hand on a stack. C# does not allow yield inside a try with a
        /// catch, so MoveNext is called inside the try and the yield happens outside it. This lets
        /// an exception from any depth reach one handler.
        /// </summary>
        IEnumerator Guard(IEnumerator operation) {
            var stack = new Stack<IEnumerator>();
            stack.Push(operation);
            while (stack.Count > 0) {
                object current = null; Exception error = null; bool next = false;
                try { next = stack.Peek().MoveNext(); if (next) current = stack.Peek().Current; }
                catch (Exception exception) { error = exception; }
                if (error != null) {
                    while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
                    currentRequest?.Dispose(); currentRequest = null; Unload(); busy = false;
                    status.text = "Mise à jour interrompue";
                    // Only IOException and InvalidDataException messages are written for the
                    // player; other errors get a generic connection and disk-space hint.
                    detail.text = error is IOException || error is InvalidDataException ? error.Message : "Impossible de terminer la mise à jour. Vérifie ta connexion et l’espace disponible, puis réessaie.";
                    Debug.LogWarning("Mise à jour : " + error.Message); ShowAction("RÉESSAYER", Check); yield break;
                }
                // A finished enumerator is popped so its parent resumes on the next loop. Nested
                // enumerators are pushed, and any other value (null, a web request or a scene
                // operation) goes to Unity to wait on.
                if (!next) (stack.Pop() as IDisposable)?.Dispose();
                else if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
            busy = false;
        }
        IEnumerator CheckRelease() {
            status.text = "Recherche de mises à jour…"; detail.text = "Vérification de la version du jeu";
            string source = DuelDedicatedServer.Argument("-duel-update-manifest", manifestUrl);
            // Local file URIs are allowed only when the chosen source differs from the configured
            // manifestUrl.
            bool allowLocalFile = !string.Equals(source, manifestUrl, StringComparison.Ordinal);
            manifestUri = DuelContentRelease.ManifestUri(source, allowLocalFile);
            Directory.CreateDirectory(cacheDirectory);
            using (var request = UnityWebRequest.Get(manifestUri.AbsoluteUri)) {
                // A 25-second timeout, with redirects refused.
                currentRequest = request; request.timeout = 25; request.redirectLimit = 0;
                if (!manifestUri.IsFile) request.SetRequestHeader("Cache-Control", "no-cache");
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) throw new IOException("Le service de mise à jour est indisponible. Vérifie ta connexion puis réessaie.");
                // Manifest responses over 64 KiB are rejected before parsing.
                if (request.downloadedBytes > 65536) throw new InvalidDataException("Réponse de version trop volumineuse.");
                release = JsonUtility.FromJson<DuelContentRelease>(request.downloadHandler.text);
                if (release == null) throw new InvalidDataException("Réponse de version vide.");
                release.Validate(platform); currentRequest = null;
            }
            // When a new client is needed, no content is downloaded; the button only reruns the
            // check.
            if (release.NeedsClientUpdate(clientVersion, runtimeId)) {
                status.text = "Nouvelle version de l’application requise";
                detail.text = "Installe le nouveau client Windows de test, puis relance le jeu. Les fichiers de contenu seuls ne suffisent pas pour cette version.";
                ShowAction("REVÉRIFIER", Check);
            } else {
                // Hashing runs on a worker task, polled once per frame, so the UI keeps updating.
                // Sizes of files whose cached copy fails verification add up to the amount shown.
                long missing = 0;
                foreach (var file in release.files) {
                    var verify = Task.Run(() => DuelContentRelease.VerifyFile(DuelContentRelease.CachePath(cacheDirectory, file), file));
                    while (!verify.IsCompleted) yield return null;
                    if (!verify.GetAwaiter().GetResult()) missing += file.size;
                }
                if (missing > 0) {
                    status.text = "Mise à jour disponible"; detail.text = Size(missing) + " à télécharger\nUne connexion Wi-Fi est recommandée.";
                    // Waits frame by frame until the download button sets accepted.
                    accepted = false; ShowAction("TÉLÉCHARGER", () => accepted = true);
                    while (!accepted) yield return null;
                    action.gameObject.SetActive(false);
                }
                // Guard receives this enumerator and pushes it as a nested step.
                yield return DownloadAndLoad();
            }
        }
        IEnumerator DownloadAndLoad() {
            // Progress is measured in bytes across all files; done counts files that are finished
            // or were already valid.
            long total = release.files.Sum(file => file.size), done = 0;
            foreach (var file in release.files) {
                string path = DuelContentRelease.CachePath(cacheDirectory, file);
                // Each file is verified again here, and valid cached copies are skipped.
                var verify = Task.Run(() => DuelContentRelease.VerifyFile(path, file));
                while (!verify.IsCompleted) yield return null;
                if (!verify.GetAwaiter().GetResult()) {
                    // The leftover .part file is removed so the download always starts from an
                    // empty file.
                    string temporary = path + ".part";
                    if (File.Exists(temporary)) File.Delete(temporary);
                    status.text = "Téléchargement du jeu…";
                    // file.path is resolved relative to the manifest address, so bundles are
                    // fetched from the bundles folder beside the manifest.
                    using (var request = new UnityWebRequest(new Uri(manifestUri, file.path), UnityWebRequest.kHttpVerbGET)) {
                        currentRequest = request; request.downloadHandler = new DownloadHandlerFile(temporary) { removeFileOnAbort = true };
                        request.redirectLimit = 0; var download = request.SendWebRequest(); ulong previous = 0; float activity = Time.realtimeSinceStartup;
                        while (!download.isDone) {
                            if (request.downloadedBytes != previous) { previous = request.downloadedBytes; activity = Time.realtimeSinceStartup; }
                            // Aborts when more bytes arrive than declared, or when no bytes arrive
                            // for 60 seconds.
                            if (request.downloadedBytes > (ulong)file.size || Time.realtimeSinceStartup - activity > 60f) { request.Abort(); throw new IOException("Téléchargement interrompu. Les fichiers déjà vérifiés sont conservés ; réessaie."); }
                            // For example, with 100 MB done, 50 MB received and 400 MB in total,
                            // the bar shows 150 / 400 = 0.375.
                            progress.fillAmount = (float)((done + (long)request.downloadedBytes) / (double)total); detail.text = Size(done + (long)request.downloadedBytes) + " / " + Size(total);
                            yield return null;
                        }
                        if (request.result != UnityWebRequest.Result.Success) throw new IOException("Téléchargement impossible. Vérifie ta connexion et l’espace disponible.");
                        currentRequest = null;
                    }
                    status.text = "Vérification des fichiers…";
                    // GetResult rethrows a failed commit here, so Guard catches it as it would any
                    // other failure.
                    Task commit = Task.Run(() => DuelContentRelease.CommitFile(temporary, path, file));
                    while (!commit.IsCompleted) yield return null;
                    commit.GetAwaiter().GetResult();
                }
                done += file.size; progress.fillAmount = (float)(done / (double)total);
            }
            status.text = "Chargement du jeu…"; detail.text = "Version " + release.contentVersion;
            AssetBundle entry = null;
            foreach (var file in release.files) {
                // Passing the manifest crc makes Unity check the bundle's CRC while loading it.
                var load = AssetBundle.LoadFromFileAsync(DuelContentRelease.CachePath(cacheDirectory, file), file.crc);
                yield return load;
                if (!load.assetBundle) throw new InvalidDataException("Le contenu ne peut pas être chargé. Vérifie la version publiée.");
                loaded.Add(load.assetBundle); if (file.name == release.entryBundle) entry = load.assetBundle;
            }
            // All bundles stay loaded, and the entry bundle must contain the scene; the path
            // comparison ignores case.
            if (!entry || !entry.GetAllScenePaths().Contains(release.entryScene, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("La scène du jeu est absente de cette mise à jour.");
            AsyncOperation scene = SceneManager.LoadSceneAsync(release.entryScene);
            if (scene == null) throw new InvalidDataException("Impossible d’ouvrir le jeu.");
            yield return scene;
            // Cleanup runs only after the new scene has opened, and deletes cached bundles this
            // release does not list. IO and access errors are ignored, so a failed cleanup never
            // stops the game.
            try {
                var used = new HashSet<string>(release.files.Select(file => Path.GetFileName(DuelContentRelease.CachePath(cacheDirectory, file))));
                foreach (var old in Directory.GetFiles(cacheDirectory, "*.bundle"))
                    if (!used.Contains(Path.GetFileName(old))) File.Delete(old);
            } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { }
            // The game scene now uses the loaded bundles, so OnDestroy must not unload them.
            loaded.Clear();
            // OnDestroy runs next, but with loaded now empty it does not unload the bundles.
            Destroy(gameObject);
        }
        /// <summary>
        /// Sets the label and callback before showing the button, so a click always reaches the new
        /// callback.
        /// </summary>
        void ShowAction(string label, Action callback) { actionLabel.text = label; nextAction = callback; action.gameObject.SetActive(true); }
        /// <summary>
        /// Opens the store address only when it is an absolute https URL on the Google Play host.
        /// </summary>
        void OpenStore() {
            Uri uri;
            if (Uri.TryCreate(storeUrl, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "play.google.com") Application.OpenURL(storeUrl);
        }
        void StartPlayUpdate() { }
        /// <summary>
        /// Unload(false) frees bundle data but keeps objects already loaded from it.
        /// </summary>
        void Unload() { foreach (var source in loaded) if (source) source.Unload(false); loaded.Clear(); }
        void OnDestroy() { currentRequest?.Abort(); currentRequest?.Dispose(); Unload(); }
        /// <summary>
        /// Formats bytes as mebibytes with one decimal; for example, 1572864 bytes shows as 1.5 Mo,
        /// with the decimal mark of the current culture.
        /// </summary>
        static string Size(long bytes) { return (bytes / 1048576.0).ToString("0.0") + " Mo"; }
    }
}
