// Declared for the build; its issue gives it its behaviour.
using UnityEngine;

public class PauseMenuController : MonoBehaviour
{
    public static bool IsPaused { get; private set; }

    public static void ForceResetState()
    {
    }
}
