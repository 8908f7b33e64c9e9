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
    /// formula of the arena's aim dots. bounces counts a ricochet's rebounds.
    /// </summary>
    [Serializable]
    public sealed class DuelProjectile
    {
        public bool active, fragment, ghostUsed, gated;
        public int missile, owner, bounces;
        public Vector2 position, velocity, origin, launch;
        public float age, ghostUntil, visualScale = 1f;
    }

    /// <summary>
    /// The duel's rules, shared by the offline game and the dedicated server: terrain layers,
    /// cannons, flight at a fixed step, turns, bonus rounds, ammunition, wind, the gate, the
    /// missiles' mechanisms and the AI. World 1200×660, y down, ground row 455.
    /// </summary>
    public sealed class DuelSimulation
    {
        public const int Width = 1200, Height = 660, GroundRow = 455, StartHp = 100;
        static readonly string[] OfflineNames = { "toi", "l’IA" };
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
        /// <summary>
        /// Lasting effects of the special missiles: clouds (radius 35, up to expiresTurn), eggs
        /// waiting for a blast, each seat's quake zone (destroyed at that seat's next shot) and,
        /// per castle, the seat whose paint marks it (−1 for none).
        /// </summary>
        public DuelCloud[] clouds = new DuelCloud[4];
        public DuelEgg[] eggs = new DuelEgg[8];
        public DuelQuake[] quakes = new DuelQuake[2];
        public int[] paint = { -1, -1 };
        /// <summary>Hp each castle lost to the current shot, −1 while untouched.</summary>
        readonly int[] dealt = { -1, -1 };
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
            Array.Clear(clouds, 0, clouds.Length);
            Array.Clear(eggs, 0, eggs.Length);
            Array.Clear(quakes, 0, quakes.Length);
            paint[0] = paint[1] = -1;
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
            dealt[0] = dealt[1] = -1;
        }

        string Name(int seat) { return ai ? OfflineNames[seat] : players[seat].playerName; }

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
            for (int i = 0; i < clouds.Length; i++) if (turn > clouds[i].expiresTurn) clouds[i].active = false;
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
        /// Fires aim[player] with one charge of its missile, after the seat's quake zone gives
        /// way. Every third shot brings a supply:
        /// each deck missile without ammunition gets its base charge back, and one repair.
        /// </summary>
        public bool Fire()
        {
            DuelAim shot = aim[player];
            if (phase != DuelPhase.Aim || charges[player, shot.missile] <= 0) return false;
            charges[player, shot.missile]--;
            ClearShots();
            DuelQuake quake = quakes[player];
            quakes[player].active = false;
            if (quake.active) Blast(player, Array.FindIndex(missiles, m => m.mechanism == MissileMechanism.GroundShock), quake.point, -1, quake.stats, quake.stats.damage, DuelBurstKind.Quake);
            message = "Tir !";
            if (++shots[player] % 3 == 0)
            {
                for (int slot = 0; slot < 5; slot++) charges[player, decks[player, slot]] = Mathf.Max(1, charges[player, decks[player, slot]]);
                repairs[player]++;
                message += " Ravitaillement : munitions de base rechargées, +1 réparation.";
            }
            Launch(projectiles[0], player, shot.missile, Muzzle(player, shot.angle), InitialVelocity(player, shot.angle, shot.power));
            trail.Add(projectiles[0].position);
            trailTick = 0;
            phase = DuelPhase.Flight;
            return true;
        }

        static void Launch(DuelProjectile p, int owner, int missile, Vector2 origin, Vector2 velocity)
        {
            p.active = true; p.owner = owner; p.missile = missile; p.fragment = p.ghostUsed = p.gated = false; p.bounces = 0;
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
            MissileDefinition definition = missiles[p.missile];
            MissileMechanism mechanism = definition.mechanism;
            MissileStats stats = Stats(p.owner, p.missile);
            // The sticky star's balls wait where they stuck, then blow up.
            if (mechanism == MissileMechanism.StickyStar && p.fragment)
            {
                if ((p.age += dt) >= .5f) { p.active = false; Blast(p.owner, p.missile, p.position, -1, stats, stats.damage, DuelBurstKind.Explosion); }
                return;
            }
            // Inside an enemy cloud a missile runs its course 40 % slower.
            foreach (DuelCloud cloud in clouds)
                if (cloud.active && cloud.owner != p.owner && Vector2.Distance(cloud.point, p.position) <= 35) { dt *= .6f; break; }
            Vector2 from = p.position;
            p.age += dt;
            p.position = p.origin + p.launch * p.age + Drift * (p.age * p.age);
            p.velocity = p.launch + Drift * (2f * p.age);
            if (gate.active && !p.gated && InGate(p.position))
            {
                p.gated = true;
                if (gate.amount < 0) { p.active = false; message = "Le portail absorbe le tir."; return; }
                // The copies fan out a few degrees above and below the original course.
                for (int added = 0; added < gate.amount; added++) Copy(p, (added % 2 == 0 ? 1 : -1) * 7f * ((added + 2) / 2));
                if (gate.amount > 0) message = "Portail : +" + gate.amount + " missile" + (gate.amount > 1 ? "s" : "") + " !";
            }
            if (mechanism == MissileMechanism.Split && !p.fragment && p.age >= 2f)
            {
                p.fragment = true;
                Copy(p, 10f); Copy(p, -10f);
                AddBurst(p.position, p.position, p.missile, -1, 10, DuelBurstKind.Split);
            }
            if (mechanism == MissileMechanism.Balloon && !p.fragment && p.age >= 3f) { Confetti(p); return; }
            Vector2 point = p.position;
            if (mechanism == MissileMechanism.CastlePiercing)
            {
                // The needle damages each castle it enters and flies on.
                int side = Trace(from, p.position, out point, 0);
                if (side >= 0 && side < 2 && !Solid(side, from))
                {
                    Hit(p.owner, p.missile, side, stats.damage);
                    Report();
                    AddBurst(point, point, p.missile, side, stats.castleRadius, DuelBurstKind.Pierce);
                }
            }
            int layer = p.ghostUsed && p.age < p.ghostUntil ? -1 : Trace(from, p.position, out point, mechanism == MissileMechanism.CastlePiercing || mechanism == MissileMechanism.Grapple ? 2 : 0);
            if (layer >= 0) Impact(p, point, layer, stats, definition);
            else if (p.position.x < 0 || p.position.x >= Width || p.position.y >= Height) p.active = false;
        }

        /// <summary>A copy of the missile from its place, its course turned by some degrees (none when all 16 fly).</summary>
        void Copy(DuelProjectile p, float degrees)
        {
            DuelProjectile extra = Array.Find(projectiles, x => !x.active);
            if (extra == null) return;
            float r = degrees * Mathf.Deg2Rad;
            Vector2 v = p.velocity;
            Launch(extra, p.owner, p.missile, p.position, new Vector2(v.x * Mathf.Cos(r) - v.y * Mathf.Sin(r), v.x * Mathf.Sin(r) + v.y * Mathf.Cos(r)));
            extra.gated = p.gated;
            extra.fragment = p.fragment;
        }

        /// <summary>The balloon bursts into 8 to 10 confetti that fall within 45° of the vertical.</summary>
        void Confetti(DuelProjectile p)
        {
            p.active = false;
            for (int i = 8 + random.Next(3); i > 0; i--)
            {
                DuelProjectile bit = Array.Find(projectiles, x => !x.active);
                if (bit == null) return;
                float a = (random.Next(91) - 45) * Mathf.Deg2Rad;
                Launch(bit, p.owner, p.missile, p.position, new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * (60 + random.Next(61)));
                bit.fragment = bit.gated = true;
                bit.visualScale = .5f;
            }
        }

        bool InGate(Vector2 point)
        {
            return point.x >= gate.bounds.xMin && point.x <= gate.bounds.xMax && point.y >= gate.bounds.yMin && point.y <= gate.bounds.yMax;
        }

        bool Solid(int layer, Vector2 point) { return surfaces[layer].Solid(Mathf.FloorToInt(point.x), Mathf.FloorToInt(point.y)); }

        /// <summary>The first solid point on the segment, one pixel at a time: the layer hit (from layer `first` on, castles first) or −1.</summary>
        int Trace(Vector2 from, Vector2 to, out Vector2 point, int first = 0)
        {
            int count = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to)));
            for (int i = 1; i <= count; i++)
            {
                point = from + (to - from) * (i / (float)count);
                for (int layer = first; layer < 4; layer++) if (Solid(layer, point)) return layer;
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

        /// <summary>A missile meets matter (layer hit) at point: what happens depends on its mechanism.</summary>
        void Impact(DuelProjectile p, Vector2 point, int layer, MissileStats stats, MissileDefinition definition)
        {
            int damage = stats.damage;
            Vector2 band = Vector2.zero;
            p.active = false;
            p.position = point;
            switch (definition.mechanism)
            {
                case MissileMechanism.Ghost when !p.ghostUsed:
                    // Passes through matter for 0.8 s, then is solid again.
                    p.active = p.ghostUsed = true;
                    p.ghostUntil = p.age + .8f;
                    return;
                case MissileMechanism.Ricochet when layer > 1 && p.bounces < 3:
                {
                    // Bounces off the scenery: the normal points away from the solid pixels around.
                    Vector2 normal = Vector2.zero;
                    for (int dy = -3; dy <= 3; dy++)
                        for (int dx = -3; dx <= 3; dx++)
                        {
                            Vector2 at = point + new Vector2(dx, dy);
                            if (Trace(at, at, out _) >= 0) normal -= new Vector2(dx, dy);
                        }
                    normal = normal == Vector2.zero ? p.velocity / -p.velocity.magnitude : normal / normal.magnitude;
                    p.bounces++;
                    p.active = true;
                    p.origin = p.position = point + normal * 3f;
                    p.launch = p.velocity = (p.velocity - normal * (2f * (p.velocity.x * normal.x + p.velocity.y * normal.y))) * .7f;
                    p.age = 0;
                    AddBurst(point, point, p.missile, -1, 8, DuelBurstKind.Bounce);
                    return;
                }
                case MissileMechanism.Ricochet:
                    damage *= 1 + p.bounces;
                    break;
                case MissileMechanism.Drill:
                case MissileMechanism.Penetrating:
                {
                    // Digs on along its course, 0.2 s at its contact speed (Penetrating:
                    // penetrationDistance, then explodes), with no explosion.
                    Vector2 course = p.velocity / p.velocity.magnitude;
                    float length = definition.mechanism == MissileMechanism.Drill ? p.velocity.magnitude * .2f : definition.penetrationDistance;
                    int[] radius = { stats.castleRadius, stats.castleRadius, stats.wallRadius, stats.groundRadius };
                    bool[] bitten = new bool[2];
                    // Discs one pixel more than their radius apart, each where matter is left.
                    for (int l = 0; l < 4; l++)
                        for (float d = 0; radius[l] > 0 && d <= length; d += radius[l] + 1)
                            if (Solid(l, point + course * d) && Carve(l, new DuelHole { center = point + course * d, radius = radius[l], damage = stats.environmentDamage }) > 0 && l < 2) bitten[l] = true;
                    for (int side = 0; side < 2; side++) if (bitten[side]) Hit(p.owner, p.missile, side, damage);
                    Report();
                    if (definition.mechanism == MissileMechanism.Penetrating) Blast(p.owner, p.missile, point + course * length, -1, stats, damage, DuelBurstKind.Explosion);
                    return;
                }
                case MissileMechanism.GroundShock:
                    quakes[p.owner] = new DuelQuake { active = true, owner = p.owner, point = point, stats = stats };
                    AddBurst(point, point, p.missile, layer < 2 ? layer : -1, stats.groundRadius, DuelBurstKind.Quake);
                    message = "Secousse ! La zone cédera au prochain tir.";
                    return;
                case MissileMechanism.Egg:
                {
                    int slot = Mathf.Max(0, Array.FindIndex(eggs, e => !e.active));
                    eggs[slot] = new DuelEgg { active = true, owner = p.owner, missile = p.missile, placedTurn = turn, point = point, stats = stats };
                    message = "Œuf posé : un autre missile le fera éclater.";
                    return;
                }
                case MissileMechanism.StickyStar when !p.fragment:
                {
                    // Three balls stick around the impact, within a radius of 45.
                    int turnBy = random.Next(360);
                    for (int i = 0; i < 3; i++)
                    {
                        DuelProjectile ball = Array.Find(projectiles, x => !x.active);
                        if (ball == null) break;
                        float a = (turnBy + 120 * i) * Mathf.Deg2Rad;
                        Launch(ball, p.owner, p.missile, point + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (20 + random.Next(26)), Vector2.zero);
                        ball.fragment = ball.gated = true;
                    }
                    return;
                }
                case MissileMechanism.Balloon when !p.fragment:
                    Confetti(p);
                    return;
                case MissileMechanism.Grapple:
                    // Opens at 360° on the scenery: a diameter of wallRadius.
                    stats.wallRadius = (stats.wallRadius + 1) / 2;
                    stats.groundRadius = (stats.groundRadius + 1) / 2;
                    break;
                case MissileMechanism.Hammer:
                    band = new Vector2(10, 40);
                    break;
                case MissileMechanism.Cloud:
                {
                    int slot = Mathf.Max(0, Array.FindIndex(clouds, c => !c.active));
                    clouds[slot] = new DuelCloud { active = true, owner = p.owner, expiresTurn = turn + 2, point = point };
                    break;
                }
            }
            Blast(p.owner, p.missile, point, layer, stats, damage, DuelBurstKind.Explosion, band);
            if (definition.mechanism == MissileMechanism.Paint && layer < 2) paint[layer] = p.owner;
        }

        /// <summary>
        /// A blast: first sets off the eggs it reaches, then carves the castles with castleRadius,
        /// the obstacles with wallRadius and the ground with groundRadius (or, for a band, a
        /// rectangle of the scenery below the point); every castle bitten (or the one hit) loses
        /// damage hp.
        /// </summary>
        void Blast(int owner, int missile, Vector2 point, int layer, MissileStats stats, int damage, DuelBurstKind kind, Vector2 band = default(Vector2))
        {
            int[] radius = { stats.castleRadius, stats.castleRadius, stats.wallRadius, stats.groundRadius };
            float reach = Mathf.Max(Mathf.Max(12, band.y), Mathf.Max(stats.castleRadius, stats.groundRadius));
            for (int i = 0; i < eggs.Length; i++)
            {
                DuelEgg egg = eggs[i];
                if (!egg.active || Vector2.Distance(egg.point, point) > reach) continue;
                // 15 / 30 / 45 at level 1, after 1 / 2 / 3 turns at most.
                eggs[i].active = false;
                Blast(egg.owner, egg.missile, egg.point, -1, egg.stats, egg.stats.damage * Mathf.Clamp(turn - egg.placedTurn, 1, 3), DuelBurstKind.Explosion);
            }
            bool[] bitten = new bool[2];
            for (int l = 0; l < 4; l++)
            {
                DuelHole hole = l > 1 && band != Vector2.zero ? new DuelHole { center = point + new Vector2(0, band.y / 2), size = band, damage = stats.environmentDamage }
                    : new DuelHole { center = point, radius = radius[l], damage = stats.environmentDamage };
                if ((hole.radius > 0 || hole.size != Vector2.zero) && Carve(l, hole) > 0 && l < 2) bitten[l] = true;
            }
            for (int side = 0; side < 2; side++) if (side == layer || bitten[side]) Hit(owner, missile, side, damage);
            Report();
            AddBurst(point, point, missile, layer < 2 ? layer : -1, reach, kind);
        }

        /// <summary>
        /// A castle loses damage hp (+50 % and the mark used up when the shooter's paint marks
        /// it, never under 0); a life-stealing missile gives its owner half the hp really taken.
        /// </summary>
        void Hit(int owner, int missile, int side, int damage)
        {
            if (paint[side] == owner) { damage = MissileDefinition.Round(damage * 1.5f); paint[side] = -1; }
            int lost = Mathf.Min(hp[side], damage);
            hp[side] -= lost;
            dealt[side] = Mathf.Max(0, dealt[side]) + lost;
            if (side == owner || missiles[missile].mechanism != MissileMechanism.LifeSteal) return;
            hp[owner] = Mathf.Min(maxHp[owner], hp[owner] + lost / 2);
            AddBurst(cannonOrigins[side], cannonOrigins[owner], missile, side, 10, DuelBurstKind.Drain);
        }

        void Report()
        {
            string hit = "";
            for (int side = 0; side < 2; side++)
                if (dealt[side] >= 0) hit += (hit.Length > 0 ? " " : "") + (ai && side == 0 ? "Ton château" : "Château de " + Name(side)) + " touché : −" + dealt[side] + " PV.";
            message = hit.Length > 0 ? hit : "Impact dans le décor.";
        }

        void AddBurst(Vector2 point, Vector2 destination, int missile, int target, float radius, DuelBurstKind kind)
        {
            int slot = Mathf.Max(0, Array.FindIndex(explosions, e => !e.active));
            explosions[slot] = new DuelExplosion { point = point, destination = destination, active = true, missile = missile, target = target, visualRadius = radius, kind = kind };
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
