// Stands in for the Unity engine: Mask, which clips children to its Graphic.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class Mask : UIBehaviour
    {
        // Whether the masking Graphic itself is drawn.
        public bool showMaskGraphic { get; set; } = true;
    }
}
