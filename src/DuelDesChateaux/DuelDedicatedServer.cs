/*
 * Runs the game's headless TCP server as a Unity component. Start launches the server only in
 * batch mode: it reads command-line options, builds the store, match server, admin and optional
 * telemetry, then starts a background thread that accepts sockets into a queue. Each frame, Update
 * drains that queue on the main thread, reads up to a fixed number of messages per connection,
 * ticks and periodically broadcasts the match, then runs either a full idle collection or a 1 ms
 * incremental GC slice. OnDestroy records a final sample and releases the listener, sockets, store
 * and telemetry.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.Scripting;
using Debug = UnityEngine.Debug;

namespace DuelDesChateaux
{
    /// <summary>Serveur headless : autorité sur la simulation.</summary>
    public sealed class DuelDedicatedServer : MonoBehaviour
    {
        public DuelServerAssets assets;
        TcpListener listener;
        /// <summary>
        /// Written by the accept thread and drained by Update on the main thread, so it must be a
        /// concurrent queue.
        /// </summary>
        readonly ConcurrentQueue<TcpClient> accepted = new ConcurrentQueue<TcpClient>();
        /// <summary>
        /// Touched only from the main thread, keyed by ids handed out from nextId.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, DuelTcpConnection> connections =
            new System.Collections.Generic.Dictionary<int, DuelTcpConnection>();
        readonly Stopwatch clock = new Stopwatch();
        readonly DuelServerIdleMemory idleMemory = new DuelServerIdleMemory();
        readonly DuelServerIncrementalMemory incrementalMemory = new DuelServerIncrementalMemory();
        /// <summary>
        /// Snapshot of the current incremental collection: managed memory before it, slice count,
        /// start time, and total and longest slice times, reported when it finishes.
        /// </summary>
        long incrementalBefore;
        int incrementalSlices;
        double incrementalStarted;
        double incrementalTotalMs;
        double incrementalMaxMs;
        DuelMatchServer server;
        DuelServerStore store;
        DuelServerTelemetry telemetry;
        DuelServerAdmin admin;
        bool telemetryWarning;
        int nextId;
        int maxConnections;
        double nextBroadcast;
        /// <summary>
        /// Volatile because the accept thread reads it while OnDestroy sets it on the main thread.
        /// </summary>
        volatile bool closing;

        /// <summary>
        /// Returns the argument that follows the first exact match of key. A key given as the last
        /// argument has no value, so the loop stops one short and the fallback is returned; for
        /// example, "-duel-port" at the very end yields "7777".
        /// </summary>
        public static string Argument(string key, string fallback)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == key) return args[i + 1];
            return fallback;
        }

        /// <summary>
        /// Accepts only whole numbers from minimum to 4096 inclusive. A missing option uses the
        /// fallback, and a non-numeric or out-of-range value throws, which stops startup.
        /// </summary>
        static int CapacityArgument(string key, int fallback, int minimum)
        {
            int value;
            if (!int.TryParse(Argument(key, fallback.ToString()), out value) || value < minimum || value > 4096)
                throw new ArgumentException(key + " doit être compris entre " + minimum + " et 4096.");
            return value;
        }

        void Start()
        {
            if (Application.isBatchMode) StartDedicated();
            else Debug.Log("Scène serveur préparée. Exporter le build Dedicated Server pour la lancer.");
        }

        /// <summary>
        /// Any exception during setup is logged and the process exits with code 2. Telemetry
        /// failure is the exception: it is caught locally and the server runs without it.
        /// </summary>
        void StartDedicated()
        {
            try
            {
                // int.Parse throws on a non-numeric port; the outer catch turns that into exit
                // code 2.
                int port = int.Parse(Argument("-duel-port", "7777"));
                if (port < 1024 || port > 65535) throw new ArgumentException("Port hors limites (1024–65535).");
                int maximumRooms = CapacityArgument("-duel-max-rooms", 64, 1);
                maxConnections = CapacityArgument("-duel-max-connections", 128, 2);
                string bind = Argument("-duel-bind", "127.0.0.1");
                string data = System.IO.Path.GetFullPath(Argument("-duel-data",
                    System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), "ServerData")));
                string storageMode = Argument("-duel-storage", "json");
                // Only "json" is accepted here; every other value throws.
                if (storageMode == "json")
                    store = new DuelServerStore(data, null);
                else
                    throw new ArgumentException("Stockage inconnu : json ou mariadb attendu.");
                server = new DuelMatchServer(store, assets.Create, assets.fingerprint, maximumRooms, maxConnections);
                admin = new DuelServerAdmin(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath),
                    "Admin"), Application.version, null);
                server.AdminLogin = admin.Login;
                admin.Poll(server, 0);
                // Messages for ids that are no longer in connections are dropped silently.
                server.Send = (id, m) =>
                {
                    DuelTcpConnection c; if (connections.TryGetValue(id, out c)) c.Send(JsonUtility.ToJson(m));
                };
                server.Close = id => { DuelTcpConnection c; if (connections.TryGetValue(id, out c)) c.Dispose(); };
                listener = new TcpListener(IPAddress.Parse(bind), port);
                // The backlog is at least 32, so 128 connections gives 128 and 10 gives 32.
                listener.Start(Math.Max(32, maxConnections));
                // Update does nothing until this clock runs, so the frame loop stays inert if
                // setup fails before this point.
                clock.Start();
                Application.runInBackground = true;
                Application.targetFrameRate = 60;
                if (Argument("-duel-telemetry", "on") != "off")
                {
                    try
                    {
                        string dir = Argument("-duel-metrics", System.IO.Path.Combine(
                            System.IO.Path.GetDirectoryName(Application.dataPath), "Telemetry"));
                        telemetry = new DuelServerTelemetry(dir, 5d, 8388608L, 4);
                        server.Telemetry = telemetry;
                        telemetry.Event("server_ready", null, -1,
                            "port=" + port + "; storage=" + storageMode + "; max_rooms=" + maximumRooms +
                            "; max_connections=" + maxConnections);
                        Debug.Log("DUEL TELEMETRY | " + telemetry.DirectoryPath + " | intervalle 5 s");
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("DUEL TELEMETRY indisponible : " + e.GetType().Name);
                    }
                }
                // Un slice de 1 ms reste sous une frame à 60 Hz. Si le runtime coupé ne fonctionne pas,
                // on conserve la collecte automatique et on garde le nettoyage explicite au repos.
                if (GarbageCollector.isIncremental)
                    GarbageCollector.incrementalTimeSliceNanoseconds = 1000000UL;
                else Debug.LogWarning("DUEL GC | collecte incrémentale indisponible ; GC automatique et nettoyage au repos uniquement.");
                if (telemetry != null)
                    telemetry.Event("server_gc_mode", null, -1,
                        "incremental=" + GarbageCollector.isIncremental +
                        "; slice_ns=" + 1000000UL);
                // Started last, once listener, server and telemetry exist, so accepted clients
                // always find them ready.
                new Thread(AcceptLoop) { IsBackground = true, Name = "Duel acceptation" }.Start();
                Debug.Log("DUEL SERVER READY | " + bind + ":" + port + " | protocole " + 2 +
                    " | stockage " + storageMode + " | salons " + maximumRooms + " | connexions " + maxConnections);
            }
            catch (Exception e)
            {
                Debug.LogError("Le serveur ne peut pas démarrer : " + e.Message +
                    ". Aucun autre processus ne sera arrêté.");
                Application.Quit(2);
            }
        }

        void AcceptLoop()
        {
            try
            {
                while (!closing)
                {
                    // Blocks until a client arrives. Stopping the listener in OnDestroy makes this
                    // throw, and the catches below end the thread quietly.
                    var client = listener.AcceptTcpClient();
                    // Caps only the queue of clients waiting for Update; the connection limit is
                    // checked again when they are dequeued.
                    if (accepted.Count >= maxConnections) client.Close();
                    else accepted.Enqueue(client);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Update()
        {
            // server is null outside batch mode or when startup failed before creating it.
            if (server == null || !clock.IsRunning) return;
            long updateStarted = Stopwatch.GetTimestamp();
            double now = clock.Elapsed.TotalSeconds;
            if (admin != null) admin.Poll(server, now);
            TcpClient raw;
            while (accepted.TryDequeue(out raw))
            {
                // Clients over the limit are closed and logged without ever receiving an id.
                if (connections.Count >= maxConnections) { telemetry?.Event("connection_rejected", null, -1, "connection_limit"); raw.Close(); continue; }
                int id = ++nextId;
                connections.Add(id, new DuelTcpConnection(raw, 16 * 1024, telemetry == null ? null : telemetry.Traffic));
                server.Connected(id, now);
            }
            // Iterates over a snapshot because closed connections are removed from the dictionary
            // inside the loop.
            var pairs = connections.ToArray();
            for (int i = 0; i < pairs.Length; i++)
            {
                var pair = pairs[i];
                // At most 32 messages per connection per frame; any remaining messages wait for
                // later frames, so one busy client cannot stall the others.
                int budget = 32;
                string json;
                while (budget-- > 0 && pair.Value.TryRead(out json))
                {
                    // Declared outside the try so the error reply can echo the request number.
                    // When parsing itself fails, request stays null and the reply carries 0.
                    DuelNetMessage request = null;
                    try
                    {
                        request = JsonUtility.FromJson<DuelNetMessage>(json);
                        server.Receive(pair.Key, request, now);
                    }
                    catch (Exception e)
                    {
                        if (telemetry != null) telemetry.Event("command_error", null, -1,
                            e.GetType().Name + " | " + e.StackTrace);
                        Debug.LogWarning("Commande réseau refusée : " + e.GetType().Name);
                        pair.Value.Send(JsonUtility.ToJson(new DuelNetMessage {
                            type = "error", request = request != null ? request.request : 0,
                            error = "Erreur de traitement côté serveur. Réessaie ton action."
                        }));
                    }
                }
                // The server is notified before the id is removed, while Send and Close can still
                // find the connection.
                if (pair.Value.Closed)
                {
                    server.Disconnected(pair.Key, now);
                    connections.Remove(pair.Key);
                }
            }
            long tickStarted = Stopwatch.GetTimestamp();
            // The step is capped at 0.1 s, so a 0.5 s stall advances the simulation by only 0.1 s.
            // A failing tick is logged and the frame continues.
            try { server.Tick(Mathf.Min(Time.unscaledDeltaTime, 0.1f), now); }
            catch (Exception e)
            {
                if (telemetry != null) telemetry.Event("simulation_error", null, -1,
                    e.GetType().Name + " | " + e.StackTrace);
                Debug.LogError("Simulation serveur : " + e.GetType().Name);
            }
            double tickMs = DuelServerTelemetry.MillisecondsSince(tickStarted);
            double broadcastMs = 0d;
            if (now >= nextBroadcast)
            {
                long broadcastStarted = Stopwatch.GetTimestamp();
                // The next time is set from now rather than from the previous target, so
                // broadcasts run at most every 50 ms and a slow frame does not trigger catch-up
                // bursts.
                nextBroadcast = now + 0.05;
                try { server.Broadcast(now); }
                catch (Exception e)
                {
                    if (telemetry != null) telemetry.Event("broadcast_error", null, -1,
                        e.GetType().Name + " | " + e.StackTrace);
                    Debug.LogError("Diffusion serveur : " + e.GetType().Name);
                }
                broadcastMs = DuelServerTelemetry.MillisecondsSince(broadcastStarted);
            }
            // A full collection is chosen when idleMemory decides from room count, connection
            // count and pending accepts. Otherwise at most one incremental slice runs this frame.
            if (idleMemory.ShouldCollect(now, server.Rooms.Count, connections.Count, !accepted.IsEmpty))
            {
                CollectIdleMemory();
                incrementalMemory.FullCollectionCompleted(now, server.ClosedRoomCount);
            }
            else CollectIncrementalMemory(now, updateStarted);
            if (telemetry != null)
            {
                telemetry.RecordFrame(Time.unscaledDeltaTime, DuelServerTelemetry.MillisecondsSince(updateStarted),
                    tickMs, broadcastMs);
                if (telemetry.SampleDue) SampleTelemetry();
                if (telemetry.Failure != null && !telemetryWarning)
                {
                    telemetryWarning = true;
                    Debug.LogWarning("DUEL TELEMETRY arrêtée (le jeu continue) : " + telemetry.Failure);
                }
            }
        }

        /// <summary>
        /// Spreads one collection across frames in 1 ms slices. TryBegin decides when a new
        /// collection starts, Active keeps it going across frames, and Complete ends it before the
        /// summary is logged.
        /// </summary>
        void CollectIncrementalMemory(double now, long updateStarted)
        {
            if (!GarbageCollector.isIncremental || GarbageCollector.GCMode == GarbageCollector.Mode.Disabled) return;
            // En cas de pointe, on saute le travail GC de la frame pour ne pas ralentir la boucle qu'il cherche à rendre fluide.
            if (DuelServerTelemetry.MillisecondsSince(updateStarted) >= 12d) return;
            // Starting a collection resets the per-collection counters so the summary covers only
            // this run.
            if (incrementalMemory.TryBegin(now, server.ClosedRoomCount))
            {
                incrementalBefore = GC.GetTotalMemory(false);
                incrementalStarted = now;
                incrementalSlices = 0;
                incrementalTotalMs = incrementalMaxMs = 0;
                if (telemetry != null)
                    telemetry.Event("server_incremental_gc_started", null, -1,
                        "closed_rooms=" + server.ClosedRoomCount);
            }
            if (!incrementalMemory.Active) return;

            long started = Stopwatch.GetTimestamp();
            // Asks for one slice of 1,000,000 ns, that is 1 ms.
            bool completed = GarbageCollector.CollectIncremental(1000000UL);
            double sliceMs = DuelServerTelemetry.MillisecondsSince(started);
            incrementalSlices++;
            incrementalTotalMs += sliceMs;
            incrementalMaxMs = Math.Max(incrementalMaxMs, sliceMs);
            // A true result returns here, so the next slice runs on a later frame.
            if (completed) return;

            incrementalMemory.Complete();
            string detail =
                FormattableString.Invariant($"managed_before_mib={incrementalBefore / 1048576.0:F3}; ") +
                FormattableString.Invariant($"managed_after_mib={GC.GetTotalMemory(false) / 1048576.0:F3}; ") +
                FormattableString.Invariant($"slices={incrementalSlices}; gc_total_ms={incrementalTotalMs:F3}; ") +
                FormattableString.Invariant($"gc_max_slice_ms={incrementalMaxMs:F3}; ") +
                FormattableString.Invariant($"wall_seconds={now - incrementalStarted:F3}");
            if (telemetry != null) telemetry.Event("server_incremental_gc", null, -1, detail);
            Debug.Log("DUEL INCREMENTAL GC | " + detail);
        }

        /// <summary>
        /// Blocking full collection, used only when idleMemory allows it. Memory is measured
        /// without forcing a collection, so the before and after figures bracket just this
        /// GC.Collect call.
        /// </summary>
        void CollectIdleMemory()
        {
            long before = GC.GetTotalMemory(false);
            long started = Stopwatch.GetTimestamp();
            GC.Collect();
            long after = GC.GetTotalMemory(false);
            double milliseconds = DuelServerTelemetry.MillisecondsSince(started);
            string detail =
                FormattableString.Invariant($"managed_before_mib={before / 1048576.0:F3}; managed_after_mib={after / 1048576.0:F3}; ") +
                FormattableString.Invariant($"duration_ms={milliseconds:F3}");
            if (telemetry != null) telemetry.Event("server_idle_gc", null, -1, detail);
            Debug.Log("DUEL IDLE GC | " + detail);
        }

        /// <summary>
        /// Classifies each room by checking finished first, then a missing sim (waiting). A started
        /// room with any null peer counts as suspended and otherwise as active. Per-match data goes
        /// only to rooms with a sim, which includes finished ones that still have one. Queue sizes
        /// are summed over all live connections.
        /// </summary>
        void SampleTelemetry()
        {
            int waiting = 0, started = 0, finished = 0, suspended = 0, incomingQueued = 0, outgoingQueued = 0;
            foreach (var room in server.Rooms)
            {
                string status;
                if (room.finished) { finished++; status = "finished"; }
                else if (room.sim == null) { waiting++; status = "waiting"; }
                else
                {
                    started++;
                    bool interrupted = room.peers.Any(p => p == null);
                    if (interrupted) suspended++;
                    status = interrupted ? "suspended" : "active";
                }
                if (room.sim != null)
                    telemetry.ObserveMatch(room.id, status, room.sim.projectiles.Count(p => p.active));
            }
            foreach (var connection in connections.Values)
            {
                incomingQueued += connection.PendingIncoming;
                outgoingQueued += connection.PendingOutgoing;
            }
            telemetry.Sample(connections.Count, waiting, started, finished, suspended, incomingQueued, outgoingQueued);
        }

        void OnDestroy()
        {
            // The final sample is taken before sockets are closed, so it still shows the live
            // connections.
            if (telemetry != null && telemetry.Enabled && server != null)
            {
                telemetry.Event("server_stopping", null, -1, null);
                SampleTelemetry();
            }
            try
            {
                // Set before stopping the listener so the accept thread exits instead of looping
                // after its blocking call fails.
                closing = true;
                if (listener != null) listener.Stop();
                foreach (var c in connections.Values) c.Dispose();
                TcpClient c2; while (accepted.TryDequeue(out c2)) c2.Close();
                if (store != null) store.Dispose();
            }
            finally
            {
                // In finally, so telemetry is released even if closing sockets or the store
                // throws.
                if (telemetry != null) telemetry.Dispose();
            }
        }
    }
}
