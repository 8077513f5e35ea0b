// Declared for the build; its issue gives it its behaviour.
using UnityEngine;

public class PlayerAnimator : MonoBehaviour
{
    public void PlayUseItemAnimation()
    {
    }
}
