namespace DuelDesChateaux
{
    /// <summary>
    /// Decides when the idle server runs a full collection: once, after IdleSeconds with no room,
    /// no connection and no pending socket; not again until the server has been busy.
    /// </summary>
    public sealed class DuelServerIdleMemory
    {
        public const double IdleSeconds = 30;
        double idleSince = -1;
        bool collected;

        public bool ShouldCollect(double now, int rooms, int connections, bool pendingAccepts)
        {
            if (rooms > 0 || connections > 0 || pendingAccepts)
            {
                idleSince = -1;
                collected = false;
                return false;
            }
            if (idleSince < 0) idleSince = now;
            if (collected || now - idleSince < IdleSeconds) return false;
            return collected = true;
        }
    }

    /// <summary>
    /// Tracks the incremental collection cycles the server slices over its frames: a cycle begins
    /// once ClosedRooms rooms have closed since the last full collection (a finished cycle or an
    /// idle collection), and no sooner than MinimumSeconds after the previous one.
    /// </summary>
    public sealed class DuelServerIncrementalMemory
    {
        public const int ClosedRooms = 8;
        public const double MinimumSeconds = 30;
        long closedAtLastCollection;
        double lastCollection = -MinimumSeconds;

        public bool Active { get; private set; }

        public bool TryBegin(double now, long closedRoomCount)
        {
            if (Active || closedRoomCount - closedAtLastCollection < ClosedRooms || now - lastCollection < MinimumSeconds) return false;
            closedAtLastCollection = closedRoomCount;
            lastCollection = now;
            return Active = true;
        }

        public void Complete()
        {
            Active = false;
        }

        public void FullCollectionCompleted(double now, long closedRoomCount)
        {
            Active = false;
            closedAtLastCollection = closedRoomCount;
            lastCollection = now;
        }
    }
}
