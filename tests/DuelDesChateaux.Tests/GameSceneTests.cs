using System;
using System.IO;
using System.Linq;
using DuelDesChateaux;
using DuelDesChateaux.Host;
using UnityEngine;
using Xunit;

/// <summary>The offline duel through the scene as the host builds it, in both layouts.</summary>
public class GameSceneTests : IDisposable
{
    readonly string home = Environment.GetEnvironmentVariable("HOME");
    readonly string dir = Path.Combine(Path.GetTempPath(), "duel-scene-" + Guid.NewGuid().ToString("N"));

    public GameSceneTests()
    {
        Environment.SetEnvironmentVariable("HOME", dir);
        StandInPlayer.Reset();
    }

    public void Dispose()
    {
        StandInPlayer.Reset();
        Environment.SetEnvironmentVariable("HOME", home);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    static void Until(Func<bool> done, int frames = 3000)
    {
        for (int i = 0; i < frames && !done(); i++) StandInPlayer.Frame(1f / 60f);
        Assert.True(done());
    }

    /// <summary>The screen point of a world point (y down).</summary>
    static Vector2 Screen(DuelGameController game, Vector2 world)
    {
        Vector3 point = game.arena.world.TransformPoint(new Vector3(world.x, -world.y, 0));
        return new Vector2(point.x, point.y);
    }

    /// <summary>Play, take the first bonus once the reels stop, then pull from the cannon behind and below (world units) and let go.</summary>
    static DuelGameController StartAndFire(bool desktop, Vector2 pull)
    {
        GameScene.Build(desktop);
        DuelGameController game = UnityEngine.Object.FindObjectsOfType<DuelGameController>()[0];
        StandInPlayer.Frame(1f / 60f);
        game.playButton.onClick.Invoke();
        Until(() => game.bonusChoices[0].primary.interactable);
        game.bonusChoices[0].primary.onClick.Invoke();
        Assert.False(game.bonusPanel.activeSelf);
        // The AI takes its bonus, then the camera settles on the local cannon.
        Until(() => game.Simulation.phase == DuelPhase.Aim);
        for (int i = 0; i < 30; i++) StandInPlayer.Frame(1f / 60f);
        // The gate is random: it may absorb a shot (no hole) or add up to three copies that can end the duel at once.
        game.Simulation.gate.active = false;
        Vector2 cannon = game.Simulation.CannonPivot(0);
        Func<Vector2, Vector2> screen = p => Screen(game, p);
        // A release over the HUD, out of the arena's viewport though inside the world, cancels.
        Vector2 overHud = desktop ? new Vector2(54, 800) : new Vector2(100, 150);
        StandInPlayer.PointerDown(screen(cannon));
        StandInPlayer.PointerMove(overHud);
        StandInPlayer.PointerUp(overHud);
        Assert.Equal(DuelPhase.Aim, game.Simulation.phase);
        Assert.Equal(0, game.Simulation.shots[0]);
        StandInPlayer.PointerDown(screen(cannon));
        StandInPlayer.PointerMove(screen(cannon + pull * .5f));
        StandInPlayer.PointerMove(screen(cannon + pull));
        Assert.True(game.pointerAim.IsAiming && game.pointerAim.HasValidAim);
        StandInPlayer.PointerUp(screen(cannon + pull));
        Assert.Equal(DuelPhase.Flight, game.Simulation.phase);
        return game;
    }

    [Fact]
    public void PortraitDuelTakesABonusFiresWithADragAndTheAIAnswers()
    {
        DuelGameController game = StartAndFire(false, new Vector2(-100, 100));
        DuelSimulation duel = game.Simulation;
        // The missile leaves the opposite way of the pull: 45°, 141 of the 250 world pixels of full power.
        Assert.Equal(45f, duel.aim[0].angle, 1);
        Assert.Equal(56.6f, duel.aim[0].power, 1);
        Assert.Equal(1, duel.shots[0]);
        // Without the catalog's art or the castle skins, a half-size projectile keeps its size
        // from frame to frame and the cannon comes back from its recoil.
        DuelArenaView arena = game.arena;
        Vector2 cannonAt = arena.cannons[0].anchoredPosition;
        arena.missileCatalog = null;
        arena.castleSkins = null;
        int flying = Array.FindIndex(duel.projectiles, p => p.active);
        duel.projectiles[flying].visualScale = .5f;
        StandInPlayer.Frame(1f / 60f);
        Vector2 size = arena.projectileViews[flying].sizeDelta;
        StandInPlayer.Frame(1f / 60f);
        Assert.Equal(size, arena.projectileViews[flying].sizeDelta);
        Assert.NotEqual(Vector2.zero, game.arena.shotEffects.RecoilOffset(0));
        Until(() => duel.holes.Sum(list => list.Count) > 0);
        Assert.Contains(game.arena.shotEffects.blasts, blast => blast.gameObject.activeSelf);
        Until(() => { duel.gate.active = false; return duel.shots[1] == 1; });
        Until(() => duel.phase == DuelPhase.Aim && duel.player == 0);
        Assert.Equal(Vector2.zero, game.arena.shotEffects.RecoilOffset(0));
        Assert.Equal(cannonAt, arena.cannons[0].anchoredPosition);
        Assert.Contains("À TOI", game.turnText.text);
    }

    [Fact]
    public void DesktopDuelAimsWithoutTheCameraAndRepairs()
    {
        DuelGameController game = StartAndFire(true, new Vector2(-120, 60));
        Assert.Null(game.mobileUI);
        Assert.Null(game.arena.cameraControl);
        DuelSimulation duel = game.Simulation;
        Until(() => { duel.gate.active = false; return duel.shots[1] == 1; });
        Until(() => duel.phase == DuelPhase.Aim && duel.player == 0);
        // A pull back onto the cannon cancels.
        Vector2 cannon = game.Simulation.CannonPivot(0);
        Vector2 pivot = Screen(game, cannon);
        StandInPlayer.PointerDown(pivot + new Vector2(-80, -80));
        StandInPlayer.PointerMove(pivot);
        StandInPlayer.PointerUp(pivot);
        Assert.Equal(DuelPhase.Aim, duel.phase);
        duel.hp[0] = 40; duel.repairs[0] = 1;
        game.RefreshBattle();
        game.repairButton.onClick.Invoke();
        Assert.Equal(70, duel.hp[0]);
        Assert.Contains("70 / ", game.healthText[0].text);
    }
}
