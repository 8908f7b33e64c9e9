using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
    public static class DuelResponsiveRect
    {
        /// <summary>
        /// Places target at x, y (from the top-left) with the given size inside a parent of
        /// design size reference. The rect is anchored by fractions, so it scales with the real
        /// parent.
        /// </summary>
        public static void Place(Transform target, float x, float y, float width, float height, Vector2 reference)
        {
            RectTransform rect = (RectTransform)target;
            rect.anchorMin = new Vector2(x / reference.x, 1f - (y + height) / reference.y);
            rect.anchorMax = new Vector2((x + width) / reference.x, 1f - y / reference.y);
            rect.sizeDelta = Vector2.zero;
            rect.anchoredPosition = Vector2.zero;
        }

        public static void Fill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            rect.anchoredPosition = Vector2.zero;
        }
    }

    /// <summary>
    /// Portrait menu extras on the controller's GameObject.
    /// </summary>
    public sealed class DuelPortraitUI : MonoBehaviour
    {
        public GameObject shopPanel;
    }

    /// <summary>
    /// Marks a health fill whose length follows Image.fillAmount; the controller writes
    /// fillAmount when this component is present.
    /// </summary>
    public sealed class DuelSlicedGauge : MonoBehaviour
    {
        void Awake()
        {
            Image image = GetComponent<Image>();
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Horizontal;
        }
    }

    /// <summary>
    /// The friends search field.
    /// </summary>
    public sealed class DuelNameInput : InputField
    {
    }
}
