/*
 * Holds serializable combat-map entries in a Unity asset and chooses one by trophy count. Trophies
 * map to an arena tier, SelectIndex counts the entries of that tier, then takes the n-th such
 * entry from a seeded random draw, so one seed and one array give one index. The returned index
 * points into the full array, ready for Get.
 */
using System;
using UnityEngine;

namespace DuelDesChateaux {
    [Serializable]
    public sealed class DuelMapDefinition
    {
        public string id;
        public string title;
        [Tooltip("0 Vallée, 1 Forêt, 2 Îles célestes, 3 Ruines sombres ; -1 carte historique hors tirage.")]
        public int arenaIndex;
        public Texture2D background;
        public Texture2D obstacles;
        public Texture2D ground;
        public float miniBottom;
        public float miniTop = 200f;
    }

    [CreateAssetMenu(menuName = "Duel/Cartes de combat")]
    public sealed class DuelMapCatalog : ScriptableObject
    {
        public DuelMapDefinition[] maps;

        public DuelMapDefinition Get(int index)
        {
            if (maps == null || index < 0 || index >= maps.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Carte de combat inconnue.");
            }
            return maps[index];
        }

        public static int ArenaIndex(int trophies)
        {
            // Negative counts are treated as zero, and each thousand trophies raises the tier,
            // capped at 3: 2500 gives 2, 7000 gives 3.
            return Math.Min(3, Math.Max(0, trophies) / 1000);
        }

        public static int MatchTrophies(int left, int right)
        {
            // Uses the weaker player's clamped count, so -5 against 1200 gives 0.
            return Math.Min(Math.Max(0, left), Math.Max(0, right));
        }

        public int Pick(int seed) { return Pick(seed, 0); }
        public int Pick(int seed, int trophies) { return SelectIndex(maps, seed, trophies); }
        public static int SelectIndex(DuelMapDefinition[] available, int seed, int trophies)
        {
            // Required is always 0 to 3, so entries with arenaIndex -1 never qualify.
            int required = ArenaIndex(trophies), count = 0;
            if (available == null) {
                throw new InvalidOperationException("Catalogue de cartes absent.");
            }
            foreach (DuelMapDefinition map in available) {
                if (map != null && map.arenaIndex == required) {
                    count++;
                }
            }
            if (count == 0) {
                throw new InvalidOperationException("Aucune carte pour l'arène " + (required + 1) + ".");
            }

            int remaining = new System.Random(seed).Next(count);
            for (int i = 0; i < available.Length; i++) {
                // The post-decrement runs only for matching entries; with remaining 1, the first
                // match fails and the second is returned.
                if (available[i] != null && available[i].arenaIndex == required && remaining-- == 0) {
                    return i;
                }
            }
            throw new InvalidOperationException("Tirage de carte invalide.");
        }
    }
}
