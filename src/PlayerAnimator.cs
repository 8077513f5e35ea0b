using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives the hero's Animator: the movement values each frame and the use-item trigger on request.
/// A parameter the controller does not declare is skipped, as the other scripts do.
/// </summary>
[DisallowMultipleComponent]
public class PlayerAnimator : MonoBehaviour
{
    private readonly HashSet<int> animatorParameterHashes = new HashSet<int>();

    [SerializeField] private Animator animator;
    [SerializeField] private PlayerMovement playerMovement;

    [Header("Parameters")]
    [SerializeField] private string speedParameter = "Speed";
    [SerializeField] private string isMovingParameter = "IsMoving";
    [SerializeField] private string useItemParameter = "UseItem";

    private void Reset()
    {
        ResolveReferences();
    }

    private void Awake()
    {
        ResolveReferences();
        CacheAnimatorParameters();
    }

    private void Update()
    {
        if (playerMovement == null)
        {
            return;
        }

        SetFloatIfExists(speedParameter, playerMovement.CurrentSpeed);
        SetBoolIfExists(isMovingParameter, playerMovement.IsMoving);
    }

    /// <summary>Plays the use-item animation (a Trigger or Bool parameter) when the controller has it.</summary>
    public void PlayUseItemAnimation()
    {
        if (animator == null || string.IsNullOrWhiteSpace(useItemParameter))
        {
            return;
        }

        // The controller may have been assigned after Awake, so the cache is refreshed when it misses.
        int hash = Animator.StringToHash(useItemParameter);
        if (!animatorParameterHashes.Contains(hash))
        {
            CacheAnimatorParameters();
        }

        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.nameHash != hash)
            {
                continue;
            }

            if (parameter.type == AnimatorControllerParameterType.Trigger)
            {
                animator.SetTrigger(hash);
            }
            else if (parameter.type == AnimatorControllerParameterType.Bool)
            {
                animator.SetBool(hash, true);
            }

            return;
        }
    }

    private void SetFloatIfExists(string parameterName, float value)
    {
        if (animator == null || string.IsNullOrWhiteSpace(parameterName))
        {
            return;
        }

        int hash = Animator.StringToHash(parameterName);
        if (animatorParameterHashes.Contains(hash))
        {
            animator.SetFloat(hash, value);
        }
    }

    private void SetBoolIfExists(string parameterName, bool value)
    {
        if (animator == null || string.IsNullOrWhiteSpace(parameterName))
        {
            return;
        }

        int hash = Animator.StringToHash(parameterName);
        if (animatorParameterHashes.Contains(hash))
        {
            animator.SetBool(hash, value);
        }
    }

    private void CacheAnimatorParameters()
    {
        animatorParameterHashes.Clear();
        if (animator == null)
        {
            return;
        }

        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            animatorParameterHashes.Add(parameter.nameHash);
        }
    }

    private void ResolveReferences()
    {
        if (animator == null)
        {
            animator = GetComponent<Animator>();
        }

        if (animator == null)
        {
            animator = GetComponentInChildren<Animator>();
        }

        if (playerMovement == null)
        {
            playerMovement = GetComponent<PlayerMovement>();
        }
    }
}
