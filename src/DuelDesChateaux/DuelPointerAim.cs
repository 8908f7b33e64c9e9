using UnityEngine;
using UnityEngine.EventSystems;

namespace DuelDesChateaux
{
    /// <summary>
    /// The arena's touch handler, on its viewport graphic. The battle camera gets every touch and
    /// calls BeginAim, DragAim and ReleaseAim for one that starts on the local cannon; without a
    /// camera any press aims. As the guide says: pull behind and below the cannon, the missile
    /// leaves the opposite way, the farther the stronger; release fires, and a release back on
    /// the cannon or out of the arena cancels.
    /// </summary>
    public sealed class DuelPointerAim : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler, IScrollHandler
    {
        /// <summary>World pixels: the pull that gives full power, and the cannon's cancel zone.</summary>
        const float FullPull = 250f, OnCannon = 25f;
        public DuelGameController controller;

        public bool IsAiming { get; private set; }
        public bool HasValidAim { get; private set; }
        /// <summary>World coordinates, y down.</summary>
        public Vector2 AimPoint { get; private set; }
        DuelBattleCamera CameraControl { get { return controller.arena.cameraControl; } }

        public void OnPointerDown(PointerEventData data)
        {
            if (CameraControl) CameraControl.PointerDown(data);
            else if (data.button == PointerEventData.InputButton.Left && controller.CanPlayerAim) BeginAim(data);
        }

        public void OnDrag(PointerEventData data)
        {
            if (CameraControl) CameraControl.PointerDrag(data);
            else if (IsAiming) DragAim(data);
        }

        public void OnPointerUp(PointerEventData data)
        {
            if (CameraControl) CameraControl.PointerUp(data);
            else if (IsAiming) ReleaseAim(data);
        }

        public void OnScroll(PointerEventData data)
        {
            if (CameraControl) CameraControl.Scroll(data);
        }

        public void CancelAim()
        {
            IsAiming = HasValidAim = false;
        }

        public void BeginAim(PointerEventData data)
        {
            IsAiming = true;
            DragAim(data);
        }

        /// <summary>Sets the local seat's angle (5..85) and power (10..100) from the pull, while it is valid.</summary>
        public void DragAim(PointerEventData data)
        {
            Vector2 local, inArena;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(controller.arena.world, data.position, data.pressEventCamera, out local);
            RectTransform viewport = (RectTransform)transform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, data.position, data.pressEventCamera, out inArena);
            AimPoint = new Vector2(local.x, -local.y);
            int seat = controller.LocalPlayer;
            DuelSimulation game = controller.Simulation;
            Vector2 pull = AimPoint - game.CannonPivot(seat);
            // A point over the HUD may still map into the zoomed world: the arena's viewport must hold it too.
            HasValidAim = pull.magnitude >= OnCannon && viewport.rect.Contains(inArena) && AimPoint.x >= 0 && AimPoint.x < DuelSimulation.Width &&
                AimPoint.y >= 0 && AimPoint.y < DuelSimulation.Height;
            if (!HasValidAim) return;
            DuelAim aim = game.aim[seat];
            // Below the cannon is +y; behind it is −x for seat 0 and +x for seat 1, which fires leftwards.
            aim.angle = Mathf.Clamp(Mathf.Atan2(pull.y, seat == 0 ? -pull.x : pull.x) * Mathf.Rad2Deg, 5, 85);
            aim.power = Mathf.Clamp(pull.magnitude * 100f / FullPull, 10, 100);
            game.aim[seat] = aim;
        }

        public void ReleaseAim(PointerEventData data)
        {
            DragAim(data);
            bool fire = HasValidAim;
            CancelAim();
            if (fire) controller.Fire();
        }
    }
}
