using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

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

        public DuelPhase phase;
        public int player, turn, wind, bonusRound, map;
        public string message;
        public int[] hp, maxHp, shots, turnsTaken, repairs, bonusSelections;
        /// <summary>Flattened row by row: charges[seat * missile count + missile], decks[seat * 5 + slot].</summary>
        public int[] charges, decks;
        public DuelAim[] aim;
        public DuelBonusOffer[] bonusOffers;
        public DuelProjectile[] projectiles;
        public DuelExplosion[] explosions;
        public DuelGate gate;
        public Vector2[] trail;
        /// <summary>The special missiles' lasting effects; paint[castle] is the seat whose mark it bears, −1 for none.</summary>
        public DuelCloud[] clouds;
        public DuelEgg[] eggs;
        public DuelQuake[] quakes;
        public int[] paint;
        /// <summary>
        /// The new carves, layer after layer: holeCount[layer] of them, which are that layer's
        /// holes from index holeStart[layer] on (0 in a full state: replay them on a restored terrain).
        /// </summary>
        public DuelHole[] holes;
        public int[] holeStart, holeCount;

        /// <summary>
        /// cursor is the peer's own int[4], kept between calls; full sends everything again.
        /// </summary>
        public static DuelNetState Capture(DuelSimulation sim, int[] cursor, bool full)
        {
            var state = new DuelNetState
            {
                phase = sim.phase, player = sim.player, turn = sim.turn, wind = sim.wind, bonusRound = sim.bonusRound,
                map = sim.MapIndex, message = sim.message, hp = sim.hp.ToArray(), maxHp = sim.maxHp.ToArray(),
                shots = sim.shots.ToArray(), turnsTaken = sim.turnsTaken.ToArray(), repairs = sim.repairs.ToArray(),
                bonusSelections = sim.bonusSelections.ToArray(), charges = sim.charges.Cast<int>().ToArray(),
                decks = sim.decks.Cast<int>().ToArray(), aim = sim.aim.ToArray(), bonusOffers = sim.bonusOffers.ToArray(),
                projectiles = sim.projectiles.ToArray(), explosions = sim.explosions.ToArray(), gate = sim.gate,
                trail = sim.trail.ToArray(), clouds = sim.clouds.ToArray(), eggs = sim.eggs.ToArray(), quakes = sim.quakes.ToArray(),
                paint = sim.paint.ToArray(), holeStart = new int[4], holeCount = new int[4]
            };
            var holes = new List<DuelHole>();
            for (int layer = 0; layer < 4; layer++)
            {
                List<DuelHole> list = sim.holes[layer];
                state.holeStart[layer] = full ? 0 : cursor[layer];
                state.holeCount[layer] = list.Count - state.holeStart[layer];
                holes.AddRange(list.Skip(state.holeStart[layer]));
                cursor[layer] = list.Count;
            }
            state.holes = holes.ToArray();
            return state;
        }
    }
}
