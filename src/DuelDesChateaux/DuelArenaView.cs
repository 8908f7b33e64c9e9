/*
 * Draws a two-sided artillery duel from a DuelSimulation onto UI RectTransforms: destructible
 * terrain textures, camera framing, cannons, aim line and predicted path, trail, gate, projectiles
 * and explosions. ConfigureMap and ConfigureAppearance write map and castle data into the
 * simulation and clear the cached revisions, so the next Render re-uploads terrain. Render runs
 * every frame and copies pixels only for layers whose revision changed since the last upload.
 * Simulation y grows downward, and Position negates it for UI space. The runtime terrain textures
 * are created lazily and destroyed in OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    public class DuelArenaView : MonoBehaviour
    {
        [Header("All objects below are saved in the Arena prefab")]
        public RectTransform world, missile, explosion;
        public RectTransform aimLine;
        public RectTransform aimTarget;
        public RectTransform[] cannons;
        public RectTransform[] aimDots;
        public RectTransform[] trailDots;
        public RawImage[] terrain;
        public Texture2D[] originalTerrain;
        public DuelMapCatalog maps;
        public RawImage[] mapBackgrounds;
        public RawImage commandSoil;
        public Image explosionImage;
        public bool fixedFraming;              // Fixed framing: no automatic zoom or camera drift.
        public RectTransform gateView;
        public Text gateLabel;
        public Image gateBeam;
        public RectTransform[] projectileViews;
        public RectTransform[] explosionViews;
        public DuelCatalog missileCatalog;
        public DuelBattleCamera cameraControl;
        public DuelShotEffects shotEffects;
        public DuelCastleSkins castleSkins;
        public RectTransform[] cannonMuzzles;
        /// <summary>
        /// Per-side index into castleSkins.cannons. ConfigureAppearance chooses it and Render
        /// reuses it every frame; it holds 1 and 2 until ConfigureAppearance runs.
        /// </summary>
        private readonly int[] cannonStyles = new[] { 1, 2 };
        /// <summary>
        /// Four writable textures, one per terrain layer, built by EnsureTextures. While this is
        /// null, Render calls ResetTerrain to create and fill them.
        /// </summary>
        private Texture2D[] runtimeTerrain;
        /// <summary>
        /// Last surface Revision copied into each runtime texture. Entries are set to -1 whenever
        /// the map or the terrain is reset.
        /// </summary>
        private readonly int[] drawnRevision = { -1, -1, -1, -1 };
        /// <summary>
        /// Eased framing state, used to move the world only when there is no cameraControl. A
        /// centre of 600 and zoom 1 is the neutral framing: ResetTerrain restores it and
        /// fixedFraming forces it.
        /// </summary>
        private float cameraX = 600, zoom = 1;
        /// <summary>
        /// Prefab sizes of the projectile views and positions of the cannons, taken at the first
        /// Render, before any scale or recoil is applied to them.
        /// </summary>
        private Vector2[] projectileSizes, cannonPositions;
        /// <summary>
        /// game.terrainRevision seen at the last upload pass. -1 makes Render walk the layers again
        /// on its next call.
        /// </summary>
        private int revision = -1;
        /// <summary>
        /// Index whose background art is applied. -1 before any map is shown, which CurrentMap
        /// clamps to map 0.
        /// </summary>
        private int displayedMap = -1;

        /// <summary>
        /// Without a catalog this is null, and ResetTerrain then falls back to the prefab's
        /// originalTerrain textures.
        /// </summary>
        public DuelMapDefinition CurrentMap => maps ? maps.Get(Mathf.Max(0, displayedMap)) : null;

        public void ConfigureMap(DuelSimulation simulation, int index)
        {
            // With no map catalog only index 0 is accepted, and the simulation is left as it is;
            // any other index throws.
            if (!maps) { if (index != 0) { throw new System.InvalidOperationException("Carte indisponible."); } return; }
            simulation.ConfigureMap(maps, index);
            SetMapVisuals(index);
        }

        private void SetMapVisuals(int index)
        {
            // Render calls this every frame, so an unchanged index has to return here or it would
            // invalidate the terrain on every frame.
            if (!maps || displayedMap == index) return;
            DuelMapDefinition map = maps.Get(index);
            displayedMap = index;
            // Clearing both the global and the per-layer revisions makes the next Render re-copy
            // every layer for the new map.
            revision = -1;
            for (int i = 0; i < drawnRevision.Length; i++) drawnRevision[i] = -1;
            if (mapBackgrounds != null)
                foreach (RawImage target in mapBackgrounds)
                    if (target) target.texture = map.background;
            if (commandSoil) commandSoil.texture = map.ground;
        }

        public void ConfigureAppearance(DuelSimulation game, DuelProfile profile) =>
            ConfigureAppearance(game, profile, null);
        /// <summary>
        /// For sides 0 and 1, writes the castle surface, cannon origin, reach and cannon style into
        /// the simulation, then poses the cannon at 45 degrees. Side 1 takes colour and variant
        /// from the opponent profile when one is given. Otherwise it uses the player's variant and
        /// the colour returned by DuelCastleSkins.OpponentColour. A classicCannon flag on the
        /// side's source profile forces style 0 instead of the colour's own cannon.
        /// </summary>
        public void ConfigureAppearance(DuelSimulation game, DuelProfile profile, DuelProfile opponent)
        {
            if (!castleSkins) return;
            int selected = Mathf.Clamp(profile.castleColour, 0, 3);
            int castleVariant = Mathf.Clamp(profile.castleVariant, 0, 3);
            for (int side = 0; side < 2; side++)
            {
                DuelProfile source = side == 1 && opponent != null ? opponent : profile;
                int colour = side == 0 ? selected : opponent != null ? Mathf.Clamp(opponent.castleColour, 0, 3) : DuelCastleSkins.OpponentColour(selected);
                int variant = side == 1 && opponent != null ? Mathf.Clamp(opponent.castleVariant, 0, 3) : castleVariant;
                int style = source.classicCannon ? 0 : castleSkins.colours[colour].cannon;
                // The side index doubles as the layer index, so the castles occupy surfaces 0 and
                // 1 of the four layers Render uploads.
                game.surfaces[side] = new DuelSurface(castleSkins.CastlePixels(side, colour, variant), DuelSimulation.Width, DuelSimulation.Height);
                game.cannonOrigins[side] = castleSkins.Mount(side, colour, variant, style);
                game.cannonReach[side] = castleSkins.cannons[style].Reach;
                cannonStyles[side] = style;
                SetCannon(
                    cannons[side], cannonMuzzles[side], castleSkins.cannons[style], side,
                    game.CannonPivot(side), 45f);
            }
            // Bumping the game's revision and clearing the local one makes the next Render notice
            // the replaced castle surfaces.
            game.terrainRevision++;
            revision = -1;
        }

        /// <summary>
        /// Sizes and pivots the cannon image from the skin's pixel data and mirrors it horizontally
        /// for side 1. Rotation is the requested angle minus the art's own angle, negated for side
        /// 1. For example, side 1 with angle 45 and ArtAngle 10 gives x scale -1 and z rotation
        /// -35.
        /// </summary>
        public static void SetCannon(RectTransform rect, RectTransform muzzle, DuelCannonSkin skin, int side, Vector2 origin, float angle)
        {
            Image image = rect.GetComponent<Image>();
            image.sprite = skin.sprite;
            image.type = Image.Type.Simple;
            image.color = Color.white;
            image.preserveAspect = false;
            image.raycastTarget = false;
            rect.sizeDelta = new Vector2(skin.worldWidth, skin.sprite.rect.height * skin.Scale);
            // Pixel y is counted from the top, while the UI pivot counts from the bottom. A sprite
            // 100 px tall with pivotPixels.y 20 gives pivot.y 0.8.
            rect.pivot = new Vector2(skin.pivotPixels.x / skin.sprite.rect.width, 1f - skin.pivotPixels.y / skin.sprite.rect.height);
            rect.localScale = new Vector3(side == 0 ? 1 : -1, 1, 1);
            Position(rect, origin);
            rect.localEulerAngles = new Vector3(0, 0, (side == 0 ? 1 : -1) * (angle - skin.ArtAngle));
            if (muzzle)
            {
                muzzle.anchorMin = muzzle.anchorMax = rect.pivot;
                // Muzzle offset from the pivot in world units, with y negated for the same
                // top-down pixel convention. Pivot (10,20), muzzle (90,15) and Scale 0.5 give (40,
                // 2.5).
                muzzle.anchoredPosition = new Vector2(skin.muzzlePixels.x - skin.pivotPixels.x, skin.pivotPixels.y - skin.muzzlePixels.y) * skin.Scale;
            }
        }

        /// <summary>
        /// Creates the textures once, sized like originalTerrain. Their pixels are filled later by
        /// ResetTerrain or Render.
        /// </summary>
        private void EnsureTextures()
        {
            if (runtimeTerrain != null) return;
            runtimeTerrain = new Texture2D[4];
            for (int i = 0; i < 4; i++)
            {
                Texture2D source = originalTerrain[i];
                // RGBA32 with no mip chain, so the SetPixels32 copies in this class can be pushed
                // with Apply(false).
                runtimeTerrain[i] = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false) { name = source.name + " (destructible)", filterMode = FilterMode.Bilinear };
                terrain[i].texture = runtimeTerrain[i];
            }
        }

        /// <summary>
        /// Restores every layer to its map or prefab art, recentres the local camera state and
        /// resets the camera and shot-effect components.
        /// </summary>
        public void ResetTerrain()
        {
            EnsureTextures();
            revision = -1;
            cameraX = 600; zoom = 1;
            if (cameraControl) cameraControl.ResetView();
            if (shotEffects) shotEffects.ResetEffects();
            for (int i = 0; i < 4; i++)
            {
                DuelMapDefinition map = CurrentMap;
                // With a map, layers 2 and 3 take the map's obstacles and ground. Layers 0 and 1,
                // and every layer when there is no map, take originalTerrain. SetPixels32 copies
                // the whole array, so the source must match the texture, which was sized from
                // originalTerrain[i].
                Texture2D source = map != null && i == 2 ? map.obstacles : map != null && i == 3 ? map.ground : originalTerrain[i];
                runtimeTerrain[i].SetPixels32(source.GetPixels32());
                runtimeTerrain[i].Apply(false);
                drawnRevision[i] = -1;
            }
        }

        private static void Position(RectTransform rect, Vector2 point) =>
            rect.anchoredPosition = new Vector2(point.x, -point.y);

        public void Render(DuelSimulation game, float dt, DuelPointerAim pointer)
        {
            SetMapVisuals(game.MapIndex);
            // The first Render without a prior ResetTerrain creates and fills the textures itself.
            if (runtimeTerrain == null) ResetTerrain();
            if (shotEffects) shotEffects.Render(game, dt);

            // Two-level check: an unchanged game revision skips all layers, and otherwise only
            // surfaces whose own Revision moved are copied. A hit that changed only layer 3
            // re-uploads layer 3 alone.
            if (revision != game.terrainRevision)
            {
                for (int layer = 0; layer < 4; layer++)
                {
                    DuelSurface surface = game.surfaces[layer];
                    // Every layer must carry a pixel mask; a layer without one throws.
                    if (!surface.HasPixelMask) throw new InvalidOperationException("Le terrain doit être configuré avec les textures du prefab.");
                    if (drawnRevision[layer] != surface.Revision)
                    {
                        runtimeTerrain[layer].SetPixels32(surface.pixels);
                        runtimeTerrain[layer].Apply(false);
                        drawnRevision[layer] = surface.Revision;
                    }
                }
                revision = game.terrainRevision;
            }

            // In flight the view is full and centred at 600. While aiming it zooms to 1.06 and
            // shifts toward the current player's side: 580 for player 0, 620 for player 1.
            float targetZoom = game.phase == DuelPhase.Flight ? 1.0f : 1.06f;
            float targetX = game.phase == DuelPhase.Flight ? 600 : (game.player == 0 ? 580 : 620);
            // t = 1 - e^(-3·dt) makes the easing independent of frame rate. At dt = 1/60, t ≈
            // 0.049 per frame, and two frames at 1/120 ease by the same total.
            float t = 1 - Mathf.Exp(-3 * dt);
            // While the pointer is aiming without fixed framing, zoom and cameraX keep their
            // current values.
            if (fixedFraming) { zoom = 1f; cameraX = 600f; }
            else if (!pointer.IsAiming)
            {
                zoom = Mathf.Lerp(zoom, targetZoom, t);
                cameraX = Mathf.Lerp(cameraX, targetX, t);
            }
            if (cameraControl) cameraControl.RenderView(game, dt);
            else
            {
                world.localScale = new Vector3(zoom, zoom, 1);
                // Scales around cameraX and maps it to screen x 600, lifting y by 530·(zoom-1).
                // With zoom 1.06 and cameraX 580 this gives (-14.8, 31.8).
                world.anchoredPosition = new Vector2(600 - cameraX * zoom, 530 * (zoom - 1));
            }

            // Prefab cannon positions, captured once before any recoil is added. They are used
            // only when there are no castle skins.
            if (cannonPositions == null) cannonPositions = Array.ConvertAll(cannons, cannon => cannon.anchoredPosition);
            for (int side = 0; side < 2; side++)
            {
                if (castleSkins)
                    SetCannon(
                        cannons[side], cannonMuzzles[side], castleSkins.cannons[cannonStyles[side]],
                        side, game.CannonPivot(side), game.aim[side].angle);
                else
                {
                    cannons[side].anchoredPosition = cannonPositions[side];
                    // Side 1 faces the other way, so its angle is mirrored as 180 - angle.
                    cannons[side].localEulerAngles = new Vector3(0, 0,
                        side == 0 ? game.aim[side].angle : 180 - game.aim[side].angle);
                }
                if (shotEffects)
                    cannons[side].anchoredPosition += shotEffects.RecoilOffset(side);
            }

            // In multiplayer only the player whose turn it is sees the prediction.
            bool predictionOwner = !pointer.controller.IsMultiplayer || game.player == pointer.controller.LocalPlayer;
            // The prediction needs the Aim phase and at least one charge of the selected missile.
            // During a drag it also needs a valid aim.
            bool showPrediction = game.phase == DuelPhase.Aim &&
                predictionOwner && game.charges[game.player, game.aim[game.player].missile] > 0 &&
                (!pointer.IsAiming || pointer.HasValidAim);
            Vector2 start = game.CannonPivot(game.player);
            bool showAim = pointer.IsAiming && pointer.HasValidAim;
            aimLine.gameObject.SetActive(showAim);
            aimTarget.gameObject.SetActive(showAim);
            if (showAim)
            {
                Vector2 delta = pointer.AimPoint - start;
                Position(aimLine, start);
                aimLine.sizeDelta = new Vector2(delta.magnitude, 2);
                // y is negated because UI y points up while simulation y points down.
                aimLine.localEulerAngles = new Vector3(0, 0, Mathf.Atan2(-delta.y, delta.x) * Mathf.Rad2Deg);
                Position(aimTarget, pointer.AimPoint);
            }
            Vector2 velocity = DuelSimulation.InitialVelocity(game.player, game.aim[game.player].angle, game.aim[game.player].power);
            for (int i = 0; i < aimDots.Length; i++)
            {
                aimDots[i].gameObject.SetActive(showPrediction);
                float time = (i + 1) * 0.1f;
                // Dots are spaced 0.1 s apart along p = muzzle + v·t + (2·wind, 130)·t². Dot 4 has
                // t = 0.5, so gravity moves it 32.5 down.
                Position(aimDots[i], game.Muzzle(game.player, game.aim[game.player].angle) + velocity * time + new Vector2(game.wind * 2f, 130) * (time * time));
            }
            // Spreads the trail over the available dots. With 50 points and 20 dots, step is 3,
            // and sources at or beyond 50 stay hidden. An empty trail gives step 1 with every dot
            // hidden.
            int step = Mathf.Max(1, Mathf.CeilToInt((float)game.trail.Count / trailDots.Length));
            for (int i = 0; i < trailDots.Length; i++)
            {
                int source = i * step;
                // Trail dots are shown only when shotEffects is absent.
                bool visible = !shotEffects && source < game.trail.Count;
                trailDots[i].gameObject.SetActive(visible);
                if (visible) Position(trailDots[i], game.trail[source]);
            }

            if (gateView)
            {
                gateView.gameObject.SetActive(game.gate.active && game.Active);
                // Anchored at the bottom centre of the gate bounds.
                Position(gateView, new Vector2(game.gate.bounds.center.x, game.gate.bounds.yMin));
                // Positive amounts get a plus sign, zero shows "0" and any negative amount shows
                // "−1". The beam colour below follows the same three cases.
                gateLabel.text = game.gate.amount > 0 ? "+" + game.gate.amount : game.gate.amount == 0 ? "0" : "−1";
                gateBeam.color = game.gate.amount < 0 ? new Color(1, .18f, .25f, .50f) :
                    game.gate.amount == 0 ? new Color(.7f, .75f, .8f, .45f) : new Color(.1f, .8f, 1, .48f);
            }

            // The single missile and explosion views are always hidden; the per-slot views below
            // are used instead.
            missile.gameObject.SetActive(false);
            explosion.gameObject.SetActive(false);
            // Prefab sizes captured once. game.projectiles and game.explosions are indexed by view
            // slot, so they need at least as many entries as the view arrays.
            if (projectileViews != null && projectileSizes == null) projectileSizes = Array.ConvertAll(projectileViews, view => view.sizeDelta);
            if (projectileViews != null) for (int i = 0; i < projectileViews.Length; i++)
            {
                // Choisit l'image munition actif
                DuelProjectile projectile = game.projectiles[i];
                RectTransform view = projectileViews[i];
                view.gameObject.SetActive(projectile.active);
                if (!projectile.active) continue;
                // Resetting to the base size each frame keeps visualScale from compounding.
                view.sizeDelta = projectileSizes[i];
                if (missileCatalog)
                {
                    MissileDefinition definition = missileCatalog.missiles[projectile.missile];
                    SetProjectileVisual(view, definition, projectile.velocity);
                    Image image = view.GetComponent<Image>();
                    // Fragments switch to the secondary artwork when it exists, and a projectile
                    // inside its ghost window is drawn at 35% alpha.
                    if (projectile.fragment && definition.secondaryArtwork) image.sprite = definition.secondaryArtwork;
                    if (projectile.ghostUsed && projectile.age < projectile.ghostUntil) image.color = new Color(1,1,1,.35f);
                }
                // Scales after SetProjectileVisual sets the base size; without a catalog or
                // artwork the base is the prefab's size.
                view.sizeDelta *= projectile.visualScale;
                Position(view, projectile.position);
                // Turns the image to point along the velocity.
                view.localEulerAngles = new Vector3(0, 0, Mathf.Atan2(-projectile.velocity.y, projectile.velocity.x) * Mathf.Rad2Deg);
            }
            if (explosionViews != null) for (int i = 0; i < explosionViews.Length; i++)
            {
                // Change l'effet visuel de l'explosion selon le missile employé
                DuelExplosion shot = game.explosions[i];
                RectTransform view = explosionViews[i];
                // A bounds-checked catalog lookup: only Grapple missiles use the special look.
                bool special = missileCatalog && shot.missile >= 0 && shot.missile < missileCatalog.missiles.Length &&
                    missileCatalog.missiles[shot.missile].mechanism == MissileMechanism.Grapple;
                // When shotEffects is present, only the Grapple explosions are drawn by these
                // views.
                view.gameObject.SetActive(shot.active && (!shotEffects || special));
                if (shot.active)
                {
                    Image image = view.GetComponent<Image>();
                    image.sprite = special ? missileCatalog.missiles[shot.missile].secondaryArtwork : explosionImage.sprite;
                    Position(view, shot.point);
                    // Normal blasts grow as 20 + 140·age, reaching 90 at age 0.5; Grapple ones
                    // grow as 35 + 15·age and spin 360° per unit of age. Alpha 1 - age fades every
                    // blast out by age 1.
                    view.sizeDelta = Vector2.one * (special ? 35 + shot.age * 15 : 20 + shot.age * 140);
                    image.color = new Color(1, 1, 1, Mathf.Clamp01(1 - shot.age));
                    view.localEulerAngles = new Vector3(0, 0, special ? shot.age * 360 : 0);
                }
            }
        }

        /// <summary>
        /// Leaves the view untouched when the definition has no artwork. Width is at least 1 and
        /// height follows the art's aspect: width 40 on 64×32 art gives 20.
        /// </summary>
        public static void SetProjectileVisual(RectTransform view, MissileDefinition definition, Vector2 velocity)
        {
            if (!definition.artwork) return;
            Image image = view.GetComponent<Image>();
            image.sprite = definition.artwork;
            image.overrideSprite = null;
            image.type = Image.Type.Simple;
            image.color = Color.white;
            image.preserveAspect = true;
            image.raycastTarget = false;
            float width = Mathf.Max(1f, definition.projectileWidth);
            view.sizeDelta = new Vector2(width, width * definition.artwork.rect.height / definition.artwork.rect.width);
            // With the right-edge pivot and the rotation toward velocity, the drawn position is
            // the leading edge. Flipping y for leftward motion keeps the art upright after the
            // turn of about 180°.
            view.pivot = new Vector2(1f, .5f);
            view.localScale = new Vector3(1f, velocity.x < 0 ? -1f : 1f, 1f);
        }

        /// <summary>
        /// Destroys only the runtime textures this class created.
        /// </summary>
        private void OnDestroy()
        {
            if (runtimeTerrain == null) return;
            foreach (Texture2D texture in runtimeTerrain) if (texture) Destroy(texture);
        }
    }
}
