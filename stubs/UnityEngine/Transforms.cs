// Stand-in for the Unity engine that renders nothing: the transform hierarchy and rect geometry.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        Vector3 localPoint;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal virtual Vector3 GetLocal() => localPoint;
        internal virtual void SetLocal(Vector3 v) => localPoint = v;
        public Vector3 localPosition { get => GetLocal(); set => SetLocal(value); }
        /// <summary>
        /// Set only here, unlike Unity, where localEulerAngles can also be read.
        /// </summary>
        public Vector3 localEulerAngles { set => localRotation = Quaternion.Euler(value); }

        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentT != null ? parentT.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentT != null ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * localRotation : localRotation;
            set => localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public Vector3 right => rotation * new Vector3(1, 0, 0);
        internal Vector3 lossyScale
        {
            get
            {
                Vector3 p = parentT != null ? parentT.lossyScale : Vector3.one;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }

        /// <summary>Local point to world, through localScale, rotation and position of the whole parent chain.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            return parentT != null ? parentT.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 l = parentT != null ? parentT.InverseTransformPoint(world) : world;
            Vector3 d = Quaternion.Inverse(localRotation) * (l - localPosition);
            return new Vector3(d.x / localScale.x, d.y / localScale.y, d.z / localScale.z);
        }

        /// <summary>Direct child by name; "a/b" walks down.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.Find(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            if (parent == parentT) return;
            GameObject go = gameObject;
            bool was = go.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (parentT != null) parentT.children.Remove(this); else StandInPlayer.roots.Remove(go);
            parentT = parent;
            if (parent != null) parent.children.Add(this); else StandInPlayer.roots.Add(go);
            if (worldPositionStays)
            {
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
                rotation = rot;
                position = pos;
            }
            if (was != go.activeInHierarchy) StandInPlayer.Activate(go, !was);
        }

        public void SetAsLastSibling()
        {
            List<Transform> list = parentT?.children;
            if (list != null) { list.Remove(this); list.Add(this); }
            else { StandInPlayer.roots.Remove(gameObject); StandInPlayer.roots.Add(gameObject); }
        }

        internal Transform Root() => parentT != null ? parentT.Root() : this;
    }

    /// <summary>
    /// Stores anchors, pivot, sizeDelta and anchoredPosition as Unity does; rect and localPosition
    /// derive from them and the parent's rect. A root RectTransform lies with its rect's bottom-left
    /// corner at screen point (0, 0), so screen points map to it in pixels.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        Vector2 anchored;
        float z;
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f);
        public Vector2 pivot = new Vector2(.5f, .5f), sizeDelta = new Vector2(100, 100);
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
        internal void Keep(Vector3 v) { anchored = new Vector2(v.x, v.y); z = v.z; }

        public Rect rect
        {
            get
            {
                Vector2 ps = parentT is RectTransform p ? p.rect.size : Vector2.zero;
                var s = new Vector2(ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }

        Vector2 AnchorReference()
        {
            if (parentT is RectTransform p)
            {
                Rect r = p.rect;
                return new Vector2(r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
            if (parentT != null) return Vector2.zero;
            Rect own = rect;
            return new Vector2(-own.x * localScale.x, -own.y * localScale.y);
        }
        internal override Vector3 GetLocal() { Vector2 v = AnchorReference() + anchored; return new Vector3(v.x, v.y, z); }
        internal override void SetLocal(Vector3 v) { anchored = new Vector2(v.x, v.y) - AnchorReference(); z = v.z; }
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvas (cam null): the screen point through the rect's inverse transform, pivot-relative.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored, so the point is never projected through one; Unity uses the
            // camera for Screen Space - Camera and World Space canvases.
            Vector3 l = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
            localPoint = new Vector2(l.x, l.y);
            return true;
        }
    }
}
