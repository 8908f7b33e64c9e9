using System;
using System.IO;
using System.Linq;
using DuelDesChateaux;
using UnityEngine;
using Xunit;

namespace DuelDesChateaux.Tests
{
    public class DuelProfileTests
    {
        [Fact]
        public void EquipReplacesSwapsAndRefusesNoChange()
        {
            var p = new DuelProfile();
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, p.deck);
            Assert.True(p.Equip(0, 7));
            Assert.Equal(new[] { 7, 1, 2, 3, 4 }, p.deck);
            Assert.True(p.Equip(1, 7)); // already in slot 0: the two slots swap
            Assert.Equal(new[] { 1, 7, 2, 3, 4 }, p.deck);
            Assert.False(p.Equip(1, 7));
            Assert.False(p.Equip(5, 9));
            Assert.False(p.Equip(0, 18));
            Assert.Equal(new[] { 1, 7, 2, 3, 4 }, p.deck);
        }

        [Fact]
        public void UpgradeSpendsCoinsAndCardsAndStopsAtTen()
        {
            var p = new DuelProfile();
            Assert.All(p.levels, l => Assert.Equal(1, l));
            int price = DuelEconomy.UpgradePrice(1, 3), needed = DuelEconomy.CardsRequired(1, 3);
            Assert.True(DuelEconomy.UpgradePrice(2, 3) > price && DuelEconomy.CardsRequired(2, 3) > needed);
            p.coins = price - 1; p.cards[3] = needed;
            Assert.False(p.Upgrade(3));
            p.coins = price; p.cards[3] = needed - 1;
            Assert.False(p.CanUpgrade(3));
            p.cards[3] = needed;
            Assert.True(p.Upgrade(3));
            Assert.Equal((2, 0, 0), (p.levels[3], p.coins, p.cards[3]));
            p.levels[3] = 10; p.coins = 100000; p.cards[3] = 1000;
            Assert.False(p.CanUpgrade(3));
            Assert.False(p.Upgrade(3));
            Assert.Equal((10, 100000, 1000), (p.levels[3], p.coins, p.cards[3]));
        }

        [Fact]
        public void ResultsCountTrophiesAndCapChestsAtFour()
        {
            var p = new DuelProfile();
            Assert.False(p.RecordResult(false, 1000));
            Assert.Equal((-15, 1, 0), (p.trophies, p.games, p.wins));
            for (int i = 0; i < 4; i++) Assert.True(p.RecordResult(true, 1000 + i));
            Assert.False(p.RecordResult(true, 2000)); // slots full: trophies only
            Assert.Equal((135, 6, 5), (p.trophies, p.games, p.wins));
            Assert.Equal(new long[] { 1600, 1601, 1602, 1603 }, p.chests.Select(c => c.readyAt));
        }

        [Fact]
        public void ChestOpensEarlyAddsRewardAndRejectsBadSlot()
        {
            var p = new DuelProfile();
            long now = DuelProgress.Now;
            p.RecordResult(true, now);
            p.RecordResult(true, now + 5);
            var reward = DuelChestReward.Roll(new System.Random(7));
            Assert.InRange(reward.coins, 50, 100);
            Assert.Equal((18, 6), (reward.cards.Length, reward.cards.Sum()));
            Assert.False(p.OpenChest(2, reward));
            Assert.False(p.OpenChest(-1, reward));
            Assert.True(p.OpenChest(0, reward)); // not ready yet: the free key opens it
            Assert.Equal(reward.coins, p.coins);
            Assert.Equal(reward.cards, p.cards);
            Assert.Single(p.chests);
            Assert.Equal(now + 605, p.chests[0].readyAt);
        }

        [Fact]
        public void CleanNameStripsControlsTrimsAndBounds()
        {
            Assert.Equal("Jean Luc", DuelProfile.CleanName("  Jean\u0007 Luc\n\t"));
            Assert.Equal("", DuelProfile.CleanName(" \r\n\u0000 "));
            Assert.Equal(new string('x', 16), DuelProfile.CleanName(new string('x', 40)));
        }

        [Fact]
        public void SaveReloadsAndDamagedFileGivesFreshSave()
        {
            string home = Path.Combine(Path.GetTempPath(), "duel-profile-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("HOME", home);
            string file = Path.Combine(Application.persistentDataPath, "progression.json");
            Assert.StartsWith(home, file);

            DuelSave save = DuelProgress.Load(out string error);
            Assert.Equal("", error);
            Assert.Equal(("Azur", "Braise"), (save.profiles[0].playerName, save.profiles[1].playerName));
            save.selectedProfile = 1; save.difficulty = 2;
            save.profiles[1].RecordResult(true, 5000);
            save.profiles[1].Equip(0, 12);
            Assert.True(DuelProgress.Save(save, out error));
            Assert.Equal("", error);

            DuelSave loaded = DuelProgress.Load(out error);
            Assert.Equal("", error);
            Assert.Equal((1, 2, 30, 5600L, 12), (loaded.selectedProfile, loaded.difficulty, loaded.profiles[1].trophies,
                loaded.profiles[1].chests[0].readyAt, loaded.profiles[1].deck[0]));

            // A write that fails leaves the previous file whole.
            string saved = File.ReadAllText(file);
            Directory.CreateDirectory(file + ".tmp");
            Assert.False(DuelProgress.Save(new DuelSave(), out error));
            Assert.NotEqual("", error);
            Assert.Equal(saved, File.ReadAllText(file));
            Directory.Delete(file + ".tmp");

            File.WriteAllText(file, "{\"profiles\": [ {\"playerName\": ");
            DuelSave fresh = DuelProgress.Load(out error);
            Assert.NotEqual("", error);
            Assert.Equal((0, 0), (fresh.selectedProfile, fresh.profiles[0].trophies));
            Directory.Delete(home, true);
        }
    }
}
