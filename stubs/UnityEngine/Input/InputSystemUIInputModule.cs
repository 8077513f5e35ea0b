// Stands in for the Unity engine: InputSystemUIInputModule, the event system's input module (a component only).
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}
