using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

namespace DuelDesChateaux.Tests;

public class DuelTcpConnectionTests
{
    static bool Until(Func<bool> done)
    {
        var limit = DateTime.UtcNow.AddSeconds(5);
        while (!done()) { if (DateTime.UtcNow > limit) return false; Thread.Sleep(10); }
        return true;
    }

    static (TcpClient, TcpClient) Pair()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accept = listener.AcceptTcpClientAsync();
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        Assert.True(accept.Wait(5000));
        listener.Stop();
        return (client, accept.Result);
    }

    [Fact]
    public void FrameRoundTripsAndOversizeFrameCloses()
    {
        var (a, b) = Pair();
        using (var left = new DuelTcpConnection(a, 1024))
        using (var right = new DuelTcpConnection(b, 1024))
        {
            string text = null;
            Assert.True(left.Send("Château é ✓"));
            Assert.True(Until(() => right.TryRead(out text)));
            Assert.Equal("Château é ✓", text);
        }
        // Raw big-endian peer: a 16-byte frame (the limit) is read; 17 bytes close the connection.
        var (c, d) = Pair();
        using (c)
        using (var conn = new DuelTcpConnection(d, 16))
        {
            var stream = c.GetStream();
            stream.Write(new byte[] { 0, 0, 0, 16 }.Concat(Encoding.ASCII.GetBytes("abcdefghijklmnop")).ToArray());
            string text = null;
            Assert.True(Until(() => conn.TryRead(out text)));
            Assert.Equal("abcdefghijklmnop", text);
            stream.Write(new byte[] { 0, 0, 0, 17 }, 0, 4);
            Assert.True(Until(() => conn.Closed));
        }
    }
}

public class DuelContentReleaseTests
{
    static string H(char c) => new string(c, 64);
    static DuelContentFile F(string name, string sha, long size) =>
        new DuelContentFile { name = name, sha256 = sha, path = "bundles/" + sha + ".bundle", size = size, crc = 7 };
    static DuelContentRelease Good() => new DuelContentRelease { minimumClientVersion = 1, platform = "Android",
        contentVersion = "1.2", runtimeId = H('c'), entryBundle = "main", entryScene = "Assets/Scenes/Jeu.unity",
        files = new[] { F("main", H('a'), 10), F("extra_2", H('b'), 20) } };
    static DuelContentFile[] Many(int n) =>
        Enumerable.Range(0, n).Select(i => F(i == 0 ? "main" : "f" + i, i.ToString("x64"), 1)).ToArray();

    [Fact]
    public void ValidateRefusesEachBrokenRule()
    {
        Good().Validate("Android");
        // The limits themselves pass: 80 characters, 64 files, 8 GiB in all.
        var edge = Good();
        edge.contentVersion = new string('v', 80);
        edge.files = Many(64);
        edge.Validate("Android");
        edge.files = new[] { F("main", H('a'), 4294967296), F("b", H('b'), 4294967296) };
        edge.Validate("Android");
        foreach (var change in new Action<DuelContentRelease>[]
        {
            r => r.schema = 2, r => r.platform = "iOS", r => r.minimumClientVersion = 0,
            r => r.runtimeId = new string('C', 64), r => r.runtimeId = new string('c', 63),
            r => r.contentVersion = " ", r => r.contentVersion = new string('v', 81),
            r => r.files = new DuelContentFile[0], r => r.files = Many(65),
            r => r.entryScene = "Scenes/Jeu.unity", r => r.entryScene = "Assets/Jeu.prefab",
            r => r.entryScene = "Assets/../Jeu.unity", r => r.entryScene = "Assets\\Jeu.unity",
            r => r.files[1].name = "Extra", r => r.files[1].name = "main", r => r.files[1] = null,
            r => r.files[1] = F("extra_2", H('B'), 20), r => r.files[1].path = "bundles/autre.bundle",
            r => r.files[1].size = 0, r => r.files[1].size = 4294967297, r => r.files[1].crc = 0,
            r => r.files = new[] { F("main", H('a'), 4294967296), F("b", H('b'), 4294967296),
                F("c", H('d'), 1) },
            r => r.entryBundle = "absent", r => r.entryBundle = null
        })
        {
            var release = Good();
            change(release);
            Assert.Throws<InvalidDataException>(() => release.Validate("Android"));
        }
    }

    [Fact]
    public void ManifestUriAcceptsOnlyHttpsOrPermittedLocalFile()
    {
        const string web = "https://maj.example/duel.json";
        Assert.Equal(web, DuelContentRelease.ManifestUri(web, false).AbsoluteUri);
        Assert.True(DuelContentRelease.ManifestUri("file:///tmp/duel.json", true).IsFile);
        foreach (var (value, local) in new[] { ("http://maj.example/duel.json", true), ("file:///tmp/duel.json", false),
            ("file://serveur/partage/duel.json", true), ("https://moi:secret@maj.example/duel.json", false),
            (web + "#x", false), ("duel.json", true) })
            Assert.Throws<InvalidDataException>(() => DuelContentRelease.ManifestUri(value, local));
    }

    [Fact]
    public void CommitFileKeepsCachedFileWhenDownloadIsBad()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            byte[] good = { 1, 2, 3, 4, 5 };
            var file = F("main", Convert.ToHexString(SHA256.HashData(good)).ToLowerInvariant(), good.Length);
            string cached = DuelContentRelease.CachePath(dir, file), tmp = Path.Combine(dir, "envoi.tmp");
            File.WriteAllBytes(cached, new byte[] { 9 });
            foreach (var bad in new[] { new byte[] { 1, 2, 3, 4 }, new byte[] { 1, 2, 3, 4, 6 } })
            {
                File.WriteAllBytes(tmp, bad);
                Assert.Throws<InvalidDataException>(() => DuelContentRelease.CommitFile(tmp, cached, file));
                Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(cached));
            }
            File.WriteAllBytes(tmp, good);
            DuelContentRelease.CommitFile(tmp, cached, file);
            Assert.Equal(good, File.ReadAllBytes(cached));
            Assert.False(File.Exists(tmp));
        }
        finally { Directory.Delete(dir, true); }
    }
}

public class MissileDefinitionTests
{
    static MissileStats S(int d, int e, int c, int w, int g) =>
        new MissileStats { damage = d, environmentDamage = e, castleRadius = c, wallRadius = w, groundRadius = g };

    [Fact]
    public void AtLevelGrowsFromBaseAndRoundsHalfUp()
    {
        Assert.Equal(new[] { 3, -2, 1, 4, 2 }, new[] { 2.5f, -2.5f, .5f, 3.5f, 2.49f }.Select(MissileDefinition.Round));
        var m = new MissileDefinition { damage = 20, environmentDamage = 10, castleRadius = 20, wallRadius = 15, groundRadius = 30 };
        Assert.Equal(S(20, 10, 20, 15, 30), m.AtLevel(1));
        Assert.Equal(m.AtLevel(1), m.AtLevel(-3));
        // Level 5: damage × 1.24, radii × 1.08.
        Assert.Equal(S(25, 12, 22, 16, 32), m.AtLevel(5));
        // Level 10 (and above): damage × 1.54, radii × 1.18.
        var top = S(31, 15, 24, 18, 35);
        Assert.Equal(top, m.AtLevel(10));
        Assert.Equal(top, m.AtLevel(40));
    }
}

public class DuelMapCatalogTests
{
    [Fact]
    public void SelectIndexDrawsOnlyTheTierOfTheTrophies()
    {
        int[] arenas = { 0, -1, 1, 0, 99, 1, 3, 1 };
        var maps = arenas.Select(a => a == 99 ? null : new DuelMapDefinition { arenaIndex = a }).ToArray();
        int[] tier1 = { 2, 5, 7 };
        var seen = new HashSet<int>();
        for (int seed = 0; seed < 60; seed++)
        {
            int index = DuelMapCatalog.SelectIndex(maps, seed, 1800);
            // Rank Random(seed).Next(count) among the matching maps, in list order.
            Assert.Equal(tier1[new System.Random(seed).Next(3)], index);
            seen.Add(index);
            Assert.Contains(DuelMapCatalog.SelectIndex(maps, seed, -1500), new[] { 0, 3 });
            Assert.Equal(6, DuelMapCatalog.SelectIndex(maps, seed, 7000));
        }
        Assert.Equal(tier1, seen.OrderBy(i => i));
        var missing = Assert.Throws<InvalidOperationException>(() => DuelMapCatalog.SelectIndex(maps, 1, 2500));
        Assert.Contains("arène 3", missing.Message);
        Assert.Throws<InvalidOperationException>(() => DuelMapCatalog.SelectIndex(null, 1, 0));
    }
}

public class DuelCastleSkinsTests
{
    static readonly Color32 Red = new Color32(255, 0, 0, 128), Blue = new Color32(0, 0, 255, 255), Faint = new Color32(0, 255, 0, 127);

    static Sprite SpriteOf(int w, int h, Func<int, int, Color32> paint)
    {
        var tex = new Texture2D(w, h);
        tex.SetPixels32(Enumerable.Range(0, w * h).Select(i => paint(i % w, i / w)).ToArray());
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(.5f, 0));
    }

    static DuelCastleSkins Skins()
    {
        // 110×100, left half solid: blue in the top 10 texture rows, faint in rows 40..49, else red.
        var castle = SpriteOf(110, 100, (x, y) => x >= 55 ? default : y >= 90 ? Blue : y >= 40 && y < 50 ? Faint : Red);
        var skins = ScriptableObject.CreateInstance<DuelCastleSkins>();
        skins.colours = new[] { new DuelCastleColour { variants = new[] { castle, castle, castle, castle }, battlementPixels = new[] { 0f, 0f, 0f, 11f } } };
        skins.cannons = new[] { new DuelCannonSkin { sprite = SpriteOf(50, 40, (x, y) => Red), pivotPixels = new Vector2(10, 30), worldWidth = 100 } };
        return skins;
    }

    [Fact]
    public void PlacementAndMountSitOnTheGroundRow()
    {
        var skins = Skins();
        // 220 × 200 (scale 2), bottom on row 455; colour and variant clamp.
        Assert.Equal(new Rect(40, 255, 220, 200), skins.Placement(0, 0, 3));
        Assert.Equal(new Rect(940, 255, 220, 200), skins.Placement(1, 5, 9));
        // Battlement 255 + 11 × 2; the cannon (scale 2) is 10 px below its pivot: −20.
        Assert.Equal(new Vector2(175, 257), skins.Mount(0, 0, 3, 0));
        Assert.Equal(new Vector2(1025, 235), skins.Mount(1, 0, 0, 0));
    }

    [Fact]
    public void CastlePixelsMasksSolidPixelsFlippedIntoTheWorld()
    {
        var skins = Skins();
        Color32[] mask = skins.CastlePixels(0, 0, 0);
        Assert.Equal(1200 * 660, mask.Length);
        Color32 At(Color32[] m, int x, int y) { return m[(659 - y) * 1200 + x]; }
        Assert.Equal(Red, At(mask, 40, 454));
        Assert.Equal(Blue, At(mask, 149, 256));
        Assert.Equal(0, At(mask, 150, 300).a + At(mask, 41, 365).a + At(mask, 39, 454).a);
        // 110 solid world columns × (200 rows − 20 faint rows).
        Assert.Equal(110 * 180, mask.Count(p => p.a >= 128));
        var other = skins.CastlePixels(1, 0, 0);
        Assert.Equal(Red, At(other, 940, 454));
        Assert.Equal(0, At(other, 40, 454).a);
    }
}

public class DuelJsonAccountPersistenceTests
{
    [Fact]
    public void SaveKeepsBackupAndMissingFileLoadsEmpty()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), dir = Path.Combine(root, "comptes");
        string file = Path.Combine(dir, "comptes-invites.json");
        try
        {
            using var store = new DuelJsonAccountPersistence(dir);
            Assert.True(Directory.Exists(dir));
            Assert.Empty(store.Load().accounts);
            var db = new DuelServerDatabase();
            db.accounts.Add(new DuelServerAccount { id = "un", publicId = "CF-1" });
            store.Save(db);
            string first = File.ReadAllText(file);
            Assert.False(File.Exists(file + ".bak"));
            Assert.Equal("CF-1", store.Load().accounts.Single().publicId);
            db.accounts.Add(new DuelServerAccount { id = "deux", publicId = "CF-2" });
            store.Save(db);
            Assert.Equal(first, File.ReadAllText(file + ".bak"));
            Assert.Equal(new[] { "CF-1", "CF-2" }, store.Load().accounts.Select(a => a.publicId));
            Assert.False(File.Exists(file + ".tmp"));
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }
}
