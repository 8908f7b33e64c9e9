using System;

namespace DuelDesChateaux
{
    /// <summary>
    /// Decides when the idle server runs a full collection.
    /// </summary>
    public sealed class DuelServerIdleMemory
    {
        public bool ShouldCollect(double now, int rooms, int connections, bool pendingAccepts)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Tracks the incremental collection cycles the server slices over its frames.
    /// </summary>
    public sealed class DuelServerIncrementalMemory
    {
        public bool Active { get; private set; }

        public bool TryBegin(double now, long closedRoomCount)
        {
            throw new NotImplementedException();
        }

        public void Complete()
        {
            throw new NotImplementedException();
        }

        public void FullCollectionCompleted(double now, long closedRoomCount)
        {
            throw new NotImplementedException();
        }
    }
}
