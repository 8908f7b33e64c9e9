// Stand-in for the Unity engine that renders nothing: textures, sprites and UI components as plain state.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum FilterMode { Bilinear = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Truncate }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>Pixels in rows from the bottom, as Unity stores them.</summary>
    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        /// <summary>
        /// The texture format and mipChain arguments are ignored here; Unity allocates the texture
        /// in that format, with or without mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width; this.height = height; name = "";
            pixels = new Color32[width * height];
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            pixels = (Color32[])colors.Clone();
        }
        /// <summary>
        /// Does nothing here, unlike Unity, which uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>
        /// The pivot and pixelsPerUnit arguments are dropped here; Unity keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, name = "" };
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    /// <summary>Collects the vertices and triangles a Graphic would draw.</summary>
    public class VertexHelper
    {
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<Color32> colors = new List<Color32>();
        readonly List<int> indices = new List<int>();
        public void Clear() { positions.Clear(); colors.Clear(); indices.Clear(); }
        /// <summary>
        /// The uv0 argument is dropped here; Unity's VertexHelper stores it with the vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { positions.Add(position); colors.Add(color); }
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }

    /// <summary>
    /// Plain state; its mesh is rebuilt through OnPopulateMesh at the end of a frame when it has just
    /// been enabled, its colour was set or its rect changed, as Unity's canvas does before drawing.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        Color tint = Color.white;
        bool dirty, shown;
        Rect drawn;
        VertexHelper mesh;
        public Color color { get => tint; set { tint = value; dirty = true; } }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        /// <summary>Default: one quad over the rect in the Graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            vh.Clear();
            vh.AddVert(new Vector2(r.xMin, r.yMin), color, Vector2.zero);
            vh.AddVert(new Vector2(r.xMin, r.yMax), color, Vector2.zero);
            vh.AddVert(new Vector2(r.xMax, r.yMax), color, Vector2.zero);
            vh.AddVert(new Vector2(r.xMax, r.yMin), color, Vector2.zero);
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }

        internal static void UpdateCanvases()
        {
            foreach (MonoBehaviour b in StandInPlayer.behaviours.ToArray())
            {
                if (!(b is Graphic g)) continue;
                if (!g.isActiveAndEnabled) { g.shown = false; continue; }
                Rect r = g.rectTransform.rect;
                if (g.shown && !g.dirty && r == g.drawn) continue;
                g.shown = true; g.dirty = false; g.drawn = r;
                try { g.OnPopulateMesh(g.mesh ??= new VertexHelper()); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Filled = 3 }
        public enum FillMethod { Horizontal, Radial360 = 4 }
        float fill = 1f;
        /// <summary>
        /// Setting a sprite does not mark the Graphic for a rebuild here, unlike Unity, where it
        /// dirties the mesh.
        /// </summary>
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public bool preserveAspect { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public int resizeTextMaxSize { get; set; } = 40;
        public int resizeTextMinSize { get; set; } = 10;
        public bool resizeTextForBestFit { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
    }

    public class Selectable : MonoBehaviour
    {
        Image target;
        public bool interactable { get; set; } = true;
        public Image image { get => target ? target : GetComponent<Image>(); set => target = value; }

        /// <summary>interactable, and no enabled CanvasGroup above (or on) it refuses interaction.</summary>
        public bool IsInteractable()
        {
            // Unlike Unity, the walk does not stop at a CanvasGroup whose ignoreParentGroups is
            // set.
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (Component c in t.gameObject.components)
                    if (c is CanvasGroup g && g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
        public Graphic placeholder { get; set; }
    }

    /// <summary>
    /// A vertical scroll view whose own rect is its viewport: a drag moves the content (anchored
    /// from the top) by the pointer's vertical travel, clamped so that the content fills the view.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RectTransform content;
        float pointerStart, contentStart;

        /// <summary>
        /// Dragging here has no inertia, no elastic overshoot and no horizontal movement; Unity's
        /// ScrollRect is elastic by default.
        /// </summary>
        float Range => content ? Mathf.Max(0, content.rect.height - ((RectTransform)transform).rect.height) : 0;
        /// <summary>1 at the top, 0 at the bottom.</summary>
        public float verticalNormalizedPosition
        {
            get => Range > 0 ? 1 - content.anchoredPosition.y / Range : 1;
            set { if (content) Scroll((1 - Mathf.Clamp01(value)) * Range); }
        }
        public void OnBeginDrag(PointerEventData eventData) { pointerStart = eventData.position.y; if (content) contentStart = content.anchoredPosition.y; }
        public void OnDrag(PointerEventData eventData) { if (content) Scroll(contentStart + eventData.position.y - pointerStart); }
        public void OnEndDrag(PointerEventData eventData) { }
        void Scroll(float y) => content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Clamp(y, 0, Range));
    }

    /// <summary>Clips its children to its rect: the raycaster keeps only the points inside it.</summary>
    public class RectMask2D : MonoBehaviour
    {
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            Vector3 local = transform.InverseTransformPoint(sp);
            // The event camera is ignored and there is no padding, unlike Unity, which tests the
            // screen point through the camera.
            return ((RectTransform)transform).rect.Contains(new Vector2(local.x, local.y));
        }
    }

    /// <summary>
    /// Empty here, so no outline is drawn; in Unity, Outline adds shifted copies of the graphic's
    /// vertices.
    /// </summary>
    public class Outline : MonoBehaviour { }
}
