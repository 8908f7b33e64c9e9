/*
 * Turns left-button presses and drags on this minimap rectangle into camera moves, passing only
 * the pointer's horizontal position, scaled by the rect width, to MoveFromMiniMap.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace DuelDesChateaux
{
    public sealed class DuelMiniMapInput:MonoBehaviour,IPointerDownHandler,IDragHandler
    {
        public DuelBattleCamera cameraControl;
        public void OnPointerDown(PointerEventData data){Move(data);}
        public void OnDrag(PointerEventData data){Move(data);}
        void Move(PointerEventData data)
        {
            RectTransform target=(RectTransform)transform;Vector2 local;
            // The local point is measured from the rect's pivot, so with a centred pivot a value
            // of 50 on a 200-wide rect gives 0.25.
            if(data.button==PointerEventData.InputButton.Left&&RectTransformUtility.ScreenPointToLocalPointInRectangle(target,data.position,data.pressEventCamera,out local))
                cameraControl.MoveFromMiniMap(new Vector2(local.x/target.rect.width,0));
        }
    }
}
