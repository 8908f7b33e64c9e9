using System;
using System.Diagnostics;
using System.Threading;

namespace DuelDesChateaux
{
    public sealed class DuelServerTelemetry : IDisposable
    {
        public DuelServerTelemetry(string directory, double intervalSeconds, long maxBytes, int files)
        {
            throw new NotImplementedException();
        }

        public bool Enabled { get; private set; }
        public DuelTrafficCounters Traffic { get; private set; }
        public string DirectoryPath { get; private set; }
        public bool SampleDue { get; private set; }
        /// <summary>Null until writing fails; the server keeps running.</summary>
        public string Failure { get; private set; }

        public static double MillisecondsSince(long stopwatchTimestamp)
        {
            return (Stopwatch.GetTimestamp() - stopwatchTimestamp) * 1000d / Stopwatch.Frequency;
        }

        public void Event(string type, string roomId, int seat, string detail)
        {
            throw new NotImplementedException();
        }

        public void RecordSimulation(string roomId, int steps, double milliseconds)
        {
            throw new NotImplementedException();
        }

        public void RecordFrame(float dt, double updateMs, double tickMs, double broadcastMs)
        {
            throw new NotImplementedException();
        }

        public void ObserveMatch(string roomId, string status, int activeProjectiles)
        {
            throw new NotImplementedException();
        }

        public void Sample(int connections, int waiting, int started, int finished, int suspended, int incomingQueued, int outgoingQueued)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Bytes on the wire, counted from each connection's read and write threads.
    /// </summary>
    public sealed class DuelTrafficCounters
    {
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
