/*
 * Shows the battle arena inside a UI viewport using a zoom factor and a world-space Center. It
 * turns touch, wheel, button and minimap input into panning, pinch zoom, castle framing or cannon
 * aiming. RenderView reframes on a phase or player change and eases toward the first active
 * projectile while following. It then calls ApplyTransform, which clamps Center and positions the
 * arena world, and refreshes the minimap. The fingers dictionary tracks pressed pointers: a first
 * finger aims or pans, and a second finger switches to pinch and cancels aiming until all fingers
 * lift. The manual flag marks user-driven moves and blocks projectile following.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    public sealed class DuelBattleCamera : MonoBehaviour
    {
        public DuelGameController game;
        public DuelArenaView arena;
        public DuelPointerAim aim;
        public RectTransform viewport;
        public RectTransform miniMap;
        public RectTransform miniFrame;
        public RawImage[] miniTerrain;
        public RectTransform[] miniProjectiles;
        public Button zoomIn;
        public Button zoomOut;
        public Button wide;
        public Button playerCastle;
        public Button enemyCastle;
        public Text viewTitle;
        public float maximumZoom = 4;
        /// <summary>
        /// ZoomStep and ZoomAt clamp this to [1, maximumZoom]; 1 shows the arena at BaseScale.
        /// </summary>
        public float Zoom { get; private set; } = 1;
        /// <summary>
        /// Arena point shown at the viewport centre, in simulation units with y growing downward,
        /// as the sign flips in ApplyTransform and WantsAim show.
        /// </summary>
        public Vector2 Center { get; private set; }
        /// <summary>
        /// Maps each pressed pointer id to its last screen position.
        /// </summary>
        readonly Dictionary<int, Vector2> fingers = new Dictionary<int, Vector2>();
        int firstId;
        /// <summary>
        /// Set once a second finger touches and kept until all fingers lift, so the remaining
        /// finger neither pans nor aims.
        /// </summary>
        bool multiGesture;
        /// <summary>
        /// Set by any user-driven move and blocks following. RenderView clears it on entering
        /// flight or when it auto-frames the local aim turn.
        /// </summary>
        bool manual;
        public bool IsNavigating { get { return fingers.Count > 0 && !aim.IsAiming; } }
        public bool Following { get; private set; }
        DuelPhase previousPhase;
        int previousPlayer = -1;
        Vector2 lastViewport;
        /// <summary>
        /// Pixels per simulation unit at zoom 1, where the arena width fills the viewport.
        /// </summary>
        float BaseScale { get { return viewport.rect.width / DuelSimulation.Width; } }
        float Scale { get { return BaseScale * Zoom; } }
        bool Available { get { return game && game.Simulation != null && game.battlePanel.activeInHierarchy && !game.mobileUI.OverlayOpen; } }

        void Awake()
        {
            zoomIn.onClick.AddListener(() => ZoomStep(1.35f));
            zoomOut.onClick.AddListener(() => ZoomStep(1 / 1.35f));
            wide.onClick.AddListener(ShowWide);
            playerCastle.onClick.AddListener(() => FocusCastle(0));
            enemyCastle.onClick.AddListener(() => FocusCastle(1));
            ResetView();
        }

        /// <summary>
        /// Gives the Center y that puts GroundRow 32% of the viewport height below the middle, that
        /// is 82% down from the top, at any zoom.
        /// </summary>
        float GroundCenter(float zoom) { return DuelSimulation.GroundRow - viewport.rect.height * 0.32f / (BaseScale * zoom); }

        public void ResetView()
        {
            CancelGesture();
            Zoom = 1;
            Center = new Vector2(600, GroundCenter(1));
            manual = false;
            Following = false;
            // Menu and -1 make the next RenderView detect a phase and player change and apply its
            // automatic framing.
            previousPhase = DuelPhase.Menu;
            previousPlayer = -1;
            ApplyTransform();
        }

        public void ShowWide()
        {
            aim.CancelAim();
            CancelGesture();
            Zoom = 1;
            Center = new Vector2(600, GroundCenter(1));
            manual = true;
            Following = false;
            ApplyTransform();
        }

        public void FocusCastle(int owner)
        {
            aim.CancelAim();
            CancelGesture();
            Zoom = 2.4f;
            Center = new Vector2(owner == 0 ? 250 : 950, GroundCenter(Zoom));
            manual = true;
            Following = false;
            ApplyTransform();
        }

        public void ZoomStep(float factor)
        {
            if (!Available) return;
            aim.CancelAim();
            CancelGesture();
            manual = true;
            Following = false;
            // Buttons step by a factor of 1.35. From 1 the levels are 1.35, 1.82, 2.46, 3.32 and
            // then 4, after clamping with the default maximum.
            Zoom = Mathf.Clamp(Zoom * factor, 1, maximumZoom);
            Center = new Vector2(Center.x, GroundCenter(Zoom));
            ApplyTransform();
        }

        public void RenderView(DuelSimulation simulation, float dt)
        {
            // A resized viewport invalidates the tracked finger positions and the ground framing.
            if (lastViewport != viewport.rect.size)
            {
                lastViewport = viewport.rect.size;
                CancelGesture();
                if (!Following) Center = new Vector2(Center.x, GroundCenter(Zoom));
            }
            if (simulation.phase != previousPhase || simulation.player != previousPlayer)
            {
                // On the local player's aim turn, frames that player's side at 2.4× unless a
                // finger is down or aiming is already under way.
                if (simulation.phase == DuelPhase.Aim && simulation.player == game.LocalPlayer && !aim.IsAiming && fingers.Count == 0)
                {
                    Zoom = 2.4f;
                    Center = new Vector2(game.LocalPlayer == 0 ? 250 : 950, GroundCenter(Zoom));
                    manual = false;
                }
                if (simulation.phase == DuelPhase.Flight)
                {
                    manual = false;
                    // Following starts only when zoomed beyond 1.05.
                    Following = Zoom > 1.05f;
                }
                else Following = false;
                previousPhase = simulation.phase;
                previousPlayer = simulation.player;
            }
            if (Following && !manual && fingers.Count == 0 && !aim.IsAiming)
            {
                foreach (DuelProjectile projectile in simulation.projectiles)
                {
                    if (!projectile.active) continue;
                    // Exponential easing that does not depend on frame rate: at dt 0.016 the
                    // centre covers about 7.7% of the remaining distance. Only the first active
                    // projectile is followed.
                    Center = Vector2.Lerp(Center, projectile.position, 1 - Mathf.Exp(-5 * Mathf.Max(0, dt)));
                    break;
                }
            }
            ApplyTransform();
            RefreshMiniMap(simulation);
        }

        void ApplyTransform()
        {
            if (!viewport || !arena) return;
            // 600/Zoom serves as the visible half-width (600 at 1×, 150 at 4×), and Center.x is
            // kept that far from both arena ends. Center.y is held in a fixed band from -350 to
            // 580.
            float half = 600 / Mathf.Max(1, Zoom);
            Center = new Vector2(Mathf.Clamp(Center.x, half, DuelSimulation.Width - half), Mathf.Clamp(Center.y, -350, 580));
            arena.world.localScale = Vector3.one * Scale;
            // Shifts the world so that Center lands at the viewport middle. The y term is added
            // because world y grows downward while UI y grows upward.
            arena.world.anchoredPosition = new Vector2(viewport.rect.width * 0.5f - Center.x * Scale, -viewport.rect.height * 0.5f + Center.y * Scale);
            if (viewTitle) viewTitle.text = Zoom < 1.05f ? "VUE LARGE" : Following && !manual ? "SUIVI DU MISSILE" : "VUE DU CHÂTEAU";
            if (zoomIn) zoomIn.interactable = Zoom < maximumZoom - 0.01f;
            if (zoomOut) zoomOut.interactable = Zoom > 1.01f;
        }

        void RefreshMiniMap(DuelSimulation simulation)
        {
            if (!miniMap) return;
            for (int i = 0; i < miniTerrain.Length; i++) miniTerrain[i].texture = arena.terrain[i].texture;
            float horizontalScale = miniMap.rect.width / DuelSimulation.Width;
            DuelMapDefinition map = arena.CurrentMap;
            float top = map != null ? map.miniTop : 200;
            // The vertical scale maps the map's miniTop..miniBottom band onto the minimap height.
            // Without a valid band it falls back to the horizontal scale, with top at 200.
            float verticalScale = map != null && map.miniBottom > top ? miniMap.rect.height / (map.miniBottom - top) : horizontalScale;
            foreach (RawImage raw in miniTerrain)
            {
                raw.rectTransform.sizeDelta = new Vector2(DuelSimulation.Width * horizontalScale, DuelSimulation.Height * verticalScale);
                raw.rectTransform.anchoredPosition = new Vector2(0, top * verticalScale);
            }
            RectTransform rect = miniMap.Find("Paysage") as RectTransform;
            if (rect) { rect.sizeDelta = new Vector2(DuelSimulation.Width * horizontalScale, DuelSimulation.Height * verticalScale); rect.anchoredPosition = new Vector2(0, top * verticalScale); }
            float width = DuelSimulation.Width / Zoom * horizontalScale;
            // The frame marks the visible span: its left edge is at Center.x − 600/Zoom and its
            // width is Width/Zoom, both converted to minimap pixels.
            miniFrame.anchoredPosition = new Vector2((Center.x - 600 / Zoom) * horizontalScale, 0);
            miniFrame.sizeDelta = new Vector2(width, miniMap.rect.height);
            for (int i = 0; i < miniProjectiles.Length; i++)
            {
                // Marker i mirrors simulation.projectiles[i], so the projectile list needs at
                // least as many entries as there are markers. Marker y is clamped to stay 3 px
                // inside the minimap.
                DuelProjectile p = simulation.projectiles[i];
                miniProjectiles[i].gameObject.SetActive(p.active);
                miniProjectiles[i].anchoredPosition = new Vector2(p.position.x * horizontalScale, -Mathf.Clamp((p.position.y - top) * verticalScale, 3, miniMap.rect.height - 3));
            }
        }

        bool WantsAim(Vector2 point, Camera camera)
        {
            if (!game.CanPlayerAim) return false;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(arena.world, point, camera, out local)) return false;
            // Offset from the local cannon pivot in simulation units, mirrored for player 1 so one
            // box serves both sides. The box spans x from -210 to 65 and y from -65 to 220, with y
            // growing downward.
            Vector2 relative = new Vector2(local.x, -local.y) - game.Simulation.CannonPivot(game.LocalPlayer);
            if (game.LocalPlayer == 1) relative.x = -relative.x;
            return relative.x >= -210 && relative.x <= 65 && relative.y >= -65 && relative.y <= 220;
        }

        public void PointerDown(PointerEventData data)
        {
            // Only the left button counts, and a pointer that is already tracked is ignored.
            if (data.button != PointerEventData.InputButton.Left || !Available || fingers.ContainsKey(data.pointerId)) return;
            fingers[data.pointerId] = data.position;
            if (fingers.Count == 1)
            {
                firstId = data.pointerId;
                multiGesture = false;
                // A first touch inside the cannon box starts aiming; a touch anywhere else pans
                // and stops following.
                if (WantsAim(data.position, data.pressEventCamera)) aim.BeginAim(data);
                else { manual = true; Following = false; }
            }
            else
            {
                multiGesture = true;
                aim.CancelAim();
                manual = true;
                Following = false;
            }
        }

        public void PointerDrag(PointerEventData data)
        {
            if (!fingers.ContainsKey(data.pointerId)) return;
            if (!Available) { CancelGesture(); return; }
            if (fingers.Count >= 2)
            {
                Vector2 oldA = default, oldB = default;
                int count = 0;
                // The pinch uses the first two fingers in enumeration order, read once before and
                // once after storing the moved pointer's new position.
                foreach (Vector2 value in fingers.Values) { if (count++ == 0) oldA = value; else { oldB = value; break; } }
                fingers[data.pointerId] = data.position;
                Vector2 newA = default, newB = default;
                count = 0;
                foreach (Vector2 value in fingers.Values) { if (count++ == 0) newA = value; else { newB = value; break; } }
                Vector2 oldCenter = (oldA + oldB) * 0.5f, newCenter = (newA + newB) * 0.5f;
                float oldDistance = Vector2.Distance(oldA, oldB);
                // The zoom scales by the distance ratio, so fingers spreading from 100 to 150 px
                // turn 2× into 3×. Below 1 px apart the zoom is kept, which avoids dividing by
                // nearly zero. ZoomAt also pans so the old midpoint follows the new one.
                ZoomAt(oldDistance > 1 ? Zoom * Vector2.Distance(newA, newB) / oldDistance : Zoom, oldCenter, newCenter, data.pressEventCamera);
            }
            else
            {
                Vector2 old = fingers[data.pointerId];
                fingers[data.pointerId] = data.position;
                // After a pinch, the remaining finger is ignored until every finger lifts.
                if (multiGesture) return;
                if (aim.IsAiming) aim.DragAim(data);
                else ZoomAt(Zoom, old, data.position, data.pressEventCamera);
            }
        }

        void ZoomAt(float value, Vector2 before, Vector2 after, Camera camera)
        {
            Vector2 oldLocal, newLocal;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, before, camera, out oldLocal);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, after, camera, out newLocal);
            // The world point under `before` is computed with the old Scale, before Zoom changes.
            // Center is then solved with the new Scale so that this point sits under `after`.
            // Equal zoom gives a pure pan, and equal points give a zoom about that point.
            Vector2 target = new Vector2(oldLocal.x - viewport.rect.width * 0.5f, -oldLocal.y - viewport.rect.height * 0.5f) / Scale;
            Vector2 anchor = Center + target;
            Zoom = Mathf.Clamp(value, 1, maximumZoom);
            Center = anchor - new Vector2(newLocal.x - viewport.rect.width * 0.5f, -newLocal.y - viewport.rect.height * 0.5f) / Scale;
            ApplyTransform();
        }

        public void PointerUp(PointerEventData data)
        {
            if (!fingers.ContainsKey(data.pointerId)) return;
            // Fires only for a single-finger aim released by the finger that began it, with no
            // pinch in between. Every other release cancels the aim.
            bool release = !multiGesture && fingers.Count == 1 && data.pointerId == firstId && aim.IsAiming && Available;
            fingers.Remove(data.pointerId);
            if (release) aim.ReleaseAim(data);
            else aim.CancelAim();
            if (fingers.Count == 0) multiGesture = false;
        }

        public void Scroll(PointerEventData data)
        {
            if (!Available || fingers.Count > 0) return;
            aim.CancelAim();
            manual = true;
            Following = false;
            // Each wheel notch multiplies the zoom by 1.16 (a notch of −1 divides by 1.16),
            // anchored at the cursor.
            ZoomAt(Zoom * Mathf.Pow(1.16f, data.scrollDelta.y), data.position, data.position, data.enterEventCamera);
        }

        public void MoveFromMiniMap(Vector2 normalized)
        {
            if (!Available) return;
            aim.CancelAim();
            CancelGesture();
            manual = true;
            Following = false;
            // normalized.x 0.5 targets the arena middle, and ApplyTransform then clamps the result
            // to the allowed range.
            Center = new Vector2(Mathf.Clamp01(normalized.x) * DuelSimulation.Width, GroundCenter(Zoom));
            ApplyTransform();
        }

        public void CancelGesture()
        {
            fingers.Clear();
            multiGesture = false;
            if (aim) aim.CancelAim();
        }

        /// <summary>
        /// Drops tracked fingers so that a disabled camera cannot resume a stale gesture.
        /// </summary>
        void OnDisable() { CancelGesture(); }
    }
}
