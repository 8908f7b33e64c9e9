// Stand-in for the Unity engine that renders nothing: UnityEvent, the event system, raycasts and pointer dispatch.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        /// <summary>Listeners in the order added; an exception goes to the caller, as in Unity.</summary>
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler { void OnScroll(PointerEventData eventData); }
    public interface ICancelHandler { void OnCancel(BaseEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped in this stub; Unity's BaseEventData keeps it and
        /// uses it for currentInputModule and selectedObject.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool eligibleForClick { get; set; }
        /// <summary>
        /// Both cameras are always null in this stub. Unity gives the event camera of the raycast
        /// that pressed or entered, which is null only for a screen-space overlay canvas.
        /// </summary>
        public Camera pressEventCamera => null;
        public Camera enterEventCamera => null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        GameObject selected;
        internal override void Added() { if (!current) current = this; }
        /// <summary>
        /// This stub only stores the object. Unity also sends OnDeselect to the previous selection
        /// and OnSelect to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        /// <summary>
        /// Active, enabled raycast-target Graphics whose rect holds the position, none under a CanvasGroup
        /// that blocks no raycasts; topmost first (later sibling, deeper child). The list is cleared first.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var point = new Vector3(eventData.position.x, eventData.position.y, 0);
            foreach (GameObject go in StandInPlayer.AllObjects().Reverse())
            {
                if (!go.activeInHierarchy || !(go.GetComponent<Graphic>() is Graphic g) || !g.enabled || !g.raycastTarget) continue;
                Vector3 local = g.rectTransform.InverseTransformPoint(point);
                if (!g.rectTransform.rect.Contains(new Vector2(local.x, local.y)) || Blocked(go.transform, eventData.position)) continue;
                raycastResults.Add(new RaycastResult { gameObject = go });
            }
        }

        static bool Blocked(Transform t, Vector2 point)
        {
            // Every ancestor is checked here. Unity's Graphic.Raycast stops climbing at a
            // CanvasGroup that has ignoreParentGroups set, and it also consults the other raycast
            // filters on the way, such as Mask and an Image alpha threshold.
            for (; t != null; t = t.parent)
                foreach (Component c in t.gameObject.components)
                    if (c is CanvasGroup group && group.enabled && !group.blocksRaycasts ||
                        c is UI.RectMask2D mask && mask.enabled && !mask.IsRaycastLocationValid(point, null)) return true;
            return false;
        }
    }
}

namespace UnityEngine
{
    public static partial class StandInPlayer
    {
        sealed class Pointer
        {
            public PointerEventData data;
            public GameObject press, drag;
            public bool dragging;
        }
        static readonly Dictionary<int, Pointer> pointers = new Dictionary<int, Pointer>();

        static PointerEventData Event(Vector2 screen, int pointerId) => new PointerEventData(EventSystem.current)
        {
            pointerId = pointerId, position = screen, pressPosition = screen, eligibleForClick = true,
            button = pointerId == -2 ? PointerEventData.InputButton.Right : pointerId == -3 ? PointerEventData.InputButton.Middle : PointerEventData.InputButton.Left
        };

        static GameObject Hit(PointerEventData e)
        {
            if (!EventSystems.EventSystem.current) return null;
            var hits = new List<RaycastResult>();
            EventSystems.EventSystem.current.RaycastAll(e, hits);
            return hits.Count > 0 ? hits[0].gameObject : null;
        }

        static bool Handles<T>(Component c) => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled);

        /// <summary>The hit object or its nearest ancestor with an enabled T handler.</summary>
        static GameObject Handler<T>(GameObject hit)
        {
            for (Transform t = hit ? hit.transform : null; t != null; t = t.parent)
                if (t.gameObject.components.Any(Handles<T>)) return t.gameObject;
            return null;
        }

        static void Execute<T>(GameObject target, Action<T> call)
        {
            if (!target) return;
            foreach (Component c in target.components.ToArray())
            {
                if (!Handles<T>(c)) continue;
                try { call((T)(object)c); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Stand-in only: a press at a screen point (OnPointerDown on the hit object or its nearest handling ancestor).</summary>
        public static void PointerDown(Vector2 screen, int pointerId = -1)
        {
            var p = new Pointer { data = Event(screen, pointerId) };
            pointers[pointerId] = p;
            GameObject hit = Hit(p.data);
            if (!hit) return;
            p.press = Handler<IPointerDownHandler>(hit);
            Execute<IPointerDownHandler>(p.press, h => h.OnPointerDown(p.data));
            if (!p.press) p.press = Handler<IPointerClickHandler>(hit);
            p.drag = Handler<IDragHandler>(hit);
        }

        /// <summary>Stand-in only: a pressed pointer moves; the first move begins the drag, then each move drags.</summary>
        public static void PointerMove(Vector2 screen, int pointerId = -1)
        {
            if (!pointers.TryGetValue(pointerId, out Pointer p)) return;
            PointerEventData e = p.data;
            e.position = screen;
            if (!p.drag) return;
            if (!p.dragging)
            {
                Execute<IBeginDragHandler>(p.drag, h => h.OnBeginDrag(e));
                p.dragging = true;
            }
            if (p.press && p.press != p.drag)
            {
                Execute<IPointerUpHandler>(p.press, h => h.OnPointerUp(e));
                e.eligibleForClick = false;
                p.press = null;
            }
            Execute<IDragHandler>(p.drag, h => h.OnDrag(e));
        }

        /// <summary>Stand-in only: release; OnPointerUp, OnEndDrag, then a click when the press object is under the release and eligibleForClick.</summary>
        public static void PointerUp(Vector2 screen, int pointerId = -1)
        {
            if (!pointers.Remove(pointerId, out Pointer p)) return;
            PointerEventData e = p.data;
            e.position = screen;
            Execute<IPointerUpHandler>(p.press, h => h.OnPointerUp(e));
            if (p.dragging) Execute<IEndDragHandler>(p.drag, h => h.OnEndDrag(e));
            if (p.press && e.eligibleForClick && Handler<IPointerClickHandler>(Hit(e)) == p.press)
                Execute<IPointerClickHandler>(p.press, h => h.OnPointerClick(e));
        }

        /// <summary>Stand-in only: a wheel or pinch scroll at a screen point.</summary>
        public static void Scroll(Vector2 screen, Vector2 delta)
        {
            PointerEventData e = Event(screen, -1);
            e.scrollDelta = delta;
            Execute<IScrollHandler>(Handler<IScrollHandler>(Hit(e)), h => h.OnScroll(e));
        }
    }
}
