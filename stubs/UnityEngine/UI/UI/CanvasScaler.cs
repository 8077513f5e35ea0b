// Stands in for the Unity engine: CanvasScaler, which sets how canvas units map to screen pixels.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        // Screen pixels per canvas unit. Scaling with screen size matches the width (the default match of 0);
        // physical size uses a 96 dpi screen against 96 dpi sprites, which is 1.
        internal double ComputeScaleFactor(Vector2 screen)
        {
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize)
            {
                Vector2 reference = referenceResolution;
                return reference.x > 0f ? (double)screen.x / reference.x : 1.0;
            }

            return 1.0;
        }
    }
}
