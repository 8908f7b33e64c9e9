using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DuelDesChateaux;
using DuelDesChateaux.Host;
using UnityEngine;
using Xunit;

/// <summary>Two duel scenes of the host against a DuelMatchServer fed through real connections on 127.0.0.1.</summary>
public class OnlineTests : IDisposable
{
    /// <summary>
    /// Unique per test instance; it holds the server store and, through HOME, each client's
    /// progress folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "duel-online-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// HOME as it was before the test, restored in Dispose.
    /// </summary>
    readonly string home = Environment.GetEnvironmentVariable("HOME");
    /// <summary>
    /// Port 0 lets the system pick a free port; Connect reads the chosen one back from
    /// LocalEndpoint.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    /// <summary>
    /// Server-side connections by id; Send looks ids up here, so a message to an id already removed
    /// is dropped.
    /// </summary>
    readonly Dictionary<int, DuelTcpConnection> links = new Dictionary<int, DuelTcpConnection>();
    /// <summary>
    /// Single time source; its elapsed seconds are the "now" passed to every server call.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly DuelMatchServer server;
    readonly DuelMultiplayer a, b;
    readonly DuelGameController ga, gb;
    /// <summary>
    /// Clock reading of the previous Pump, used for the tick delta.
    /// </summary>
    double last;
    /// <summary>
    /// Last id handed out; it is pre-incremented, so the first connection gets id 1.
    /// </summary>
    int ids;

    public OnlineTests()
    {
        // Set before any scene is built, so data written under persistentDataPath lands in the
        // temp folder.
        Environment.SetEnvironmentVariable("HOME", dir);
        StandInPlayer.Reset();
        ServerScene.Build(new string[0]);
        DuelServerAssets assets = UnityEngine.Object.FindObjectsOfType<DuelServerAssets>()[0];
        server = new DuelMatchServer(new DuelServerStore(dir, null), assets.Create, assets.fingerprint);
        // Outgoing messages use JsonUtility, the same format Pump parses on the way in.
        server.Send = (id, m) => { if (links.TryGetValue(id, out DuelTcpConnection c)) c.Send(JsonUtility.ToJson(m)); };
        server.Close = id => links[id].Dispose();
        listener.Start();
        GameScene.Build(false);
        GameScene.Build(false);
        // FindObjectsOfType order decides which scene becomes client a and which becomes b.
        DuelMultiplayer[] clients = UnityEngine.Object.FindObjectsOfType<DuelMultiplayer>();
        a = clients[0]; b = clients[1];
        ga = a.GetComponent<DuelGameController>(); gb = b.GetComponent<DuelGameController>();
        // Connected one after the other: each Connect changes HOME and waits until its client is
        // connected.
        Connect(a, "a");
        Connect(b, "b");
    }

    public void Dispose()
    {
        StandInPlayer.Shutdown();
        listener.Stop();
        foreach (DuelTcpConnection link in links.Values) link.Dispose();
        Environment.SetEnvironmentVariable("HOME", home);
        StandInPlayer.Reset();
        Directory.Delete(dir, true);
    }

    /// <summary>Each client has its own progress folder, where it keeps its guest token.</summary>
    void Connect(DuelMultiplayer client, string folder)
    {
        // HOME stays on this client's folder after return, so the last Connect decides where later
        // client writes go.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(dir, folder));
        // The listener's actual port, only known once Start has run.
        client.serverAddress = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        client.Connect(false);
        // The wait is what pumps the server, so the socket is accepted and answered here.
        Until(() => client.Connected);
    }

    void Pump()
    {
        // One timestamp for the whole pump, so every server call in it sees the same time.
        double now = clock.Elapsed.TotalSeconds;
        // New sockets are registered with the server before any reading, so no message arrives for
        // an id the server has not seen.
        while (listener.Pending()) { links.Add(++ids, new DuelTcpConnection(listener.AcceptTcpClient(), 16 * 1024)); server.Connected(ids, now); }
        // ToArray takes a snapshot because closed links are removed inside the loop.
        foreach (KeyValuePair<int, DuelTcpConnection> link in links.ToArray())
        {
            while (link.Value.TryRead(out string json)) server.Receive(link.Key, JsonUtility.FromJson<DuelNetMessage>(json), now);
            // Closed is checked only after the queued messages are drained, so the server handles
            // a link's last messages before its disconnect.
            if (link.Value.Closed) { server.Disconnected(link.Key, now); links.Remove(link.Key); }
        }
        // The delta is capped at 0.1 s: after a 0.5 s gap between pumps the server is still ticked
        // by only 0.1.
        server.Tick((float)Math.Min(now - last, 0.1), now);
        server.Broadcast(now);
        last = now;
    }

    void Until(Func<bool> done, double seconds = 10)
    {
        var limit = Stopwatch.StartNew();
        while (!done())
        {
            // Checked before each round, so a condition gets at most the given seconds of pumping,
            // ten by default.
            Assert.True(limit.Elapsed.TotalSeconds < seconds, "Délai dépassé.");
            Pump();
            // One 60 Hz frame for both client scenes after each server pump.
            StandInPlayer.Frame(1f / 60f);
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Total holes over all layers; equal counts are how the tests tell that a client has caught up
    /// with the server's terrain.
    /// </summary>
    static int Holes(DuelSimulation sim) => sim.holes.Sum(l => l.Count);

    [Fact]
    public void PrivateRoomDuelIsPlayedFromTheServersStates()
    {
        a.Open(); a.createButton.onClick.Invoke();
        Until(() => a.Status.StartsWith("Code du salon"));
        b.Open(); b.codeInput.text = "ZZZZZZ"; b.joinButton.onClick.Invoke();
        // A code that matches no room is refused before the real code is tried.
        Until(() => b.Status == "Salon introuvable ou déjà complet.");
        // The fifth space-separated word of a's status is the room code, joined here in lowercase.
        b.codeInput.text = a.Status.Split(' ')[4].ToLowerInvariant(); b.joinButton.onClick.Invoke();
        Until(() => a.InMatch && b.InMatch);
        // The room's creator sits at seat 0 and the joiner at seat 1.
        Assert.Equal(new[] { 0, 1 }, new[] { a.Seat, b.Seat });
        Assert.False(a.PanelOpen);
        Assert.Equal(DuelPhase.Bonus, gb.Simulation.phase);
        // The picks unlock after the shared 1.8 s reveal.
        Until(() => a.BonusRevealRemaining <= 0 && b.BonusRevealRemaining <= 0 && ga.bonusChoices[0].primary.interactable);
        ga.ChooseBonus(0); gb.ChooseBonus(1);
        Until(() => ga.Simulation.phase == DuelPhase.Aim && gb.Simulation.phase == DuelPhase.Aim);
        // The server's own simulation for the first room, the reference the clients are compared
        // with.
        DuelSimulation sim = server.Rooms[0].sim;
        Assert.Equal(new[] { 0, 1 }, gb.Simulation.bonusSelections);
        // Only angle and power change; the missile is kept from the client's current aim.
        var aim = new DuelAim { angle = 5, power = 10, missile = ga.Simulation.aim[0].missile };
        ga.Simulation.aim[0] = aim;
        ga.Fire();
        // Turn 2 and equal hole counts on both clients show the shot went through the server and
        // came back to both.
        Until(() => gb.Simulation.turn == 2 && Holes(gb.Simulation) == Holes(sim) && Holes(ga.Simulation) == Holes(sim));
        Assert.Equal(aim.angle, sim.aim[0].angle);
        Assert.True(Holes(sim) > 0);
        Assert.Equal(sim.hp, gb.Simulation.hp);
        gb.PassTurn();
        Until(() => ga.Simulation.turn == 3);
        // Abandoning on turn 3 gives b the win, worth +30 trophies and one chest.
        ga.AbandonBattle();
        Until(() => gb.mobileUI.resultPanel.activeSelf && ga.mobileUI.resultPanel.activeSelf);
        Assert.Equal("VICTOIRE !", gb.mobileUI.resultTitle.text);
        Assert.Equal("DÉFAITE", ga.mobileUI.resultTitle.text);
        Assert.StartsWith("+30 trophées · 30 au total", gb.mobileUI.resultMessage.text);
        Assert.Contains("Un coffre gagné", gb.mobileUI.resultMessage.text);
        Assert.Single(b.OnlineProfile.chests);
        // Home leaves the room; the online account then opens its chest.
        gb.mobileUI.resultHome.onClick.Invoke();
        Until(() => !b.InMatch && b.CanCustomize);
        Assert.True(b.OpenChest(0));
        Until(() => gb.mobileUI.rewardPanel.activeSelf && b.OnlineProfile.chests.Count == 0);
    }

    [Fact]
    public void FriendsRoundTripEndsInAnInvitedDuel()
    {
        DuelFriendsUI fa = a.GetComponent<DuelFriendsUI>(), fb = b.GetComponent<DuelFriendsUI>();
        Until(() => fa.State?.self != null && fb.State?.self != null);
        string idA = fa.State.self.publicId, idB = fb.State.self.publicId;
        fa.Open(); fa.SetSearchMode(true); fa.query.text = idB.ToLowerInvariant();
        Until(() => !a.Busy);
        fa.Search();
        Until(() => fa.notice.text == "1 joueur trouvé.");
        Assert.True(a.Send(new DuelNetMessage { type = "friend_request", target = idB }, true));
        // Sent right after the friend request, this one is refused while that request is still
        // outstanding.
        Assert.False(a.Send(new DuelNetMessage { type = "friends_sync" }, true));
        Until(() => fb.State.incoming.Length == 1 && fa.notice.text == "Demande envoyée.");
        b.Send(new DuelNetMessage { type = "friend_accept", target = idA }, true);
        Until(() => fa.State.friends.Length == 1 && fb.State.friends.Length == 1 && !b.Busy);
        b.Send(new DuelNetMessage { type = "friend_invite", target = idA }, true);
        Until(() => fa.State.invitations.Length == 1 && !b.Busy);
        a.Send(new DuelNetMessage { type = "friend_invite_accept", invitation = fa.State.invitations[0].id }, true);
        Until(() => a.InMatch && b.InMatch);
        Assert.False(fa.IsOpen);
        // Seats are the other way round here: the inviter b sits at seat 0 and a, who accepted, at
        // seat 1.
        Assert.Equal(new[] { 1, 0 }, new[] { a.Seat, b.Seat });
    }

    [Fact]
    public void TheOpenPanelShowsALostOrRefusedConnection()
    {
        a.Open();
        Until(() => a.quickButton.interactable);
        // Disposing every server-side link makes the client see its connection drop.
        foreach (DuelTcpConnection link in links.Values) link.Dispose();
        Until(() => a.statusText.text == "Connexion au serveur perdue." && !a.quickButton.interactable);
        // Play again reconnects, with a token this server does not know.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(dir, "a"));
        // Replaces a's saved guest token with one the store never issued, so the reconnect is
        // refused.
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "invite-en-ligne.txt"), "inconnu");
        a.Open();
        Until(() => a.statusText.text.StartsWith("Compte invité inconnu sur ce serveur.") && !a.createButton.interactable);
    }

    [Fact]
    public void QuickMatchResumesAfterAReconnect()
    {
        a.Open(); a.quickButton.onClick.Invoke();
        // a waits alone in the quick queue until b asks too.
        Until(() => a.Status == "Recherche d’un adversaire…");
        b.Open(); b.quickButton.onClick.Invoke();
        Until(() => a.InMatch && b.InMatch && a.Remaining > 0);
        // b leaves mid-match; the server keeps the room and holds a's turn for 30 s, as the status
        // text shows.
        b.Disconnect();
        Until(() => a.Suspended && !a.CanAct);
        Assert.False(b.InMatch);
        Assert.Null(b.OnlineProfile);
        Assert.True(gb.menuPanel.activeSelf);
        Assert.Equal("Adversaire déconnecté · reconnexion pendant 30 s", a.Status);
        // Reconnecting from b's folder reuses its saved token, so b gets its old seat back.
        Connect(b, "b");
        Until(() => b.InMatch && !a.Suspended);
        Assert.Equal(1, b.Seat);
        Assert.Equal(server.Rooms[0].sim.turn, gb.Simulation.turn);
    }
}
