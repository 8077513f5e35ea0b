// Declared for the build; its issue gives it its behaviour.
using UnityEngine;

public class CameraShakeController : MonoBehaviour
{
    public void Shake()
    {
    }
}
