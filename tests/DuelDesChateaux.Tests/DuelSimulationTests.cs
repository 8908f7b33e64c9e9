/*
 * Runs the duel simulation on its own, with no scene. Each test builds a duel over four drawn
 * terrain layers and moves it through its phases by calling Step with a fixed 1/240 s timestep. It
 * then checks hit points, charges, holes, turn order and random state. The shared helpers build a
 * duel, clear bonus rounds with random picks, run a shot until it leaves Flight and Impact, and
 * switch the gate off. Best searches a grid of angles and powers through SimulateAim and ScoreAim,
 * and the tests use it as the shooter. Start has to come after ConfigureTerrain and the cannon
 * origins, and each bonus round has to be cleared before Fire.
 */
using System.Linq;
using DuelDesChateaux;
using UnityEngine;
using Xunit;

public class DuelSimulationTests
{
    /// <summary>
    /// The flight test compares step n with the closed-form position at t = n/240, so this value
    /// must stay in step with the 240 used there and in Run's cap.
    /// </summary>
    const float Dt = 1f / 240f;

    // Layers as the prefab gives them: castle rectangles 220 wide at x = 40 and 940, ground below row 455.
    static DuelSimulation Duel(DuelProfile profile, int difficulty = 1, int seed = 7)
    {
        // The seed fixes every random draw. Two duels built with the same seed and the same calls
        // must agree, and the SimulateAim test relies on this.
        var sim = new DuelSimulation(DuelCatalog.OriginalMissiles(), seed);
        var layers = new Texture2D[4];
        for (int l = 0; l < 4; l++)
        {
            // Each layer is 1200 by 660 and starts fully transparent. Only the cells that the
            // condition below selects get opaque grey.
            var pixels = new Color32[1200 * 660];
            // Layer 3 is ground from row 455 down. Layers 0 and 1 are castles covering rows 335 to
            // 454, at x 40 to 259 and x 940 to 1159. Layer 2 stays empty.
            for (int y = 0; y < 660; y++) for (int x = 0; x < 1200; x++)
                if (l == 3 ? y >= 455 : l < 2 && y >= 335 && y < 455 && x >= (l == 0 ? 40 : 940) && x < (l == 0 ? 260 : 1160))
                    pixels[(659 - y) * 1200 + x] = new Color32(90, 90, 90, 255);
            layers[l] = new Texture2D(1200, 660);
            layers[l].SetPixels32(pixels);
        }
        sim.ConfigureTerrain(layers);
        // Both points are at y 320, which is 15 rows above the castle tops at 335, since y grows
        // downward.
        sim.cannonOrigins = new[] { new Vector2(175, 320), new Vector2(1025, 320) };
        sim.Start(profile, difficulty);
        return sim;
    }

    /// <summary>
    /// Each call picks for whichever seat is current and stops once the phase leaves Bonus. The cap
    /// of four calls keeps a stuck round from looping forever.
    /// </summary>
    static void SkipBonus(DuelSimulation s) { for (int i = 0; i < 4 && s.phase == DuelPhase.Bonus; i++) s.TryChooseBonus(s.player, s.RandomBonusSlot()); }
    /// <summary>
    /// Steps until the phase is neither Flight nor Impact, up to 14,400 steps, which is 60
    /// simulated seconds.
    /// </summary>
    static void Run(DuelSimulation s) { for (int i = 0; i < 240 * 60 && (s.phase == DuelPhase.Flight || s.phase == DuelPhase.Impact); i++) s.Step(Dt); }
    /// <summary>
    /// The gate can add or absorb missiles, so tests that compare a shot with its prediction switch
    /// it off first.
    /// </summary>
    static void NoGate(DuelSimulation s) { s.gate.active = false; }

    /// <summary>
    /// The grid is angles 5 to 85 and powers 10 to 100. With step 4 that is 21 × 23 = 483
    /// simulations. The strict &gt; keeps the first best in scan order, and the default aim
    /// survives only if no score beats negative infinity.
    /// </summary>
    static DuelAim Best(DuelSimulation s, int step = 4)
    {
        float best = float.NegativeInfinity; var aim = new DuelAim { angle = 45, power = 65 };
        for (int a = 5; a <= 85; a += step) for (int p = 10; p <= 100; p += step)
        {
            int m; float score = s.ScoreAim(s.SimulateAim(a, p), out m);
            if (score > best) { best = score; aim = new DuelAim { angle = a, power = p, missile = m }; }
        }
        return aim;
    }

    [Fact]
    public void OfflineDuelIsPlayedToTheWin()
    {
        var s = Duel(new DuelProfile());
        int lastTurn = 0;
        // The guard caps the duel at 400,000 steps, about 28 simulated minutes.
        for (int guard = 0; s.phase != DuelPhase.Won && guard < 400000; guard++)
        {
            if (s.phase == DuelPhase.Bonus) s.TryChooseBonus(s.player, s.RandomBonusSlot());
            else if (s.phase == DuelPhase.Aim)
            {
                // Each visit to Aim must be a new, higher turn, so a seat never fires twice in one
                // turn.
                Assert.True(s.turn > lastTurn); lastTurn = s.turn;
                // A seat with no ammo has to skip, and SkipTurn must accept that.
                if (!s.HasAmmo(s.player)) Assert.True(s.SkipTurn());
                else { s.aim[s.player] = s.AddAIError(Best(s)); Assert.True(s.Fire()); }
            }
            // Hit points must never go below zero at any step.
            Assert.True(s.hp.All(h => h >= 0));
            s.Step(Dt);
        }
        Assert.Equal(DuelPhase.Won, s.phase);
        Assert.False(s.Active);
        // The duel ends with the losing castle at exactly 0, and both seats must have fired at
        // least once.
        Assert.Equal(0, s.hp.Min());
        Assert.True(s.shots[0] > 0 && s.shots[1] > 0);
    }

    [Fact]
    public void FlightFollowsTheAimPreview()
    {
        var s = Duel(new DuelProfile()); SkipBonus(s); NoGate(s);
        // The sign of x depends on the seat. Seat 0 fires toward +x and seat 1 toward −x.
        Assert.True(DuelSimulation.InitialVelocity(1, 45, 50).x < 0 && DuelSimulation.InitialVelocity(0, 45, 50).x > 0);
        s.aim[0] = new DuelAim { angle = 62, power = 55, missile = s.aim[0].missile };
        // The muzzle and launch velocity are taken before Fire, as a preview would compute them.
        Vector2 muzzle = s.Muzzle(0, 62), v = DuelSimulation.InitialVelocity(0, 62, 55);
        Assert.True(s.Fire());
        for (int n = 1; n <= 200; n++)
        {
            s.Step(Dt);
            float t = n / 240f;
            // The closed form is p = muzzle + v·t + (2·wind, 130)·t², with y down. At n = 120, t =
            // 0.5 and the drop term is 130 × 0.25 = 32.5 units.
            Vector2 expected = muzzle + v * t + new Vector2(s.wind * 2f, 130) * (t * t);
            Assert.True(Vector2.Distance(expected, s.projectiles[0].position) < .02f);
        }
        // Over 200 steps the trail must have stored more than ten points.
        Assert.True(s.trail.Count > 10);
    }

    [Fact]
    public void ImpactCarvesEveryLayerAndRecordsHoles()
    {
        // Missile 1 is raised to level 4, so its ground radius comes from AtLevel(4).
        var profile = new DuelProfile(); profile.levels[1] = 4;
        var s = Duel(profile); SkipBonus(s); NoGate(s);
        s.aim[0] = new DuelAim { angle = 45, power = 60, missile = 1 };
        DuelHit predicted = s.SimulateAim(45, 60);
        // Both revision counters are saved before the shot, to prove that carving bumps them.
        int revision = s.terrainRevision, ground = s.surfaces[3].Revision;
        Assert.True(s.Fire()); Run(s);
        MissileStats stats = DuelCatalog.OriginalMissiles()[1].AtLevel(4);
        // The ground layer gets exactly one hole, with the level-4 radius, within 1.5 units of the
        // predicted hit.
        DuelHole hole = Assert.Single(s.holes[3]);
        Assert.Equal(stats.groundRadius, hole.radius);
        Assert.True(Vector2.Distance(predicted.point, hole.center) < 1.5f);
        // Layer 2 is empty in this terrain but still records one hole.
        Assert.Single(s.holes[2]);
        Assert.NotEqual(ground, s.surfaces[3].Revision);
        Assert.NotEqual(revision, s.terrainRevision);
        // Three rows below the hole's centre lies inside the hole, so that pixel's alpha must be
        // 0.
        int x = (int)hole.center.x, y = (int)hole.center.y + 3;
        Assert.Equal(0, s.surfaces[3].pixels[(659 - y) * 1200 + x].a);
        // A remote copy replays the holes and gets the same pixels; a new duel restores the terrain.
        var copy = Duel(profile);
        // Carving with the recorded hole alone must reproduce the ground pixels exactly.
        copy.Carve(3, hole);
        Assert.Equal(s.surfaces[3].pixels, copy.surfaces[3].pixels);
        s.Start(profile, 1);
        Assert.Empty(s.holes[3]);
        Assert.Equal(255, s.surfaces[3].pixels[(659 - y) * 1200 + x].a);
    }

    [Fact]
    public void CastleHitsCostDamageAtLevelAndEndTheDuel()
    {
        var profile = new DuelProfile(); profile.levels[2] = 5;
        // Difficulty 2 with the step-2 grid. The missile the search chose is replaced by missile 2
        // at level 5 before firing.
        var s = Duel(profile, 2); SkipBonus(s); NoGate(s);
        DuelAim aim = Best(s, 2); aim.missile = 2; s.aim[0] = aim;
        // A target of 1 means the predicted hit is the enemy castle.
        Assert.Equal(1, s.SimulateAim(aim.angle, aim.power).target);
        Assert.True(s.Fire()); Run(s);
        // The enemy loses exactly that missile's level-5 damage from its maximum.
        Assert.Equal(s.maxHp[1] - DuelCatalog.OriginalMissiles()[2].AtLevel(5).damage, s.hp[1]);
        Assert.Equal(1, s.player);
        Assert.True(s.SkipTurn());
        SkipBonus(s); NoGate(s);
        // With 4 hit points left, the best shot must bring hp to exactly 0 and end the duel in
        // Won.
        s.hp[1] = 4;
        aim = Best(s, 2); s.aim[0] = aim;
        Assert.True(s.Fire()); Run(s);
        Assert.Equal(0, s.hp[1]);
        Assert.Equal(DuelPhase.Won, s.phase);
    }

    [Fact]
    public void BonusRoundsLetBothSeatsChooseInTurn()
    {
        var s = Duel(new DuelProfile());
        Assert.Equal(DuelPhase.Bonus, s.phase);
        Assert.Equal(0, s.player);
        int turn = s.turn, missile = s.decks[1, 2];
        // Offers sit three per seat. Seat 0 reads 0 to 2 and seat 1 reads 3 to 5, so slot 3 is out
        // of range for seat 0 and slot 1 of seat 1 is offers[4].
        s.bonusOffers[0] = new DuelBonusOffer { kind = DuelBonusKind.Fortification };
        s.bonusOffers[4] = new DuelBonusOffer { kind = DuelBonusKind.Missile, missile = missile };
        Assert.False(s.TryChooseBonus(0, 3));
        Assert.True(s.TryChooseBonus(0, 0));
        // Offline the AI chooses while player == 1, so the duel never waits on seat 0.
        Assert.Equal(1, s.player);
        Assert.False(s.CanChooseBonus(0));
        Assert.True(s.TryChooseBonus(1, 1));
        Assert.Equal(DuelPhase.Aim, s.phase);
        // Choosing bonuses does not advance the turn counter.
        Assert.Equal(turn, s.turn);
        // Fortification raises seat 0's maximum and current hp from 100 to 130.
        Assert.Equal(new[] { 130, 100 }, s.maxHp);
        Assert.Equal(130, s.hp[0]);
        // The Missile bonus gives seat 1 four charges of that deck missile.
        Assert.Equal(4, s.charges[1, missile]);
        s.hp[0] = 60;
        // Six skips make three turns per seat, which triggers the next round.
        for (int i = 0; i < 6; i++) { Assert.Equal(DuelPhase.Aim, s.phase); s.SkipTurn(); }
        // The next round after three turns each; a server timeout picks for every seat left.
        Assert.Equal(DuelPhase.Bonus, s.phase);
        Assert.Equal(2, s.bonusRound);
        Assert.Equal(new[] { 3, 3 }, s.turnsTaken);
        // All three of seat 0's offers are Heal, so any slot restores seat 0 from 60 to 100.
        s.bonusOffers[0] = s.bonusOffers[1] = s.bonusOffers[2] = new DuelBonusOffer { kind = DuelBonusKind.Heal };
        for (int i = 0; i < 2; i++) if (s.CanChooseBonus(i)) Assert.True(s.TryChooseBonus(i, s.RandomBonusSlot()));
        Assert.Equal(DuelPhase.Aim, s.phase);
        Assert.Equal(100, s.hp[0]);
        Assert.True(s.bonusSelections.All(b => b >= 0 && b < 3));
    }

    [Fact]
    public void ShotsUseChargesAndEveryThirdBringsSupply()
    {
        var s = Duel(new DuelProfile());
        // All six offers are Fortification, so no bonus pick changes any charge.
        for (int i = 0; i < 6; i++) s.bonusOffers[i] = new DuelBonusOffer { kind = DuelBonusKind.Fortification };
        SkipBonus(s);
        int[] deck = new DuelProfile().deck;
        for (int shot = 0; shot < 3; shot++)
        {
            Assert.Equal(0, s.repairs[0]);
            s.aim[0] = new DuelAim { angle = 45, power = 60, missile = deck[0] };
                // Each missile starts with one charge, so only the first shot with deck[0] goes
                // off. Later tries fail and fire deck[shot] instead.
                Assert.Equal(shot == 0, s.Fire());
            if (shot > 0) { s.aim[0] = new DuelAim { angle = 45, power = 60, missile = deck[shot] }; Assert.True(s.Fire()); }
            // The third shot brings the supply as it is fired, so its missile is back to 1 charge
            // before Run.
            Assert.Equal(shot < 2 ? 0 : 1, s.charges[0, deck[shot]]);
            Run(s); Assert.True(s.SkipTurn());
        }
        // The same supply adds one repair, and every deck missile ends at one charge.
        Assert.Equal(1, s.repairs[0]);
        Assert.True(deck.All(m => s.charges[0, m] == 1));
        SkipBonus(s);
        s.hp[0] = s.maxHp[0];
        // Repair fails at full hp. On damage it restores the maximum and uses up the repair.
        Assert.False(s.Repair());
        s.hp[0] -= 20;
        Assert.True(s.Repair());
        Assert.Equal(s.maxHp[0], s.hp[0]);
        Assert.Equal(0, s.repairs[0]);
    }

    [Theory]
    [InlineData(2, 3)]
    [InlineData(0, 1)]
    [InlineData(-1, 0)]
    public void GateAddsOrAbsorbsMissiles(int amount, int flying)
    {
        var s = Duel(new DuelProfile()); SkipBonus(s);
        s.aim[0] = new DuelAim { angle = 50, power = 70, missile = s.aim[0].missile };
        float t = .5f;
        // The gate is centred on where the shot would be at t = 0.5 (120 steps), in a 36 × 90 box.
        // After 150 steps the missiles have passed it.
        Vector2 at = s.Muzzle(0, 50) + DuelSimulation.InitialVelocity(0, 50, 70) * t + new Vector2(s.wind * 2f, 130) * (t * t);
        s.gate = new DuelGate { bounds = new Rect(at.x - 18, at.y - 45, 36, 90), amount = amount, active = true };
        Assert.True(s.Fire());
        for (int i = 0; i < 150; i++) s.Step(Dt);
        Assert.Equal(flying, s.projectiles.Count(p => p.active));
        Run(s);
        // A hole appears only when at least one missile survives the gate. Either way, the turn
        // passes to seat 1.
        Assert.Equal(amount >= 0, s.holes[3].Count > 0);
        Assert.Equal(1, s.player);
    }

    [Fact]
    public void SimulateAimLeavesTheDuelUnchanged()
    {
        var s = Duel(new DuelProfile(), 2); SkipBonus(s); s.SkipTurn();
        Assert.Equal(1, s.player);
        // The twin gets the same calls, so any difference afterwards can only come from the aim
        // search.
        var twin = Duel(new DuelProfile(), 2); SkipBonus(twin); twin.SkipTurn();
        int revision = s.terrainRevision;
        // With step 8 this runs 11 × 12 = 132 simulations on the live duel.
        DuelAim aim = Best(s, 8);
        Assert.Equal(revision, s.terrainRevision);
        Assert.Equal(DuelPhase.Aim, s.phase);
        Assert.Equal(twin.turn, s.turn);
        Assert.Equal(twin.hp, s.hp);
        Assert.Equal(twin.surfaces[1].pixels, s.surfaces[1].pixels);
        Assert.Equal(twin.surfaces[3].pixels, s.surfaces[3].pixels);
        Assert.DoesNotContain(s.projectiles, p => p.active);
        // Equal next random slots show that the simulations took no random draws.
        Assert.Equal(twin.RandomBonusSlot(), s.RandomBonusSlot());
    }
}
