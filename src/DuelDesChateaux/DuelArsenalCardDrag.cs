/*
 * Forwards drag events from one arsenal or deck card to the shared DuelArsenalGestures. A
 * collection card (deckSlot below 0) whose drag starts mostly vertical hands the whole gesture to
 * the enclosing ScrollRect instead. The choice made in OnBeginDrag holds until OnEndDrag clears
 * it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    /// <summary>Déclencheur pointeur d'une carte de l'armement ou du deck.</summary>
    public sealed class DuelArsenalCardDrag : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler, ICancelHandler
    {
        public DuelArsenalGestures gestures;
        public DuelUIItem card;
        public CanvasGroup opacity;
        public int deckSlot = -1;
        public int missileId = -1;
        public Image dropHighlight;
        private ScrollRect scrolling;

        /// <summary>
        /// Deck cards read the live deck entry, so the value follows swaps.
        /// </summary>
        public int Missile => deckSlot < 0 ? missileId : gestures.game.Profile.deck[deckSlot];

        public void OnBeginDrag(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            Vector2 travel = e.position - e.pressPosition;
            scrolling = deckSlot < 0 && Mathf.Abs(travel.y) > Mathf.Abs(travel.x) ?
                GetComponentInParent<ScrollRect>() : null;
            if (scrolling) { scrolling.OnBeginDrag(e); return; }
            // The gesture starts only when the card's primary control is interactable.
            if (card.primary.IsInteractable()) gestures.Begin(this, e);
        }

        public void OnDrag(PointerEventData e)
        {
            if (scrolling) { scrolling.OnDrag(e); return; }
            gestures.Drag(this, e);
        }
        public void OnEndDrag(PointerEventData e)
        {
            if (scrolling) { scrolling.OnEndDrag(e); scrolling = null; return; }
            gestures.End(this, e);
        }
        public void OnCancel(BaseEventData e) => gestures.Cancel();
        /// <summary>
        /// Cancels only when this card is the drag in progress, so disabling other cards leaves the
        /// drag alone.
        /// </summary>
        private void OnDisable()
        { if (gestures && gestures.Source == this) gestures.Cancel(); }
    }
}
