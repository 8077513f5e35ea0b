// Stands in for the Unity engine: Canvas, the root of a UI hierarchy.
using UnityEngine.UI;

namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public int sortingOrder { get; set; }

        public bool overrideSorting { get; set; }

        // The topmost Canvas among this object and its parents.
        internal Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas above = t.GetComponent<Canvas>();
                    if (above != null)
                    {
                        root = above;
                    }
                }

                return root;
            }
        }

        // Canvas units to screen pixels: set by a CanvasScaler on a screen-space root canvas, else 1.
        internal float scaleFactor
        {
            get { return (float)ScaleFactorExact(); }
        }

        // The screen measured in canvas units.
        internal Vector2 screenSizeInCanvasUnits
        {
            get
            {
                Vector2 screen = RectTransform.ScreenSize;
                double scale = ScaleFactorExact();
                return new Vector2((float)(screen.x / scale), (float)(screen.y / scale));
            }
        }

        private double ScaleFactorExact()
        {
            Canvas root = rootCanvas;
            if (root.renderMode == RenderMode.WorldSpace)
            {
                return 1.0;
            }

            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            return scaler != null && scaler.enabled ? scaler.ComputeScaleFactor(RectTransform.ScreenSize) : 1.0;
        }
    }
}
