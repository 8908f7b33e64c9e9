using System;
using System.Collections.Generic;
using UnityEngine;

namespace DuelDesChateaux
{
    /// <summary>
    /// One terrain layer of the 1200×660 world. Pixels are in texture row order: world row y is
    /// texture row 659 − y. Alpha 128 or more is solid.
    /// </summary>
    public sealed class DuelSurface
    {
        public readonly Color32[] pixels;
        public readonly int width, height;
        /// <summary>Changes on every edit, so views re-upload only the layers that moved.</summary>
        public int Revision { get; private set; }
        Color32[] original;

        public DuelSurface(Color32[] pixels, int width, int height) { this.pixels = pixels; this.width = width; this.height = height; }
        public bool HasPixelMask { get { return pixels != null; } }

        public bool Solid(int x, int y)
        {
            return pixels != null && x >= 0 && x < width && y >= 0 && y < height && pixels[(height - 1 - y) * width + x].a >= 128;
        }

        /// <summary>
        /// Clears a disc (radius &gt; 0) or else a rectangle of the hole's size around its centre;
        /// returns how many solid pixels were removed. Carving the same hole twice changes nothing.
        /// </summary>
        public int Carve(DuelHole hole)
        {
            if (pixels == null) return 0;
            // The untouched pixels are kept from the first carve on, so a new duel can restore them.
            if (original == null) original = (Color32[])pixels.Clone();
            Vector2 half = hole.radius > 0 ? new Vector2(hole.radius, hole.radius) : hole.size / 2f;
            int removed = 0;
            for (int y = Mathf.Max(0, Mathf.FloorToInt(hole.center.y - half.y)); y <= Mathf.Min(height - 1, Mathf.CeilToInt(hole.center.y + half.y)); y++)
                for (int x = Mathf.Max(0, Mathf.FloorToInt(hole.center.x - half.x)); x <= Mathf.Min(width - 1, Mathf.CeilToInt(hole.center.x + half.x)); x++)
                {
                    float dx = x + .5f - hole.center.x, dy = y + .5f - hole.center.y;
                    if (hole.radius > 0 ? dx * dx + dy * dy > hole.radius * hole.radius : Math.Abs(dx) > half.x || Math.Abs(dy) > half.y) continue;
                    int index = (height - 1 - y) * width + x;
                    if (pixels[index].a >= 128) removed++;
                    pixels[index] = default(Color32);
                }
            Revision++;
            return removed;
        }

        public void Restore()
        {
            if (original == null) return;
            Array.Copy(original, pixels, pixels.Length);
            original = null;
            Revision++;
        }
    }

    /// <summary>
    /// A missile in flight. Its path is origin + launch × age + (2 × wind, 130) × age², the
    /// formula of the arena's aim dots.
    /// </summary>
    [Serializable]
    public sealed class DuelProjectile
    {
        public bool active, fragment, ghostUsed, gated;
        public int missile, owner;
        public Vector2 position, velocity, origin, launch;
        public float age, ghostUntil, visualScale = 1f;
    }

    /// <summary>
    /// The duel's rules, shared by the offline game and the dedicated server: terrain layers,
    /// cannons, flight at a fixed step, turns, bonus rounds, ammunition, wind, the gate and the AI.
    /// World 1200×660, y down, ground row 455.
    /// </summary>
    public sealed class DuelSimulation
    {
        public const int Width = 1200, Height = 660, GroundRow = 455, StartHp = 100;
        static readonly string[] Offline = { "toi", "l’IA" };
        readonly MissileDefinition[] missiles;
        readonly System.Random random;
        readonly int[][] levels = new int[2][];
        DuelProfile[] players = new DuelProfile[2];
        bool ai;
        int current, trailTick;
        float impactWait;

        public DuelPhase phase = DuelPhase.Menu;
        public int player, turn, difficulty, wind, bonusRound, terrainRevision;
        public string message = "";
        public int[] hp = { StartHp, StartHp }, maxHp = { StartHp, StartHp };
        public int[] shots = new int[2], turnsTaken = new int[2], repairs = new int[2];
        public int[,] charges, decks = new int[2, 5];
        public DuelAim[] aim = new DuelAim[2];
        public DuelBonusOffer[] bonusOffers = new DuelBonusOffer[6];
        public int[] bonusSelections = { -1, -1 };
        public DuelSurface[] surfaces = new DuelSurface[4];
        /// <summary>Every carve of each layer in order, so that a remote copy can replay them with Carve.</summary>
        public readonly List<DuelHole>[] holes = { new List<DuelHole>(), new List<DuelHole>(), new List<DuelHole>(), new List<DuelHole>() };
        public Vector2[] cannonOrigins = { new Vector2(175, 300), new Vector2(1025, 300) };
        public float[] cannonReach = { 45, 45 };
        public List<Vector2> trail = new List<Vector2>();
        public DuelGate gate;
        public DuelProjectile[] projectiles = new DuelProjectile[16];
        public DuelExplosion[] explosions = new DuelExplosion[16];
        public int MapIndex { get; private set; }
        public bool Active { get { return phase != DuelPhase.Menu && phase != DuelPhase.Won; } }
        /// <summary>Half the constant acceleration: the t² term of the flight.</summary>
        Vector2 Drift { get { return new Vector2(wind * 2f, 130f); } }

        public DuelSimulation(MissileDefinition[] missiles, int seed)
        {
            this.missiles = missiles;
            random = new System.Random(seed);
            charges = new int[2, missiles.Length];
            for (int i = 0; i < projectiles.Length; i++) projectiles[i] = new DuelProjectile();
            // Without ConfigureTerrain the layers have no pixels: nothing is solid and views refuse them.
            for (int i = 0; i < 4; i++) surfaces[i] = new DuelSurface(null, Width, Height);
        }

        public void ConfigureTerrain(Texture2D[] layers)
        {
            for (int i = 0; i < 4; i++) surfaces[i] = new DuelSurface(layers[i].GetPixels32(), layers[i].width, layers[i].height);
            terrainRevision++;
        }

        public void ConfigureMap(DuelMapCatalog maps, int index)
        {
            DuelMapDefinition map = maps.Get(index);
            surfaces[2] = new DuelSurface(map.obstacles.GetPixels32(), map.obstacles.width, map.obstacles.height);
            surfaces[3] = new DuelSurface(map.ground.GetPixels32(), map.ground.width, map.ground.height);
            MapIndex = index;
            terrainRevision++;
        }

        /// <summary>An offline duel: the profile on seat 0 against the AI on seat 1, which uses the same deck and levels.</summary>
        public void Start(DuelProfile profile, int difficulty)
        {
            this.difficulty = Mathf.Clamp(difficulty, 0, 2);
            ai = true;
            Begin(profile, profile);
        }

        public void StartMultiplayer(DuelProfile seat0, DuelProfile seat1) { ai = false; Begin(seat0, seat1); }

        void Begin(DuelProfile seat0, DuelProfile seat1)
        {
            players = new[] { seat0, seat1 };
            foreach (DuelSurface surface in surfaces) surface.Restore();
            foreach (List<DuelHole> list in holes) list.Clear();
            terrainRevision++;
            Array.Clear(charges, 0, charges.Length);
            for (int seat = 0; seat < 2; seat++)
            {
                levels[seat] = (int[])players[seat].levels.Clone();
                for (int slot = 0; slot < 5; slot++) { decks[seat, slot] = players[seat].deck[slot]; charges[seat, decks[seat, slot]] = 1; }
                hp[seat] = maxHp[seat] = StartHp;
                shots[seat] = turnsTaken[seat] = repairs[seat] = 0;
                aim[seat] = new DuelAim { angle = 45, power = 60, missile = decks[seat, 0] };
            }
            ClearShots();
            turn = bonusRound = current = 0;
            NextTurn();
        }

        public void Abort()
        {
            phase = DuelPhase.Menu;
            message = "";
            gate.active = false;
            ClearShots();
        }

        void ClearShots()
        {
            foreach (DuelProjectile shot in projectiles) shot.active = false;
            for (int i = 0; i < explosions.Length; i++) explosions[i].active = false;
            trail.Clear();
        }

        string Name(int seat) { return ai ? Offline[seat] : players[seat].playerName; }

        /// <summary>
        /// A new turn: the gate moves, the wind changes with each round (both seats once), and
        /// a bonus round opens the duel and every third round, before seat 0 aims.
        /// </summary>
        void NextTurn()
        {
            turn++;
            player = current;
            gate = new DuelGate { bounds = new Rect(470 + random.Next(220), 90 + random.Next(170), 36, 90), amount = random.Next(-1, 4), active = true };
            if (current == 0) wind = random.Next(-10, 11);
            for (int slot = 0; slot < 5 && charges[player, aim[player].missile] <= 0; slot++) aim[player].missile = decks[player, slot];
            if (current == 0 && turnsTaken[0] % 3 == 0)
            {
                bonusRound++;
                for (int i = 0; i < 6; i++) bonusOffers[i] = new DuelBonusOffer { kind = (DuelBonusKind)random.Next(3), missile = decks[i / 3, random.Next(5)] };
                bonusSelections[0] = bonusSelections[1] = -1;
                phase = DuelPhase.Bonus;
                message = "Roulette bonus : chaque joueur choisit une récompense.";
                return;
            }
            phase = DuelPhase.Aim;
            message = "Tour " + turn + " : à " + Name(player) + " de tirer.";
        }

        void EndTurn()
        {
            turnsTaken[current]++;
            current = 1 - current;
            NextTurn();
        }

        public bool CanChooseBonus(int seat) { return phase == DuelPhase.Bonus && bonusSelections[seat] < 0; }
        public int RandomBonusSlot() { return random.Next(3); }

        /// <summary>
        /// Both seats choose in the same round; meanwhile `player` is the seat that still has to
        /// choose, and once both have chosen the turn's seat aims.
        /// </summary>
        public bool TryChooseBonus(int seat, int slot)
        {
            if (!CanChooseBonus(seat) || slot < 0 || slot > 2) return false;
            DuelBonusOffer offer = bonusOffers[seat * 3 + slot];
            if (offer.kind == DuelBonusKind.Fortification) { maxHp[seat] += 30; hp[seat] += 30; }
            else if (offer.kind == DuelBonusKind.Heal) hp[seat] = Mathf.Min(maxHp[seat], hp[seat] + 40);
            else charges[seat, offer.missile] += 3;
            bonusSelections[seat] = slot;
            if (bonusSelections[1 - seat] < 0) { player = 1 - seat; return true; }
            phase = DuelPhase.Aim;
            player = current;
            message = "Tour " + turn + " : à " + Name(player) + " de tirer.";
            return true;
        }

        public bool HasAmmo(int player)
        {
            for (int slot = 0; slot < 5; slot++) if (charges[player, decks[player, slot]] > 0) return true;
            return false;
        }

        public int Level(int player, int missile) { return Mathf.Clamp(levels[player][missile], 1, 10); }
        MissileStats Stats(int player, int missile) { return missiles[missile].AtLevel(Level(player, missile)); }

        /// <summary>
        /// Fires aim[player] with one charge of its missile. Every third shot brings a supply:
        /// each deck missile without ammunition gets its base charge back, and one repair.
        /// </summary>
        public bool Fire()
        {
            DuelAim shot = aim[player];
            if (phase != DuelPhase.Aim || charges[player, shot.missile] <= 0) return false;
            charges[player, shot.missile]--;
            message = "Tir !";
            if (++shots[player] % 3 == 0)
            {
                for (int slot = 0; slot < 5; slot++) charges[player, decks[player, slot]] = Mathf.Max(1, charges[player, decks[player, slot]]);
                repairs[player]++;
                message += " Ravitaillement : munitions de base rechargées, +1 réparation.";
            }
            ClearShots();
            Launch(projectiles[0], player, shot.missile, Muzzle(player, shot.angle), InitialVelocity(player, shot.angle, shot.power));
            trail.Add(projectiles[0].position);
            trailTick = 0;
            phase = DuelPhase.Flight;
            return true;
        }

        static void Launch(DuelProjectile p, int owner, int missile, Vector2 origin, Vector2 velocity)
        {
            p.active = true; p.owner = owner; p.missile = missile; p.fragment = p.ghostUsed = p.gated = false;
            p.origin = p.position = origin; p.launch = p.velocity = velocity; p.age = p.ghostUntil = 0; p.visualScale = 1f;
        }

        public bool SkipTurn()
        {
            if (phase != DuelPhase.Aim) return false;
            EndTurn();
            if (phase == DuelPhase.Aim) message = "Tour passé. " + message;
            return true;
        }

        public bool Repair()
        {
            if (phase != DuelPhase.Aim || repairs[player] <= 0 || hp[player] >= maxHp[player]) return false;
            repairs[player]--;
            hp[player] = Mathf.Min(maxHp[player], hp[player] + 30);
            message = "Château réparé : +30 PV.";
            return true;
        }

        public Vector2 CannonPivot(int side) { return cannonOrigins[side]; }
        public Vector2 Muzzle(int player, float angle) { return CannonPivot(player) + Direction(player, angle) * cannonReach[player]; }
        /// <summary>Seat 1 fires leftwards; power 100 gives 600 world pixels per second.</summary>
        public static Vector2 InitialVelocity(int player, float angle, float power) { return Direction(player, angle) * (power * 6f); }
        static Vector2 Direction(int player, float angle)
        {
            float radians = angle * Mathf.Deg2Rad;
            return new Vector2(player == 0 ? Mathf.Cos(radians) : -Mathf.Cos(radians), -Mathf.Sin(radians));
        }

        public void Step(float dt)
        {
            for (int i = 0; i < explosions.Length; i++)
                if (explosions[i].active && (explosions[i].age += dt) >= 1f) explosions[i].active = false;
            if (phase == DuelPhase.Flight)
            {
                bool flying = false;
                foreach (DuelProjectile p in projectiles) if (p.active) { Move(p, dt); flying |= p.active; }
                if (projectiles[0].active && ++trailTick % 12 == 0) trail.Add(projectiles[0].position);
                if (!flying) { phase = DuelPhase.Impact; impactWait = .8f; }
            }
            else if (phase == DuelPhase.Impact && (impactWait -= dt) <= 0f)
            {
                if (hp[0] > 0 && hp[1] > 0) { EndTurn(); return; }
                phase = DuelPhase.Won;
                message = hp[0] == 0 && hp[1] == 0 ? "Match nul : les deux châteaux sont tombés." : ai && hp[0] > 0 ? "Victoire ! Le château de l’IA est tombé." : "Victoire de " + Name(hp[0] > 0 ? 0 : 1) + " !";
            }
        }

        void Move(DuelProjectile p, float dt)
        {
            Vector2 from = p.position;
            p.age += dt;
            p.position = p.origin + p.launch * p.age + Drift * (p.age * p.age);
            p.velocity = p.launch + Drift * (2f * p.age);
            if (gate.active && !p.gated && InGate(p.position))
            {
                p.gated = true;
                if (gate.amount < 0) { p.active = false; message = "Le portail absorbe le tir."; return; }
                for (int added = 0; added < gate.amount; added++)
                {
                    DuelProjectile extra = Array.Find(projectiles, x => !x.active);
                    if (extra == null) break;
                    // The copies fan out a few degrees above and below the original course.
                    float turnBy = (added % 2 == 0 ? 1 : -1) * 7f * ((added + 2) / 2) * Mathf.Deg2Rad;
                    Vector2 v = new Vector2(p.velocity.x * Mathf.Cos(turnBy) - p.velocity.y * Mathf.Sin(turnBy), p.velocity.x * Mathf.Sin(turnBy) + p.velocity.y * Mathf.Cos(turnBy));
                    Launch(extra, p.owner, p.missile, p.position, v);
                    extra.gated = true;
                }
                if (gate.amount > 0) message = "Portail : +" + gate.amount + " missile" + (gate.amount > 1 ? "s" : "") + " !";
            }
            Vector2 point;
            int layer = Trace(from, p.position, out point);
            if (layer >= 0) Explode(p, point, layer);
            else if (p.position.x < 0 || p.position.x >= Width || p.position.y >= Height) p.active = false;
        }

        bool InGate(Vector2 point)
        {
            return point.x >= gate.bounds.xMin && point.x <= gate.bounds.xMax && point.y >= gate.bounds.yMin && point.y <= gate.bounds.yMax;
        }

        /// <summary>The first solid point on the segment, one pixel at a time: the layer hit (castles first) or −1.</summary>
        int Trace(Vector2 from, Vector2 to, out Vector2 point)
        {
            int count = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to)));
            for (int i = 1; i <= count; i++)
            {
                point = from + (to - from) * (i / (float)count);
                int x = Mathf.FloorToInt(point.x), y = Mathf.FloorToInt(point.y);
                for (int layer = 0; layer < 4; layer++) if (surfaces[layer].Solid(x, y)) return layer;
            }
            point = to;
            return -1;
        }

        /// <summary>
        /// Carves one layer, records the hole for replay and bumps the revisions; a remote copy
        /// calls it with the holes it receives. Returns the solid pixels removed.
        /// </summary>
        public int Carve(int layer, DuelHole hole)
        {
            holes[layer].Add(hole);
            terrainRevision++;
            return surfaces[layer].Carve(hole);
        }

        /// <summary>
        /// Explosion: carves the castles with castleRadius, the obstacles with wallRadius and the
        /// ground with groundRadius; every castle the blast bites (or the one hit) loses damage hp.
        /// </summary>
        void Explode(DuelProjectile p, Vector2 point, int layer)
        {
            p.active = false;
            p.position = point;
            MissileStats stats = Stats(p.owner, p.missile);
            int[] radius = { stats.castleRadius, stats.castleRadius, stats.wallRadius, stats.groundRadius };
            bool[] bitten = new bool[2];
            for (int l = 0; l < 4; l++)
                if (radius[l] > 0 && Carve(l, new DuelHole { center = point, radius = radius[l], damage = stats.environmentDamage }) > 0 && l < 2) bitten[l] = true;
            string hit = "";
            for (int side = 0; side < 2; side++)
            {
                if (side != layer && !bitten[side]) continue;
                int lost = Mathf.Min(hp[side], stats.damage);
                hp[side] -= lost;
                hit += (hit.Length > 0 ? " " : "") + (ai && side == 0 ? "Ton château" : "Château de " + Name(side)) + " touché : −" + lost + " PV.";
            }
            message = hit.Length > 0 ? hit : "Impact dans le décor.";
            int slot = Array.FindIndex(explosions, e => !e.active);
            if (slot < 0) slot = 0;
            explosions[slot] = new DuelExplosion { point = point, destination = point, active = true, missile = p.missile, target = layer < 2 ? layer : -1, visualRadius = Mathf.Max(stats.castleRadius, stats.groundRadius), kind = DuelBurstKind.Explosion };
        }

        /// <summary>
        /// Where the turn's seat would land a shot of this aim, without touching the duel: the
        /// first contact and the castle hit, or −1 (also for a shot the gate absorbs or one that
        /// leaves the world).
        /// </summary>
        public DuelHit SimulateAim(float angle, float power)
        {
            Vector2 origin = Muzzle(player, angle), launch = InitialVelocity(player, angle, power), from = origin, point;
            for (int i = 1; ; i++)
            {
                float t = i / 240f;
                Vector2 to = origin + launch * t + Drift * (t * t);
                if (gate.active && gate.amount < 0 && InGate(to)) return new DuelHit { point = to, target = -1 };
                int layer = Trace(from, to, out point);
                if (layer >= 0) return new DuelHit { point = point, target = layer < 2 ? layer : -1 };
                if (to.x < 0 || to.x >= Width || to.y >= Height) return new DuelHit { point = to, target = -1 };
                from = to;
            }
        }

        /// <summary>
        /// Rates a predicted shot for the turn's seat (higher is better) and picks its missile:
        /// easy at random, medium the missile that fits the target (castle damage on a castle,
        /// wall radius to dig through scenery), hard by the damage the blast can deal.
        /// </summary>
        public float ScoreAim(DuelHit hit, out int missile)
        {
            int enemy = 1 - player;
            float left = enemy == 0 ? 40 : 940;
            float dx = Mathf.Max(0, Mathf.Max(left - hit.point.x, hit.point.x - left - 220));
            float dy = Mathf.Max(0, Mathf.Max(cannonOrigins[enemy].y - hit.point.y, hit.point.y - GroundRow));
            float distance = hit.target == enemy ? 0 : (float)Math.Sqrt(dx * dx + dy * dy);
            float score = hit.target == player ? -2000 : -distance, best = float.NegativeInfinity;
            missile = aim[player].missile;
            for (int slot = 0; slot < 5; slot++)
            {
                int m = decks[player, slot];
                if (charges[player, m] <= 0) continue;
                MissileStats stats = Stats(player, m);
                float value = difficulty == 0 ? (float)random.NextDouble() :
                    difficulty == 1 ? (hit.target == enemy ? stats.damage : stats.wallRadius) :
                    distance <= stats.castleRadius ? stats.damage : stats.environmentDamage * .1f;
                if (value > best) { best = value; missile = m; }
            }
            return difficulty == 2 && best > float.NegativeInfinity ? score + best * 10 : score;
        }

        /// <summary>Perturbs the AI's aim: ±6° and ±8 power when easy, about half when medium, little when hard.</summary>
        public DuelAim AddAIError(DuelAim aim)
        {
            float spread = difficulty == 0 ? 1f : difficulty == 1 ? .45f : .12f;
            aim.angle = Mathf.Clamp(aim.angle + (float)(random.NextDouble() * 2 - 1) * 6f * spread, 5, 85);
            aim.power = Mathf.Clamp(aim.power + (float)(random.NextDouble() * 2 - 1) * 8f * spread, 10, 100);
            return aim;
        }
    }
}
