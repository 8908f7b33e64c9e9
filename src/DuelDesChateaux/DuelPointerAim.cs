using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DuelDesChateaux
{
    /// <summary>
    /// Drag-to-aim from the local cannon; releasing fires.
    /// </summary>
    public sealed class DuelPointerAim : MonoBehaviour
    {
        public DuelGameController controller;

        public bool IsAiming { get; private set; }
        public bool HasValidAim { get; private set; }
        /// <summary>World coordinates, y down.</summary>
        public Vector2 AimPoint { get; private set; }

        public void CancelAim()
        {
            IsAiming = HasValidAim = false;
        }

        public void BeginAim(PointerEventData data)
        {
            throw new NotImplementedException();
        }

        public void DragAim(PointerEventData data)
        {
            throw new NotImplementedException();
        }

        public void ReleaseAim(PointerEventData data)
        {
            throw new NotImplementedException();
        }
    }
}
