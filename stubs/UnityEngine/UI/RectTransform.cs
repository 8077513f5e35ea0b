// Stands in for the Unity engine: RectTransform, a Transform laid out as a rectangle inside its parent's rectangle.
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        // The screen a root UI element lays out against (Screen defaults to 1920x1080).
        internal static Vector2 ScreenSize
        {
            get { return new Vector2(Screen.width, Screen.height); }
        }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_AnchoredPosition;
        private Vector3 m_PushedLocalPosition;
        private bool m_Pushed;

        public RectTransform()
        {
        }

        // Offset of the pivot from the anchor reference point; kept in step with localPosition.
        public Vector2 anchoredPosition
        {
            get
            {
                Sync();
                return m_AnchoredPosition;
            }
            set
            {
                Sync();
                m_AnchoredPosition = value;
                Sync();
            }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set { m_SizeDelta = value; }
        }

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set
            {
                Sync();
                m_AnchorMin = value;
                Sync();
            }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set
            {
                Sync();
                m_AnchorMax = value;
                Sync();
            }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set
            {
                Sync();
                m_Pivot = value;
                Sync();
            }
        }

        // Lower-left corner relative to the lower-left anchor.
        public Vector2 offsetMin
        {
            get
            {
                Vector2 position = anchoredPosition;
                return new Vector2(position.x - m_SizeDelta.x * m_Pivot.x, position.y - m_SizeDelta.y * m_Pivot.y);
            }
            set
            {
                Vector2 current = offsetMin;
                float dx = value.x - current.x;
                float dy = value.y - current.y;
                Vector2 position = anchoredPosition;
                m_SizeDelta = new Vector2(m_SizeDelta.x - dx, m_SizeDelta.y - dy);
                anchoredPosition = new Vector2(position.x + dx * (1f - m_Pivot.x), position.y + dy * (1f - m_Pivot.y));
            }
        }

        // Upper-right corner relative to the upper-right anchor.
        public Vector2 offsetMax
        {
            get
            {
                Vector2 position = anchoredPosition;
                return new Vector2(position.x + m_SizeDelta.x * (1f - m_Pivot.x), position.y + m_SizeDelta.y * (1f - m_Pivot.y));
            }
            set
            {
                Vector2 current = offsetMax;
                float dx = value.x - current.x;
                float dy = value.y - current.y;
                Vector2 position = anchoredPosition;
                m_SizeDelta = new Vector2(m_SizeDelta.x + dx, m_SizeDelta.y + dy);
                anchoredPosition = new Vector2(position.x + dx * m_Pivot.x, position.y + dy * m_Pivot.y);
            }
        }

        // In local space, with the pivot at the origin.
        public Rect rect
        {
            get
            {
                Vector2 size = ComputeSize();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        // Size of the rectangle: the anchors' share of the parent's size plus sizeDelta. A screen-space root canvas
        // covers the screen (in canvas units); a world-space root canvas is just sizeDelta; other roots use the screen.
        private Vector2 ComputeSize()
        {
            Vector2 parentSize;
            RectTransform parentRect = parent as RectTransform;
            if (parentRect != null)
            {
                parentSize = parentRect.ComputeSize();
            }
            else
            {
                Canvas canvas = GetComponent<Canvas>();
                if (canvas != null && canvas.renderMode != RenderMode.WorldSpace)
                {
                    return canvas.screenSizeInCanvasUnits;
                }

                parentSize = canvas != null ? Vector2.zero : ScreenSize;
            }

            return new Vector2(
                parentSize.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                parentSize.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
        }

        // Where, in the parent's local space, the anchors place the pivot when anchoredPosition is zero.
        // Only a RectTransform parent has a rectangle to anchor to; under anything else the point is the origin.
        private Vector2 AnchorReference()
        {
            RectTransform parentRect = parent as RectTransform;
            if (parentRect == null)
            {
                return Vector2.zero;
            }

            Vector2 size = parentRect.ComputeSize();
            float left = -parentRect.m_Pivot.x * size.x;
            float bottom = -parentRect.m_Pivot.y * size.y;
            float minX = left + m_AnchorMin.x * size.x;
            float minY = bottom + m_AnchorMin.y * size.y;
            float maxX = left + m_AnchorMax.x * size.x;
            float maxY = bottom + m_AnchorMax.y * size.y;
            return new Vector2(minX + (maxX - minX) * m_Pivot.x, minY + (maxY - minY) * m_Pivot.y);
        }

        // Keeps localPosition = anchor reference + anchoredPosition. If localPosition was moved through the Transform
        // API since the last sync, that move wins and anchoredPosition follows it. A screen-space root canvas is placed
        // by the screen, so its Transform is left alone.
        private void Sync()
        {
            if (parent == null && IsScreenSpaceCanvas())
            {
                return;
            }

            Vector2 reference = AnchorReference();
            Vector3 local = localPosition;
            if (m_Pushed && !Near(local, m_PushedLocalPosition))
            {
                m_AnchoredPosition = new Vector2(local.x - reference.x, local.y - reference.y);
            }

            Vector3 wanted = new Vector3(reference.x + m_AnchoredPosition.x, reference.y + m_AnchoredPosition.y, local.z);
            if (!m_Pushed || !Near(local, wanted))
            {
                localPosition = wanted;
            }

            m_PushedLocalPosition = localPosition;
            m_Pushed = true;
        }

        private bool IsScreenSpaceCanvas()
        {
            Canvas canvas = GetComponent<Canvas>();
            return canvas != null && canvas.renderMode != RenderMode.WorldSpace;
        }

        private static bool Near(Vector3 a, Vector3 b)
        {
            return Close(a.x, b.x) && Close(a.y, b.y) && Close(a.z, b.z);
        }

        private static bool Close(float a, float b)
        {
            return Math.Abs(a - b) <= 1e-4f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        // Centre of the rectangle in screen pixels, following local positions and scales up to a screen-space root
        // canvas (rotation ignored). Used as the pointer position of host clicks.
        internal Vector2 ScreenCenter()
        {
            Vector2 size = ComputeSize();
            float x = (0.5f - m_Pivot.x) * size.x;
            float y = (0.5f - m_Pivot.y) * size.y;
            for (Transform t = this; t != null; t = t.parent)
            {
                RectTransform r = t as RectTransform;
                if (t.parent == null && r != null && r.IsScreenSpaceCanvas())
                {
                    float scale = r.GetComponent<Canvas>().scaleFactor;
                    return new Vector2(ScreenSize.x * r.m_Pivot.x + x * scale, ScreenSize.y * r.m_Pivot.y + y * scale);
                }

                if (r != null)
                {
                    r.Sync();
                }

                Vector3 local = t.localPosition;
                Vector3 localScale = t.localScale;
                x = local.x + x * localScale.x;
                y = local.y + y * localScale.y;
            }

            return new Vector2(x, y);
        }
    }
}
