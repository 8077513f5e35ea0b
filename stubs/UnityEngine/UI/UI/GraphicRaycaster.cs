// Stands in for the Unity engine: GraphicRaycaster, which lets pointer input hit a canvas's Graphics.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
