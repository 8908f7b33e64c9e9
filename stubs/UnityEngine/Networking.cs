// Stand-in for the Unity engine that renders nothing: web requests, asset bundles and scene loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;

namespace UnityEngine.Networking
{
    /// <summary>Keeps the body in memory, as Unity's DownloadHandlerBuffer.</summary>
    public class DownloadHandler
    {
        MemoryStream buffer;
        public string text => buffer == null ? "" : Encoding.UTF8.GetString(buffer.ToArray());
        internal virtual Stream Open() => buffer = new MemoryStream();
        internal virtual void Aborted() { }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }
        public bool removeFileOnAbort { get; set; }
        internal override Stream Open() => File.Create(path);
        internal override void Aborted() { if (removeFileOnAbort) File.Delete(path); }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task transfer;
        public override bool isDone => transfer.IsCompleted;
    }

    /// <summary>
    /// Reads file:// addresses with File streams and https:// ones with HttpClient, on a worker
    /// thread; the coroutine polls isDone. A failed transfer (missing file, network, HTTP error,
    /// a redirect beyond redirectLimit, timeout, Abort) ends with an error result.
    /// </summary>
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }
        public const string kHttpVerbGET = "GET";
        readonly Uri uri;
        readonly string method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        Task transfer;
        long received;

        public UnityWebRequest(Uri uri, string method) { this.uri = uri; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(new Uri(uri), kHttpVerbGET) { downloadHandler = new DownloadHandler() };
        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);
        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            transfer = Task.Run(() => Transfer(cancel.Token));
            return new UnityWebRequestAsyncOperation { transfer = transfer };
        }

        async Task Transfer(CancellationToken token)
        {
            HttpClient client = null;
            try
            {
                Stream input;
                if (uri.IsFile) input = File.OpenRead(uri.LocalPath);
                else
                {
                    client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0, MaxAutomaticRedirections = Math.Max(1, redirectLimit) }) { Timeout = Timeout.InfiniteTimeSpan };
                    var message = new HttpRequestMessage(new HttpMethod(method), uri);
                    foreach (var header in headers) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                    // A redirect left unfollowed fails as Unity's "Redirect limit exceeded".
                    if (!response.IsSuccessStatusCode) { result = (int)response.StatusCode < 400 ? Result.ConnectionError : Result.ProtocolError; return; }
                    input = await response.Content.ReadAsStreamAsync();
                }
                var chunk = new byte[65536];
                using (input)
                using (Stream output = downloadHandler?.Open() ?? Stream.Null)
                    for (int n; (n = await input.ReadAsync(chunk, token)) > 0;)
                    {
                        await output.WriteAsync(chunk.AsMemory(0, n), token);
                        Interlocked.Add(ref received, n);
                    }
                result = Result.Success;
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
                if (token.IsCancellationRequested) downloadHandler?.Aborted();
            }
            finally { client?.Dispose(); }
        }

        /// <summary>Stops a transfer in progress (as a timeout does) and waits for it to end; nothing once it has ended.</summary>
        public void Abort()
        {
            if (transfer == null || transfer.IsCompleted) return;
            cancel.Cancel();
            transfer.Wait();
        }

        /// <summary>
        /// Only aborts here, while Unity's Dispose also releases the request and, by default,
        /// disposes its handlers.
        /// </summary>
        public void Dispose() => Abort();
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
            // The request is already done when it is returned, while Unity finishes the load over
            // later frames.
            var request = new AssetBundleCreateRequest { finished = true };
            // A missing file gives a null assetBundle with nothing logged here, while Unity also
            // logs an error.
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
        /// <summary>
        /// unloadAllLoadedObjects is ignored and the bundle is only marked destroyed, while Unity
        /// with true also unloads the objects loaded from it.
        /// </summary>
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
