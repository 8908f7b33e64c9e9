using System;
using System.Linq;
using DuelDesChateaux;
using UnityEngine;
using Xunit;
using static DuelDesChateaux.MissileMechanism;

public class DuelMissileTests
{
    /// <summary>
    /// One step is 1/240 s, so the default 4800 steps allow 20 s of flight.
    /// </summary>
    const float Dt = 1f / 240f;
    static readonly MissileDefinition[] Catalog = DuelCatalog.OriginalMissiles();
    static int M(MissileMechanism m) { return Array.FindIndex(Catalog, d => d.mechanism == m); }

    // Ground from row 455, seat 1's castle; no gate, no wind. At 45° seat 0 hits the ground
    // near x = 838 with power 60, the castle near (940, 347) with power 70.
    static DuelSimulation Duel()
    {
        var s = new DuelSimulation(Catalog, 7);
        var layers = new Texture2D[4];
        for (int l = 0; l < 4; l++)
        {
            // The rows are flipped with 659 - y because Texture2D stores them from the bottom,
            // while y here counts from the top. Layer 3 is ground from y 455, layer 1 is the
            // castle block x 940..1159, y 335..454, and layers 0 and 2 stay empty.
            var pixels = new Color32[1200 * 660];
            for (int y = 335; y < 660; y++) for (int x = 0; x < 1200; x++)
                if (l == 3 ? y >= 455 : l == 1 && y < 455 && x >= 940 && x < 1160) pixels[(659 - y) * 1200 + x] = new Color32(9, 9, 9, 255);
            layers[l] = new Texture2D(1200, 660);
            layers[l].SetPixels32(pixels);
        }
        s.ConfigureTerrain(layers);
        s.cannonOrigins = new[] { new Vector2(175, 320), new Vector2(1025, 320) };
        s.Start(new DuelProfile(), 1);
        Ready(s);
        return s;
    }

    static void Ready(DuelSimulation s)
    {
        // Each seat takes a missile bonus if it may, so a pending choice never blocks Fire. The
        // gate and wind are removed so every flight repeats exactly.
        for (int i = 0; i < 6; i++) s.bonusOffers[i] = new DuelBonusOffer { kind = DuelBonusKind.Missile };
        for (int i = 0; i < 2; i++) if (s.CanChooseBonus(i)) s.TryChooseBonus(i, 0);
        s.gate.active = false; s.wind = 0;
    }

    static void Shoot(DuelSimulation s, int missile, float angle, float power, int steps = 4800)
    {
        // One charge makes any missile fireable, whatever the profile holds.
        s.charges[s.player, missile] = 1;
        s.aim[s.player] = new DuelAim { angle = angle, power = power, missile = missile };
        Assert.True(s.Fire());
        Fly(s, steps);
    }

    /// <summary>
    /// Stops as soon as the shot leaves Flight, so steps is only an upper bound.
    /// </summary>
    static void Fly(DuelSimulation s, int steps = 4800) { for (int i = 0; i < steps && s.phase == DuelPhase.Flight; i++) s.Step(Dt); }

    // The impact ends, the next seat passes.
    static void Pass(DuelSimulation s) { for (int i = 0; i < 240 && s.phase == DuelPhase.Impact; i++) s.Step(Dt); Assert.True(s.SkipTurn()); Ready(s); }

    [Fact]
    public void DrillDigsOnAlongItsCourseWithoutExplosion()
    {
        var s = Duel(); Shoot(s, M(Drill), 45, 60);
        // The span between the first and last hole should match 0.2 s at the projectile's speed,
        // short by at most 6 px.
        float length = .2f * s.projectiles[0].velocity.magnitude;
        Assert.InRange(Vector2.Distance(s.holes[3][0].center, s.holes[3].Last().center), length - 6, length);
        Assert.DoesNotContain(s.explosions, e => e.active);
    }

    [Fact]
    public void NeedlePiercesTheCastleAndExplodesOnTheGround()
    {
        var s = Duel(); Shoot(s, M(CastlePiercing), 45, 70);
        Assert.Contains(s.explosions, e => e.active && e.kind == DuelBurstKind.Pierce && e.target == 1);
        Assert.True(s.hp[1] <= 100 - 22);
        Assert.True(Assert.Single(s.holes[3]).center.y >= 454);
    }

    [Fact]
    public void QuakeShakesThenItsZoneFallsAtTheOwnersNextShot()
    {
        var s = Duel(); Shoot(s, M(GroundShock), 45, 60);
        Assert.Empty(s.holes[3]);
        Assert.Contains(s.explosions, e => e.active && e.kind == DuelBurstKind.Quake);
        Vector2 zone = s.quakes[0].point;
        // Zero steps: firing alone, with no flight, must bring the zone down.
        Pass(s); Shoot(s, 0, 30, 10, 0);
        Assert.False(s.quakes[0].active);
        Assert.Equal(25, s.holes[3][0].radius);
        Assert.Equal(zone, s.holes[3][0].center);
    }

    [Fact]
    public void RicochetBouncesThreeTimesAndGainsDamagePerBounce()
    {
        var s = Duel(); Shoot(s, M(Ricochet), 30, 30);
        Assert.Equal(3, s.projectiles[0].bounces);
        Assert.Single(s.holes[3]);
        s = Duel(); Shoot(s, M(Ricochet), 45, 64);
        int bounces = s.projectiles[0].bounces;
        Assert.InRange(bounces, 1, 2);
        // 10 damage plus 10 per bounce, e.g. 2 bounces leave 100 - 30 = 70.
        Assert.Equal(100 - 10 * (1 + bounces), s.hp[1]);
    }

    [Fact]
    public void LifeStealHealsHalfTheDamageReallyDealt()
    {
        var s = Duel(); s.hp[0] = 50; s.hp[1] = 12;
        Shoot(s, M(LifeSteal), 45, 70);
        // Only the 12 hp left can be dealt, so the heal is 6: 50 + 6 = 56.
        Assert.Equal(new[] { 56, 0 }, s.hp);
        s = Duel(); s.hp[0] = 95;
        Shoot(s, M(LifeSteal), 45, 70);
        // 30 is dealt, and 95 + 15 is capped at 100.
        Assert.Equal(new[] { 100, 70 }, s.hp);
    }

    [Fact]
    public void MeteorSplitsIntoThreeAfterTwoSeconds()
    {
        // 470 steps is just under 2 s, so the meteor is still whole. The 20 steps after it cross 2
        // s.
        var s = Duel(); Shoot(s, M(Split), 45, 60, 470);
        Assert.Equal(1, s.projectiles.Count(p => p.active));
        Fly(s, 20);
        Assert.Equal(3, s.projectiles.Count(p => p.active && p.fragment));
        Fly(s);
        Assert.Equal(new float[] { 15, 15, 15 }, s.holes[3].Select(h => h.radius));
    }

    [Fact]
    public void EggWaitsAndAnotherMissileSetsItOffStrongerWithTurns()
    {
        var s = Duel(); Shoot(s, M(Egg), 45, 70);
        Assert.True(s.eggs[0].active);
        Assert.Equal(100, s.hp[1]);
        Pass(s); Shoot(s, 0, 45, 70);
        // Two turns later: egg 30, missile 20.
        Assert.False(s.eggs[0].active);
        // 100 - 30 for the egg - 20 for the missile = 50.
        Assert.Equal(50, s.hp[1]);
    }

    [Fact]
    public void GrappleCrossesTheCastleAndOpensOnTheScenery()
    {
        var s = Duel(); Shoot(s, M(Grapple), 45, 70);
        Assert.Empty(s.holes[1]);
        DuelHole hole = Assert.Single(s.holes[3]);
        Assert.Equal(15, hole.radius);
        Assert.True(hole.center.y >= 454 && hole.center.x > 940);
    }

    [Fact]
    public void BalloonBurstsIntoConfettiFallingNearVertical()
    {
        // 722 steps stop the flight just after the burst, before any bit lands.
        var s = Duel(); Shoot(s, M(Balloon), 70, 70, 722);
        DuelProjectile[] bits = s.projectiles.Where(p => p.active).ToArray();
        Assert.InRange(bits.Length, 8, 10);
        // Every bit has |launch.x| no larger than launch.y, with .01 slack, so it falls within 45°
        // of vertical.
        Assert.All(bits, p => Assert.True(p.fragment && Math.Abs(p.launch.x) <= p.launch.y + .01f));
        Fly(s);
        Assert.Equal(bits.Length, s.holes[3].Count(h => h.radius == 6));
    }

    [Fact]
    public void GhostPassesTheFirstMatterForAWhileThenHits()
    {
        var s = Duel();
        // A 20 x 70 block of matter on layer 2, placed across the 45°, power 70 course.
        for (int y = 100; y < 170; y++) for (int x = 640; x < 660; x++) s.surfaces[2].pixels[(659 - y) * 1200 + x] = new Color32(0, 0, 0, 255);
        Shoot(s, M(Ghost), 45, 70);
        Assert.True(s.projectiles[0].ghostUsed);
        Assert.InRange(s.projectiles[0].ghostUntil, 2.2f, 2.3f);
        Assert.DoesNotContain(s.holes[2], h => h.center.x < 700);
        Assert.Equal(80, s.hp[1]);
    }

    [Fact]
    public void StickyStarLeavesThreeBallsThatExplodeHalfASecondLater()
    {
        var s = Duel();
        // The predicted impact point is taken before firing, to check where the balls stick.
        Vector2 impact = s.SimulateAim(45, 60).point;
        Shoot(s, M(StickyStar), 45, 60, 0);
        for (int i = 0; i < 1200 && !s.projectiles[0].fragment; i++) s.Step(Dt);
        Assert.All(s.projectiles.Where(p => p.active), b => Assert.True(Vector2.Distance(b.position, impact) <= 46));
        // 100 steps is about 0.42 s, short of the half second. 40 more reach about 0.58 s.
        Fly(s, 100);
        Assert.Equal(3, s.projectiles.Count(p => p.active && p.fragment));
        Assert.Empty(s.holes[3]);
        Fly(s, 40);
        Assert.Equal(new float[] { 8, 8, 8 }, s.holes[3].Select(h => h.radius));
    }

    [Fact]
    public void PaintMarksTheCastleForTheNextAlliedImpact()
    {
        var s = Duel(); Shoot(s, M(Paint), 45, 70);
        Assert.Equal(new[] { 90, 0 }, new[] { s.hp[1], s.paint[1] });
        Pass(s); Shoot(s, 0, 45, 70);
        // Missile 0 deals 20 unpainted, as in the egg test. The mark raises that to 30 and is then
        // cleared to -1.
        Assert.Equal(new[] { 60, -1 }, new[] { s.hp[1], s.paint[1] });
    }

    [Fact]
    public void HammerCrushesAVerticalBandAndHitsTheCastle()
    {
        var s = Duel(); Shoot(s, M(Hammer), 45, 70);
        Assert.Equal(82, s.hp[1]);
        DuelHole band = Assert.Single(s.holes[3]);
        Assert.Equal(new Vector2(10, 40), band.size);
        // The band's centre is 20 below the castle hole's, half of the band's height of 40.
        Assert.Equal(s.holes[1][0].center.y + 20, band.center.y, 2);
    }

    [Fact]
    public void CloudSlowsEnemyMissilesForTwoTurns()
    {
        var s = Duel(); Shoot(s, M(Cloud), 45, 60);
        DuelCloud cloud = s.clouds[0];
        Assert.True(cloud.active && cloud.expiresTurn == s.turn + 2);
        for (int i = 0; i < 240 && s.phase == DuelPhase.Impact; i++) s.Step(Dt);
        // Seat 1 shoots into the cloud: inside it, flight runs at 60 %.
        int power = Enumerable.Range(10, 91).OrderBy(p => Math.Abs(s.SimulateAim(45, p).point.x - cloud.point.x)).First();
        // Ready is not called for this shot, so the gate has to be switched off here.
        s.gate.active = false;
        Shoot(s, 0, 45, power, 0);
        DuelProjectile shot = s.projectiles[0];
        for (int i = 0; i < 1200 && Vector2.Distance(shot.position, cloud.point) > 30; i++) s.Step(Dt);
        float age = shot.age;
        s.Step(Dt);
        // One step inside the cloud must add only 0.6 of Dt to the shot's age.
        Assert.Equal(.6f * Dt, shot.age - age, 5);
        Fly(s); Pass(s);
        // After two turns the cloud must be gone.
        Assert.False(s.clouds[0].active);
    }

    [Fact]
    public void RoyalRowsTellTheMechanismNumbersAtTheLevel()
    {
        MissileDefinition egg = Catalog[M(Egg)];
        string[] rows = DuelRoyalMissileStats.Rows(egg, 5);
        int damage = egg.AtLevel(5).damage;
        // Rows 1, 3 and 5 give the egg's damage times 1, 2 and 3 at that level.
        Assert.Equal(new[] { damage + "", damage * 2 + "", damage * 3 + "" }, new[] { rows[1], rows[3], rows[5] });
        Assert.NotEqual(rows[5], DuelRoyalMissileStats.Rows(egg, 6)[5]);
        // A missile with no mechanism rows gives null.
        Assert.Null(DuelRoyalMissileStats.Rows(Catalog[0], 5));
    }
}
