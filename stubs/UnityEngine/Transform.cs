// Stand-in for the Unity engine: the transform hierarchy. Positions are plain sums of local
// offsets (rotation is kept but not applied), which is all the plugins measure.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount { get { return Children.Count; } }
        public Transform GetChild(int index) { return Children[index]; }
        public IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }

        public Vector3 position
        {
            // Unity's position also applies parent rotations. This stub only scales and adds
            // offsets.
            get { return this is RectTransform r ? r.WorldPivot : parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set
            {
                // Only x and y move and the requested z is dropped, whereas Unity moves the
                // transform to the full world position.
                if (this is RectTransform r) { Vector3 d = value - r.WorldPivot; Vector3 s = parentTransform == null ? Vector3.one : parentTransform.lossyScale; r.anchoredPosition += new Vector2(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y); return; }
                localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
            }
        }
        /// <summary>
        /// Returns the local rotation and ignores the parents; Unity composes the world rotation
        /// through the hierarchy.
        /// </summary>
        public Quaternion rotation { get { return localRotation; } set { localRotation = value; } }
        public Vector3 lossyScale { get { Vector3 s = localScale; for (Transform t = parentTransform; t != null; t = t.parentTransform) s = Vector3.Scale(s, t.localScale); return s; } }

        /// <summary>
        /// Applies scale only; Unity also rotates the point by the transform's world rotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 local) { return position + Vector3.Scale(local, lossyScale); }
        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 s = lossyScale, d = world - position;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            Vector3 world = position;
            bool before = gameObject != null && gameObject.activeInHierarchy;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            // Only the world position is kept; Unity also keeps world rotation and scale by
            // adjusting the local values.
            if (worldPositionStays) position = world;
            if (gameObject != null && before != gameObject.activeInHierarchy) gameObject.SetActiveState();
        }

        public void SetAsLastSibling() { if (parentTransform == null) return; parentTransform.Children.Remove(this); parentTransform.Children.Add(this); }
        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true; return false; }

        /// <summary>Finds a descendant by a name path such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        internal virtual void CopyFrom(Transform other)
        {
            localPosition = other.localPosition; localRotation = other.localRotation; localScale = other.localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);

        RectTransform ParentRect { get { return parent as RectTransform; } }

        /// <summary>The rectangle in local space, from anchors, size and pivot, as the engine lays it out.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                RectTransform p = ParentRect;
                if (p != null) { Rect pr = p.rect; size += new Vector2((anchorMax.x - anchorMin.x) * pr.width, (anchorMax.y - anchorMin.y) * pr.height); }
                else if (anchorMin != anchorMax) size += new Vector2((anchorMax.x - anchorMin.x) * Screen.width, (anchorMax.y - anchorMin.y) * Screen.height);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        /// <summary>The local position of the pivot in the parent's space.</summary>
        internal Vector2 LocalPivot
        {
            get
            {
                RectTransform p = ParentRect;
                if (p == null) return anchoredPosition + new Vector2(Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x) * Screen.width, Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y) * Screen.height);
                Rect pr = p.rect;
                var anchor = new Vector2(pr.x + pr.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), pr.y + pr.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
                return anchor + anchoredPosition;
            }
        }

        /// <summary>The four corners in world space, bottom-left first and clockwise.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 origin = WorldPivot;
            Vector3 s = lossyScale;
            corners[0] = origin + new Vector3(r.xMin * s.x, r.yMin * s.y);
            corners[1] = origin + new Vector3(r.xMin * s.x, r.yMax * s.y);
            corners[2] = origin + new Vector3(r.xMax * s.x, r.yMax * s.y);
            corners[3] = origin + new Vector3(r.xMax * s.x, r.yMin * s.y);
        }

        internal Vector3 WorldPivot
        {
            get
            {
                Vector2 local = LocalPivot;
                Transform p = parent;
                if (p == null) return new Vector3(local.x, local.y, localPosition.z);
                Vector3 ps = p.lossyScale;
                Vector3 pw = p is RectTransform pr ? pr.WorldPivot : p.position;
                return pw + new Vector3(local.x * ps.x, local.y * ps.y, localPosition.z * ps.z);
            }
        }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; }
        }
    }
}
