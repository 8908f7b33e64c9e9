using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace DuelDesChateaux
{
    /// <summary>A victory chest; it opens for free at readyAt (Unix seconds) or earlier with the prototype key.</summary>
    [Serializable]
    public sealed class DuelChest
    {
        public long readyAt;
    }

    /// <summary>
    /// One player's progress. Public fields only, so JsonUtility saves it locally and the server
    /// sends it in messages.
    /// </summary>
    [Serializable]
    public sealed class DuelProfile
    {
        const int MaxLevel = 10, MaxChests = 4, MaxNameLength = 16;
        public string playerName = "Azur";
        public int avatar, castleColour, castleVariant;
        public bool classicCannon;
        public int trophies, wins, games, coins;
        public int[] deck = { 0, 1, 2, 3, 4 };
        public int[] levels = Enumerable.Repeat(1, DuelCatalog.MissileCount).ToArray();
        public int[] cards = new int[DuelCatalog.MissileCount];
        public List<DuelChest> chests = new List<DuelChest>();

        /// <summary>
        /// Puts the missile in the deck slot; if it already sits in another slot, the two slots
        /// swap, so the deck never holds a missile twice. False when nothing changes.
        /// </summary>
        public bool Equip(int slot, int missile)
        {
            if (slot < 0 || slot >= deck.Length || missile < 0 || missile >= levels.Length || deck[slot] == missile) return false;
            int other = Array.IndexOf(deck, missile);
            if (other >= 0) deck[other] = deck[slot];
            deck[slot] = missile;
            return true;
        }
        public bool CanUpgrade(int missile)
        {
            int level = levels[missile];
            return level < MaxLevel && coins >= DuelEconomy.UpgradePrice(level, missile) && cards[missile] >= DuelEconomy.CardsRequired(level, missile);
        }
        public bool Upgrade(int missile)
        {
            if (!CanUpgrade(missile)) return false;
            int level = levels[missile];
            coins -= DuelEconomy.UpgradePrice(level, missile);
            cards[missile] -= DuelEconomy.CardsRequired(level, missile);
            levels[missile] = level + 1;
            return true;
        }
        /// <summary>
        /// Counts a finished duel: a win gives +30 trophies and a chest ready 10 minutes later
        /// while a slot is free; a loss or an abandon costs 15 trophies (the count may go below
        /// zero: the arena and map readers count it as 0). Returns whether a chest was granted.
        /// </summary>
        public bool RecordResult(bool victory, long now)
        {
            games++;
            if (!victory) { trophies -= 15; return false; }
            wins++; trophies += 30;
            if (chests.Count >= MaxChests) return false;
            chests.Add(new DuelChest { readyAt = now + 600 });
            return true;
        }
        /// <summary>Opens a held chest, ready or not (free key), and adds its reward. The server passes the slot unchecked.</summary>
        public bool OpenChest(int slot, DuelChestReward reward)
        {
            if (slot < 0 || slot >= chests.Count) return false;
            chests.RemoveAt(slot);
            coins += reward.coins;
            for (int i = 0; i < cards.Length && i < reward.cards.Length; i++) cards[i] += reward.cards[i];
            return true;
        }
        /// <summary>The name without control characters or surrounding spaces, at most 16 characters; "" when nothing is left.</summary>
        public static string CleanName(string raw)
        {
            string name = new string((raw ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (name.Length <= MaxNameLength) return name;
            // The cut never splits a surrogate pair (an emoji).
            return name.Substring(0, char.IsHighSurrogate(name[MaxNameLength - 1]) ? MaxNameLength - 1 : MaxNameLength).TrimEnd();
        }
    }

    /// <summary>The local save: the two profiles of this device, the selected one and the AI difficulty.</summary>
    [Serializable]
    public sealed class DuelSave
    {
        public DuelProfile[] profiles = { new DuelProfile(), new DuelProfile { playerName = "Braise", castleColour = 1 } };
        public int selectedProfile;
        public int difficulty = 1;
    }

    public sealed class DuelChestReward
    {
        public int coins;
        /// <summary>Cards won per missile id.</summary>
        public int[] cards = new int[DuelCatalog.MissileCount];

        /// <summary>50 to 100 coins and 6 cards spread at random over the missiles.</summary>
        public static DuelChestReward Roll(System.Random random)
        {
            var reward = new DuelChestReward { coins = random.Next(50, 101) };
            for (int i = 0; i < 6; i++) reward.cards[random.Next(reward.cards.Length)]++;
            return reward;
        }
    }

    /// <summary>Upgrade costs, shared by the client's screens and the server's account commands.</summary>
    public static class DuelEconomy
    {
        /// <summary>Coins to go from this level to the next: 50, 100, … 450.</summary>
        public static int UpgradePrice(int level, int missile) { return 50 * level; }
        /// <summary>Cards of that missile to go from this level to the next: 2, 4, … 18.</summary>
        public static int CardsRequired(int level, int missile) { return 2 * level; }
    }

    /// <summary>Reads and writes the local save, progression.json in Application.persistentDataPath.</summary>
    public static class DuelProgress
    {
        /// <summary>Unix time in seconds, the clock of chest timers.</summary>
        public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "progression.json"); } }

        /// <summary>
        /// A missing file gives a fresh save; an unreadable one gives a fresh save too, with the
        /// message to show (the damaged file is kept as .bak by the next save).
        /// </summary>
        public static DuelSave Load(out string error)
        {
            error = "";
            try
            {
                if (!File.Exists(FilePath)) return new DuelSave();
                DuelSave save = JsonUtility.FromJson<DuelSave>(File.ReadAllText(FilePath));
                if (save == null || save.profiles.Length != 2) throw new InvalidDataException();
                return save;
            }
            catch (Exception)
            {
                error = "Sauvegarde illisible : une nouvelle progression a été créée.";
                return new DuelSave();
            }
        }
        /// <summary>
        /// Writes a side file first and swaps it in, so a failed write leaves the previous save
        /// whole. False with the message the menu shows on failure, "" on success.
        /// </summary>
        public static bool Save(DuelSave save, out string error)
        {
            error = "";
            string path = FilePath, tmp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(save, true));
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception)
            {
                error = "Impossible d’enregistrer la progression.";
                return false;
            }
        }
    }
}
