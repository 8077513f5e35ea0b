using UnityEngine;

/// <summary>
/// Plays the hero's item animations on its Animator. A parameter the controller does not declare is
/// skipped, as the other scripts do.
/// </summary>
[DisallowMultipleComponent]
public class PlayerAnimator : MonoBehaviour
{
    [SerializeField] private Animator animator;
    [SerializeField] private string useItemParameter = "UseItem";

    private void Awake()
    {
        if (animator == null)
        {
            animator = GetComponentInChildren<Animator>();
        }
    }

    /// <summary>Plays the use-item animation (a Trigger parameter) when the controller has it.</summary>
    public void PlayUseItemAnimation()
    {
        if (animator == null || animator.runtimeAnimatorController == null || string.IsNullOrWhiteSpace(useItemParameter))
        {
            return;
        }

        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.name != useItemParameter)
            {
                continue;
            }

            if (parameter.type == AnimatorControllerParameterType.Trigger)
            {
                animator.SetTrigger(parameter.nameHash);
            }

            return;
        }
    }
}
