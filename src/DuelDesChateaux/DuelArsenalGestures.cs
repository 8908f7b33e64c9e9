/*
 * Runs one card drag at a time for the arsenal. Begin records the source card, pointer and missile
 * and shows a ghost. Drag moves the ghost and highlights a target only when dropping there would
 * change the deck. End re-checks the drop and calls EquipMissile. Finish restores the source and
 * target state and blocks card clicks through the next frame. LateUpdate, focus loss and OnDisable
 * cancel a drag once it is no longer allowed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    /// <summary>Unit drag/tap arbitration between the local and online arsenals.</summary>
    public sealed class DuelArsenalGestures : MonoBehaviour
    {
        public DuelGameController game;
        public DuelArsenalUI arsenal;
        public RectTransform ghost;
        public Image ghostArtwork;
        public Text ghostTitle, ghostLevel;
        public DuelArsenalCardDrag[] cards;
        private readonly List<RaycastResult> hits = new List<RaycastResult>();
        private int pointer, missile, sourceSlot, suppressClickFrame = -1;
        private bool collectionOnly;
        private float sourceAlpha;
        public DuelArsenalCardDrag Source { get; private set; }
        public DuelArsenalCardDrag Target { get; private set; }
        /// <summary>
        /// True during a drag and through the frame after Finish, so the release does not also act
        /// as a click.
        /// </summary>
        public bool BlockCardClick => Source || Time.frameCount <= suppressClickFrame;
        /// <summary>
        /// Drags are allowed only while the deck panel is visible, no overlay is open and any
        /// multiplayer session is neither in a match nor busy.
        /// </summary>
        private bool Available => game && game.deckPanel.activeInHierarchy && !game.mobileUI.OverlayOpen &&
            (!game.Multiplayer || (!game.Multiplayer.InMatch && !game.Multiplayer.Busy));

        public void Begin(DuelArsenalCardDrag source, PointerEventData e)
        {
            // A second drag, or a non-left button, is ignored while one drag is active.
            if (Source || !Available || e.button != PointerEventData.InputButton.Left) return;
            Source = source; pointer = e.pointerId; missile = source.Missile;
            sourceSlot = source.deckSlot; collectionOnly = arsenal.CollectionOnly;
            sourceAlpha = source.opacity.alpha;
            arsenal.PrepareDrag();
            source.opacity.alpha = .4f;
            ghostArtwork.sprite = game.missileIcons[missile];
            ghostTitle.text = game.catalog.missiles[missile].title;
            ghostLevel.text = "Niv. " + game.Profile.levels[missile];
            ghost.gameObject.SetActive(true);
            // Clearing eligibleForClick stops the release from firing a click on the card.
            e.eligibleForClick = false;
            Move(e); Hover(null);
            arsenal.collectionHint.text = sourceSlot >= 0 ? "Dépose sur une carte pour l’échanger." :
                "Dépose sur le missile à remplacer dans le deck.";
        }

        private bool Owns(DuelArsenalCardDrag source, PointerEventData e) =>
            Source == source && Source && pointer == e.pointerId;

        public void Drag(DuelArsenalCardDrag source, PointerEventData e)
        {
            if (!Owns(source, e)) return;
            e.eligibleForClick = false;
            Move(e); Hover(FindTarget(e));
        }

        private void Move(PointerEventData e)
        {
            RectTransform surface = (RectTransform)ghost.parent;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                surface, e.position, e.pressEventCamera, out Vector2 point))
            {
                // Raises the ghost by 40% of its height above the pointer, then clamps it so it
                // stays fully inside its parent.
                point.y += ghost.rect.height * .4f;
                point.x = Mathf.Clamp(point.x, surface.rect.xMin + ghost.rect.width * .5f, surface.rect.xMax - ghost.rect.width * .5f);
                point.y = Mathf.Clamp(point.y, surface.rect.yMin + ghost.rect.height * .5f, surface.rect.yMax - ghost.rect.height * .5f);
                ghost.localPosition = point;
            }
        }

        private DuelArsenalCardDrag FindTarget(PointerEventData e)
        {
            hits.Clear(); EventSystem.current.RaycastAll(e, hits);
            if (hits.Count == 0) return null;
            // Only the topmost hit counts. It must be a card of this gesture set with an
            // interactable primary control.
            DuelArsenalCardDrag target = hits[0].gameObject.GetComponentInParent<DuelArsenalCardDrag>();
            return target && target.gestures == this && target.card.primary.IsInteractable() ? target : null;
        }

        /// <summary>
        /// A drop on a deck slot puts the dragged missile there. A deck card dropped on a
        /// collection card puts that card's missile into the source slot. It fails if the source
        /// slot no longer holds the dragged missile, or if nothing would change. With deck [3,5],
        /// dragging slot 0 onto collection card 7 gives slot 0 and value 7, while dragging
        /// collection 5 onto slot 1 fails.
        /// </summary>
        private bool Operation(DuelArsenalCardDrag target, out int slot, out int value)
        {
            slot = value = -1;
            if (!Source || !target || target == Source) return false;
            if (sourceSlot >= 0 && game.Profile.deck[sourceSlot] != missile) return false;
            if (target.deckSlot >= 0) { slot = target.deckSlot; value = missile; }
            else if (sourceSlot >= 0) { slot = sourceSlot; value = target.missileId; }
            return slot >= 0 && value >= 0 && game.Profile.deck[slot] != value;
        }

        private void Hover(DuelArsenalCardDrag target)
        {
            if (Target && Target.dropHighlight) Target.dropHighlight.enabled = false;
            Target = Operation(target, out _, out _) ? target : null;
            if (Target && Target.dropHighlight) Target.dropHighlight.enabled = true;
        }

        public void End(DuelArsenalCardDrag source, PointerEventData e)
        {
            if (!Owns(source, e)) return;
            e.eligibleForClick = false;
            DuelArsenalCardDrag target = FindTarget(e);
            // Availability and the operation are checked again at release, because the profile or
            // panel may have changed during the drag.
            bool valid = Available && Operation(target, out _, out _);
            int slot = -1, value = -1;
            if (valid) Operation(target, out slot, out value);
            // Cleans up before equipping, and reopens the collection tab only for a drop that does
            // nothing.
            Finish(!valid);
            if (!valid) return;
            // Saves locally only when there is no online profile.
            bool online = game.Multiplayer && game.Multiplayer.OnlineProfile != null;
            if (game.EquipMissile(slot, value))
            {
                if (!online) game.Persist();
                game.mobileUI.RefreshMenu();
            }
        }

        public void Cancel() { if (Source) Finish(true); }

        private void Finish(bool restoreTab)
        {
            Hover(null);
            if (Source) Source.opacity.alpha = sourceAlpha;
            Source = null; ghost.gameObject.SetActive(false);
            // Blocking clicks through the next frame covers a click event that arrives after the
            // drag ends.
            suppressClickFrame = Time.frameCount + 1;
            // Reopens the collection view only when the drag started there and the panel is still
            // shown; otherwise it refreshes the arsenal.
            if (restoreTab && collectionOnly && game.deckPanel.activeInHierarchy)
                arsenal.SetCollection(true);
            else arsenal.Refresh();
        }

        private void LateUpdate()
        {
            if (Source && !Available) Cancel();
        }
        private void OnApplicationFocus(bool focus) { if (!focus) Cancel(); }
        private void OnDisable() { Cancel(); }
    }
}
