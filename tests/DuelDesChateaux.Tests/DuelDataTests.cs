using DuelDesChateaux;
using UnityEngine;
using Xunit;

namespace DuelDesChateaux.Tests
{
    public class DuelDataTests
    {
        [Fact]
        public void CopyIsDeep()
        {
            var original = new DuelProfile { playerName = "Azur", trophies = 45 };
            original.chests.Add(new DuelChest { readyAt = 600 });
            var copy = DuelNetworkProtocol.Copy(original);
            Assert.Equal("Azur", copy.playerName);
            Assert.Equal(45, copy.trophies);
            // The two decks must be equal before any edit, so the later checks on the original
            // prove it was not shared.
            Assert.Equal(original.deck, copy.deck);
            Assert.Equal(600, copy.chests[0].readyAt);
            // Edit the copy's array, list element and list. The original must keep deck[0] 0,
            // levels[3] 1 and its single chest at 600, so every one of them was copied rather than
            // shared.
            copy.deck[0] = 9;
            copy.levels[3] = 7;
            copy.chests[0].readyAt = 1;
            copy.chests.Add(new DuelChest());
            Assert.Equal(0, original.deck[0]);
            Assert.Equal(1, original.levels[3]);
            Assert.Single(original.chests);
            Assert.Equal(600, original.chests[0].readyAt);
            // A null profile copies to null rather than throwing.
            Assert.Null(DuelNetworkProtocol.Copy(null));
        }

        [Fact]
        public void PlaceScalesFromTopLeftOfDesignSize()
        {
            StandInPlayer.Reset();
            var parent = (RectTransform)new GameObject("parent", typeof(RectTransform)).transform;
            parent.sizeDelta = new Vector2(1080, 1952); // twice the 540x976 design size
            var child = (RectTransform)new GameObject("child", typeof(RectTransform)).transform;
            child.SetParent(parent, false);
            // Design numbers at a scale of 2: width 512 gives 1024, height 52 gives 104, left 14
            // gives 28 and top 173 gives 346 below the parent's top edge.
            DuelResponsiveRect.Place(child, 14, 173, 512, 52, new Vector2(540, 976));
            Rect r = child.rect;
            Assert.Equal(1024f, r.width, 3);
            Assert.Equal(104f, r.height, 3);
            Vector3 at = child.localPosition; // top-left corner in the parent: its rect spans ±540, ±976
            Assert.Equal(-540f + 28f, at.x + r.xMin, 3);
            Assert.Equal(976f - 346f, at.y + r.yMax, 3);
            // Fill must give the parent's full size, centred on it.
            DuelResponsiveRect.Fill(child);
            Assert.Equal(parent.rect.size, child.rect.size);
            Assert.Equal(Vector3.zero, child.localPosition);
        }
    }
}
