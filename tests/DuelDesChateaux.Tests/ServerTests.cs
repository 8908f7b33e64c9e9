/*
 * Exercises DuelMatchServer and DuelServerStore directly, without sockets. Send is replaced by a
 * JSON round trip into an inbox list. Ask stamps each message with a fresh request number, calls
 * Receive and picks the reply carrying that number, either of the expected type or an error. The
 * tests cover a whole quick match whose results are reloaded from disk, token authentication with
 * rollback when saving fails, and the hole and state capture the server sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DuelDesChateaux;
using DuelDesChateaux.Host;
using UnityEngine;
using Xunit;

public class ServerTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "duel-server-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every message the server sent, with its connection id, in order.
    /// </summary>
    readonly List<(int id, DuelNetMessage m)> inbox = new List<(int, DuelNetMessage)>();
    DuelMatchServer server;
    /// <summary>
    /// Request counter; each Ask bumps it so that replies can be matched.
    /// </summary>
    int request;

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    static DuelServerAssets Assets()
    {
        StandInPlayer.Reset();
        ServerScene.Build(new string[0]);
        return UnityEngine.Object.FindObjectsOfType<DuelServerAssets>()[0];
    }

    DuelNetMessage Ask(int id, DuelNetMessage m, string type)
    {
        m.request = ++request;
        server.Receive(id, m, 1);
        // The reply must already be in the inbox when Receive returns, otherwise Last throws
        // InvalidOperationException.
        return inbox.Last(x => x.id == id && (x.m.type == type || x.m.type == "error") && x.m.request == m.request).m;
    }

    [Fact]
    public void MatchRunsThroughTheServerAndItsResultsSurviveARestart()
    {
        DuelServerAssets assets = Assets();
        var store = new DuelServerStore(dir, null);
        server = new DuelMatchServer(store, assets.Create, assets.fingerprint);
        // As the wire does it: every message goes through JSON.
        server.Send = (id, m) => inbox.Add((id, JsonUtility.FromJson<DuelNetMessage>(JsonUtility.ToJson(m))));
        server.Connected(1, 0); server.Connected(2, 0);
        // A wrong rules fingerprint is answered with an error rather than welcome.
        Assert.Equal("error", Ask(1, new DuelNetMessage { type = "hello", version = 2, rules = "r0-autre", fresh = true }, "welcome").type);
        // fresh = true makes a new account; its token is kept for the reload check.
        string token = Ask(1, new DuelNetMessage { type = "hello", version = 2, rules = assets.fingerprint, fresh = true, name = "Azur" }, "welcome").token;
        Ask(2, new DuelNetMessage { type = "hello", version = 2, rules = assets.fingerprint, fresh = true, name = "Braise" }, "welcome");
        Assert.Equal("waiting", Ask(1, new DuelNetMessage { type = "quick" }, "waiting").type);
        // The second quick request pairs with the waiting one; Azur, who queued first, is listed
        // first.
        DuelNetState state = Ask(2, new DuelNetMessage { type = "quick" }, "state").state;
        Assert.Equal(new[] { "Azur", "Braise" }, state.players.Select(p => p.playerName));
        Assert.Equal(DuelPhase.Bonus, state.phase);
        Assert.Equal(1.8f, state.bonusRevealRemaining, 3);
        // 40 ticks of 0.05 s make 2 s, past the 1.8 s bonus reveal, so the picks are accepted.
        for (int i = 0; i < 40; i++) server.Tick(0.05f, 1);
        foreach (int id in new[] { 1, 2 })
            state = Ask(id, new DuelNetMessage { type = "bonus", match = state.match, turn = state.turn, value = 0 }, "state").state;
        Assert.Equal(DuelPhase.Aim, state.phase);
        var fire = new DuelNetMessage { type = "fire", match = state.match, turn = state.turn, value = 0, angle = 45, power = 60 };
        // Seat 1 firing on seat 0's turn gets an error reply, matched through the request number.
        Assert.Equal("Ce n’est pas ton tour.", Ask(2, fire, "state").error);
        Assert.Equal(DuelPhase.Flight, Ask(1, fire, "state").state.phase);
        Ask(2, new DuelNetMessage { type = "forfeit", match = state.match }, "state");
        // After b forfeits, a's latest profile message shows 30 trophies.
        Assert.Equal(30, inbox.Last(x => x.id == 1 && x.m.type == "profile").m.profile.trophies);
        store.Dispose();

        // A new store on the same folder reads back what the disposed one saved.
        var reloaded = new DuelServerStore(dir, null);
        string kept;
        DuelServerAccount azur = reloaded.Authenticate(token, null, false, out kept);
        Assert.Equal(token, kept);
        Assert.Equal(new[] { 30, 1, 1, 1 }, new[] { azur.profile.trophies, azur.profile.wins, azur.profile.games, azur.profile.chests.Count });
        // The loser went from 0 to -15 trophies.
        Assert.Equal(-15, reloaded.Accounts.Single(a => a != azur).profile.trophies);
        // Saving also left a .bak copy of the accounts file.
        Assert.True(File.Exists(Path.Combine(dir, "comptes-invites.json.bak")));
    }

    /// <summary>
    /// Keeps nothing; Save throws while fail is set, which is how the rollback is tested.
    /// </summary>
    sealed class Persistence : IDuelAccountPersistence
    {
        public bool fail;
        public DuelServerDatabase Load() { return new DuelServerDatabase(); }
        public void Save(DuelServerDatabase database) { if (fail) throw new IOException("disque plein"); }
        public void Dispose() { }
    }

    [Fact]
    public void StoreAuthenticatesByTokenAndUndoesAFailedSocialChange()
    {
        var persistence = new Persistence();
        var store = new DuelServerStore(dir, persistence);
        string token, again, none;
        // Surrounding spaces and the newline are trimmed from the name; an empty name still makes
        // an account.
        DuelServerAccount a = store.Authenticate(null, "  Azur\n", true, out token), b = store.Authenticate(null, "", true, out _);
        Assert.Equal("Azur", a.profile.playerName);
        Assert.Matches("^CF-[A-Z0-9]{8}$", a.publicId);
        Assert.NotEqual(a.publicId, b.publicId);
        // The account keeps a hash, and the raw token is not found in it.
        Assert.DoesNotContain(token, a.tokenHash);
        // A known token finds the same account and hands the token back unchanged.
        Assert.Same(a, store.Authenticate(token, "autre", false, out again));
        Assert.Equal(token, again);
        Assert.Null(store.Authenticate("inconnu", null, false, out none));
        // Public ids are found whatever their case.
        Assert.Same(b, store.FindPublic(b.publicId.ToLowerInvariant()));
        Assert.Same(b, store.Find(b.id));

        a.requests.Add(b.id);
        persistence.fail = true;
        // The change runs, Save throws, and both accounts are put back as they were, as the next
        // asserts check.
        Assert.Throws<IOException>(() => store.ChangeSocial(a, b, delegate { a.requests.Remove(b.id); a.friends.Add(b.id); b.friends.Add(a.id); }));
        Assert.Equal(new[] { b.id }, a.requests);
        Assert.Empty(a.friends);
        Assert.Empty(b.friends);
        // A failed save also rejects a new account, so the count stays at two.
        Assert.Throws<IOException>(() => store.Authenticate(null, "Cendre", true, out _));
        Assert.Equal(2, store.Accounts.Count());
    }

    [Fact]
    public void CaptureSendsEachLayersNewHolesOnceAndAllOfThemWhenFull()
    {
        // The second profile has deck 5 to 9; the first uses its default, which shows as 0 to 4 in
        // the full capture.
        DuelSimulation sim = Assets().Create(new DuelProfile(), new DuelProfile { deck = new[] { 5, 6, 7, 8, 9 } }, 3);
        // Holes already sent for each layer, advanced by every capture that is not full.
        int[] cursor = { 0, 0, 0, 0 };
        sim.Carve(3, new DuelHole { center = new Vector2(600, 460), radius = 20 });
        sim.Carve(0, new DuelHole { center = new Vector2(150, 400), radius = 10 });
        // Sends each layer's only hole and moves the cursor to the counts.
        DuelNetState first = DuelNetState.Capture(sim, cursor, false);
        Assert.Equal(new[] { 1, 0, 0, 1 }, first.holeCount);
        Assert.Equal(new[] { 1, 0, 0, 1 }, cursor);
        sim.Carve(3, new DuelHole { center = new Vector2(700, 460), radius = 20 });
        // Only the new layer-3 hole is sent; holeStart tells where it begins in that layer's list.
        DuelNetState next = DuelNetState.Capture(sim, cursor, false);
        Assert.Equal(new[] { 1, 0, 0, 1 }, next.holeStart);
        Assert.Equal(700, next.holes.Single().center.x);
        Assert.Empty(DuelNetState.Capture(sim, cursor, false).holes);
        // A full capture, round-tripped through JSON, sends every hole in layer order from zero
        // and leaves the cursor at each layer's count.
        var full = JsonUtility.FromJson<DuelNetMessage>(JsonUtility.ToJson(new DuelNetMessage { state = DuelNetState.Capture(sim, cursor, true) })).state;
        Assert.Equal(new[] { 150f, 600f, 700f }, full.holes.Select(h => h.center.x));
        Assert.Equal(new[] { 0, 0, 0, 0 }, full.holeStart);
        Assert.Equal(new[] { 1, 0, 0, 2 }, cursor);
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, full.decks);
        Assert.Equal(1, full.charges[DuelCatalog.MissileCount + 5]);
        Assert.Equal(16, full.projectiles.Length);
        Assert.Equal(sim.MapIndex, full.map);
    }
}
