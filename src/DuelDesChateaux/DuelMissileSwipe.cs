/*
 * Lets the player step the arsenal detail view with previous/next buttons or a horizontal swipe,
 * and plays a short slide-and-fade on the artwork. Drags are tracked by pointer id and stop clicks
 * from firing. Animate starts a 0.16-second unscaled animation that LateUpdate advances and
 * ResetArtwork ends.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    public sealed class DuelMissileSwipe:MonoBehaviour,IBeginDragHandler,IDragHandler,IEndDragHandler
    {
        public DuelArsenalUI arsenal;public Button previous,next;public Text counter;
        public RectTransform artwork;public CanvasGroup artworkOpacity;
        int pointer;bool dragging,animating;Vector2 start,rest;float began,offset;
        void Start()
        {
            previous.onClick.AddListener(() => {arsenal.StepDetail(-1);});
            next.onClick.AddListener(() => {arsenal.StepDetail(1);});
        }
        public void OnBeginDrag(PointerEventData e)
        {
            if(dragging||e.button!=PointerEventData.InputButton.Left)return;
            pointer=e.pointerId;start=e.pressPosition;dragging=true;e.eligibleForClick=false;
        }
        public void OnDrag(PointerEventData e){if(dragging&&pointer==e.pointerId)e.eligibleForClick=false;}
        public void OnEndDrag(PointerEventData e)
        {
            if(!dragging||e.pointerId!=pointer)return;
            dragging=false;e.eligibleForClick=false;
            Vector2 delta=e.position-start;
            // The threshold is 13% of screen width, kept between 42 and 110 pixels; for example, a
            // 600-wide screen needs a 78-pixel swipe.
            float threshold=Mathf.Clamp(Screen.width*0.13f,42,110);
            // The horizontal travel must also exceed 1.35 times the vertical travel, and a
            // leftward swipe steps forward.
            if(Mathf.Abs(delta.x)>=threshold&&Mathf.Abs(delta.x)>Mathf.Abs(delta.y)*1.35f)
                arsenal.StepDetail(delta.x<0?1:-1);
        }
        public void Animate(int direction)
        {
            // Resetting first makes a restarted animation record the true resting position, not a
            // mid-slide one.
            ResetArtwork();rest=artwork.anchoredPosition;began=Time.unscaledTime;
            offset=direction>0?28:-28;animating=true;
        }
        void LateUpdate()
        {
            if(!animating)return;
            float t=Mathf.Clamp01((Time.unscaledTime-began)/.16f);
            // The offset decays as (1-t)², so at t=0.5 the artwork is 7 units from rest.
            artwork.anchoredPosition=rest+Vector2.right*(offset*(1-t)*(1-t));
            artworkOpacity.alpha=.55f+.45f*t;
            if(t>=1)ResetArtwork();
        }
        void ResetArtwork()
        {
            if(!animating)return;
            artwork.anchoredPosition=rest;artworkOpacity.alpha=1;animating=false;
        }
        /// <summary>
        /// Clears the drag and restores the artwork so that disabling mid-animation does not leave
        /// it displaced or faded.
        /// </summary>
        void OnDisable(){dragging=false;ResetArtwork();}
    }
}
