using System;

namespace DuelDesChateaux
{
    /// <summary>
    /// A match as the server sends it to one seat. winner: -2 undecided, -1 draw, else the seat.
    /// </summary>
    [Serializable]
    public sealed class DuelNetState
    {
        public string match;
        public int seat, winner;
        /// <summary>Only in full states (join, reconnect, sync); null otherwise.</summary>
        public DuelProfile[] players;
        public bool suspended;
        public float remaining, bonusRevealRemaining;
        public string status;

        /// <summary>
        /// cursor is the peer's own int[4], kept between calls; full sends everything again.
        /// </summary>
        public static DuelNetState Capture(DuelSimulation sim, int[] cursor, bool full)
        {
            throw new NotImplementedException();
        }
    }
}
