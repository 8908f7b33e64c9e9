// Stand-in for the Unity engine that renders nothing: web requests, asset bundles and scene loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.SceneManagement;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] data = Array.Empty<byte>();
        public string text => Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        public DownloadHandlerFile(string path) { }
        public bool removeFileOnAbort { get; set; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>Minimal for now: no transfer is made; every request ends at once as a connection error.</summary>
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET";
        public UnityWebRequest(Uri uri, string method) { }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(new Uri(uri), kHttpVerbGET) { downloadHandler = new DownloadHandler() };
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public ulong downloadedBytes { get; private set; }
        public void SetRequestHeader(string name, string value) { }
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.ConnectionError;
            return new UnityWebRequestAsyncOperation { finished = true };
        }
        public void Abort() { }
        public void Dispose() { }
    }
}

namespace UnityEngine
{
    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    /// <summary>Stand-in bundle: a UTF-8 text file, one scene path a line, checked against its CRC-32.</summary>
    public sealed class AssetBundle : Object
    {
        string[] scenes;
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc)
        {
            var request = new AssetBundleCreateRequest { finished = true };
            if (!File.Exists(path)) return request;
            byte[] bytes = File.ReadAllBytes(path);
            if (crc != 0 && Crc32(bytes) != crc) { Debug.LogError("CRC Mismatch. Provided " + crc + " for " + path); return request; }
            request.assetBundle = new AssetBundle
            {
                name = Path.GetFileName(path),
                scenes = Encoding.UTF8.GetString(bytes).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray()
            };
            return request;
        }
        public string[] GetAllScenePaths() => (string[])scenes.Clone();
        public void Unload(bool unloadAllLoadedObjects) => destroyed = true;

        static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            return ~crc;
        }
    }

    public static partial class StandInPlayer
    {
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<(Action build, AsyncOperation op)> pendingScenes = new List<(Action, AsyncOperation)>();

        /// <summary>Stand-in only: SceneManager.LoadSceneAsync(path) runs this builder.</summary>
        public static void RegisterScene(string path, Action build) => scenes[path] = build;

        internal static AsyncOperation LoadScene(string path)
        {
            if (!scenes.TryGetValue(path, out Action build))
            {
                Debug.LogError("Scene '" + path + "' couldn't be loaded because it has not been registered.");
                return null;
            }
            var op = new AsyncOperation();
            pendingScenes.Add((build, op));
            return op;
        }

        /// <summary>At the start of the next frame: the old scene goes (all but DontDestroyOnLoad), the builder makes the new one.</summary>
        static void LoadPendingScenes()
        {
            foreach (var (build, op) in pendingScenes.ToArray())
            {
                pendingScenes.RemoveAt(0);
                foreach (GameObject root in roots.ToArray()) if (!root.persistent) DestroyNow(root);
                try { build(); } catch (Exception e) { Debug.LogException(e); }
                op.finished = true;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Null when no scene is registered under that path.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName) => StandInPlayer.LoadScene(sceneName);
    }
}
