/*
 * Writes server telemetry as JSON lines. Event writes one line at once. RecordFrame,
 * RecordSimulation and ObserveMatch only add to the current SampleLine and a table of MatchLine
 * entries, keyed by room. Sample writes those as one line and starts fresh ones, and the host
 * polls SampleDue to know when to call it. Write rotates the files before a line would overflow
 * maxBytes. A write failure disables writing and records Failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

namespace DuelDesChateaux
{
    /// <summary>
    /// JSON lines, one object a line with its UTC time ("kind" event or sample), appended to
    /// telemetry.jsonl. A file that would grow past maxBytes becomes telemetry.1.jsonl (older ones
    /// shift to .2, .3…) and only `files` files are kept. Called from the main thread; only Traffic
    /// is shared with the connection threads.
    /// </summary>
    public sealed class DuelServerTelemetry : IDisposable
    {
        [Serializable]
        sealed class EventLine
        {
            public string utc, kind = "event", type, room;
            public int seat;
            public string detail;
        }

        /// <summary>
        /// Holds one room's figures for the current sample. Steps and simulation_ms are summed over
        /// RecordSimulation calls, and simulation_max_ms is the slowest single call. Status and
        /// projectiles keep the last ObserveMatch values.
        /// </summary>
        [Serializable]
        sealed class MatchLine
        {
            public string room, status;
            public int projectiles, steps;
            public double simulation_ms, simulation_max_ms;
        }

        /// <summary>The *_avg fields hold sums until Sample divides them by frames.</summary>
        [Serializable]
        sealed class SampleLine
        {
            public string utc, kind = "sample";
            /// <summary>
            /// Frames counts the RecordFrame calls and is the divisor Sample uses for the four
            /// averages.
            /// </summary>
            public int connections, waiting, started, finished, suspended, incoming_queued, outgoing_queued, frames;
            public long received_bytes, sent_bytes;
            public double frame_ms_avg, frame_ms_max, update_ms_avg, update_ms_max, tick_ms_avg, tick_ms_max, broadcast_ms_avg, broadcast_ms_max;
            public List<MatchLine> matches = new List<MatchLine>();
        }

        readonly double interval;
        readonly long maxBytes;
        readonly int files;
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Holds the rooms seen since the last sample. Sample moves their lines into the sample and
        /// clears the table, so a room with no activity in an interval is absent from that line.
        /// </summary>
        readonly Dictionary<string, MatchLine> matches = new Dictionary<string, MatchLine>();
        SampleLine sample = new SampleLine();
        FileStream stream;
        double nextSample;

        public DuelServerTelemetry(string directory, double intervalSeconds, long maxBytes, int files)
        {
            DirectoryPath = Path.GetFullPath(directory);
            Directory.CreateDirectory(DirectoryPath);
            interval = intervalSeconds;
            this.maxBytes = maxBytes;
            this.files = files;
            stream = Open(FileMode.Append);
            // The clock starts with this object, so the first sample falls due interval seconds
            // after construction.
            nextSample = interval;
            Traffic = new DuelTrafficCounters();
            Enabled = true;
        }

        public bool Enabled { get; private set; }
        public DuelTrafficCounters Traffic { get; private set; }
        public string DirectoryPath { get; private set; }
        public bool SampleDue { get { return Enabled && clock.Elapsed.TotalSeconds >= nextSample; } }
        /// <summary>Null until writing fails; the server keeps running.</summary>
        public string Failure { get; private set; }

        public static double MillisecondsSince(long stopwatchTimestamp)
        {
            // Converts Stopwatch ticks to milliseconds: at 10,000,000 ticks per second, 25,000
            // elapsed ticks give 2.5 ms.
            return (Stopwatch.GetTimestamp() - stopwatchTimestamp) * 1000d / Stopwatch.Frequency;
        }

        public void Event(string type, string roomId, int seat, string detail)
        {
            if (Enabled) Write(JsonUtility.ToJson(new EventLine { utc = Utc(), type = type, room = roomId, seat = seat, detail = detail }));
        }

        public void RecordSimulation(string roomId, int steps, double milliseconds)
        {
            var m = Match(roomId);
            m.steps += steps;
            m.simulation_ms += milliseconds;
            m.simulation_max_ms = Math.Max(m.simulation_max_ms, milliseconds);
        }

        public void RecordFrame(float dt, double updateMs, double tickMs, double broadcastMs)
        {
            var s = sample;
            s.frames++;
            // Dt is in seconds: a 0.016 s frame adds 16 to the sum and may raise the maximum.
            s.frame_ms_avg += dt * 1000d; s.frame_ms_max = Math.Max(s.frame_ms_max, dt * 1000d);
            s.update_ms_avg += updateMs; s.update_ms_max = Math.Max(s.update_ms_max, updateMs);
            s.tick_ms_avg += tickMs; s.tick_ms_max = Math.Max(s.tick_ms_max, tickMs);
            s.broadcast_ms_avg += broadcastMs; s.broadcast_ms_max = Math.Max(s.broadcast_ms_max, broadcastMs);
        }

        public void ObserveMatch(string roomId, string status, int activeProjectiles)
        {
            var m = Match(roomId);
            m.status = status;
            m.projectiles = activeProjectiles;
        }

        public void Sample(int connections, int waiting, int started, int finished, int suspended, int incomingQueued, int outgoingQueued)
        {
            var s = sample;
            s.utc = Utc();
            s.connections = connections; s.waiting = waiting; s.started = started; s.finished = finished; s.suspended = suspended;
            s.incoming_queued = incomingQueued; s.outgoing_queued = outgoingQueued;
            // Interlocked.Read pairs with the connection threads' Interlocked.Add. The totals are
            // never reset, so each sample carries the bytes counted since start, not those of the
            // interval.
            s.received_bytes = Interlocked.Read(ref Traffic.receivedBytes);
            s.sent_bytes = Interlocked.Read(ref Traffic.sentBytes);
            // With zero frames the divisor is 1, so the sums, still zero, stay zero instead of
            // dividing by zero.
            int n = Math.Max(1, s.frames);
            s.frame_ms_avg /= n; s.update_ms_avg /= n; s.tick_ms_avg /= n; s.broadcast_ms_avg /= n;
            s.matches.AddRange(matches.Values);
            if (Enabled) Write(JsonUtility.ToJson(s));
            // The sample and the match table are reset even when writing is disabled. The next
            // deadline counts from now, so a late call delays the following sample instead of
            // bunching samples together.
            sample = new SampleLine();
            matches.Clear();
            nextSample = clock.Elapsed.TotalSeconds + interval;
        }

        MatchLine Match(string roomId)
        {
            MatchLine m;
            if (!matches.TryGetValue(roomId, out m)) matches.Add(roomId, m = new MatchLine { room = roomId });
            return m;
        }

        static string Utc()
        {
            return DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        }

        string FilePath(int index)
        {
            return Path.Combine(DirectoryPath, index == 0 ? "telemetry.jsonl" : "telemetry." + index + ".jsonl");
        }

        FileStream Open(FileMode mode)
        {
            // No buffer: each line reaches the file at once, and a failure shows on its own write.
            return new FileStream(FilePath(0), mode, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, 1);
        }

        void Write(string line)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                // Rotation needs a non-empty file, so a line longer than maxBytes still lands in a
                // fresh file instead of rotating on every write. For example, with maxBytes 1000,
                // 980 bytes written and a 30-byte line, the files rotate first.
                if (stream.Length > 0 && stream.Length + bytes.Length > maxBytes)
                {
                    stream.Dispose();
                    // The oldest file is overwritten by the one before it.
                    for (int i = files - 1; i >= 1; i--)
                        if (File.Exists(FilePath(i - 1)))
                        {
                            // With files = 3 this moves .1 to .2, then the live file to .1;
                            // File.Delete does nothing for a missing path. With files = 1 nothing
                            // moves, and the Create below truncates the live file.
                            File.Delete(FilePath(i));
                            File.Move(FilePath(i - 1), FilePath(i));
                        }
                    stream = Open(FileMode.Create);
                }
                stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                // Event and Sample write only while Enabled is true, so Failure keeps the first
                // error and no later write is tried.
                Failure = e.GetType().Name + " : " + e.Message;
                Enabled = false;
                stream.Dispose();
            }
        }

        public void Dispose()
        {
            Enabled = false;
            stream.Dispose();
        }
    }

    /// <summary>
    /// Bytes on the wire, counted from each connection's read and write threads.
    /// </summary>
    public sealed class DuelTrafficCounters
    {
        /// <summary>
        /// These are public fields so the counter methods and Sample can pass them by ref to
        /// Interlocked.
        /// </summary>
        public long receivedBytes, sentBytes;

        public void Received(int bytes)
        {
            Interlocked.Add(ref receivedBytes, bytes);
        }

        public void Sent(int bytes)
        {
            Interlocked.Add(ref sentBytes, bytes);
        }
    }
}
