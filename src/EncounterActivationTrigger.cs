using UnityEngine;

/// <summary>
/// Trigger volume under an encounter: reports the player entering and leaving to the encounter
/// controller above it. Other colliders are ignored.
/// </summary>
[RequireComponent(typeof(Collider))]
[DisallowMultipleComponent]
public sealed class EncounterActivationTrigger : MonoBehaviour
{
    [Header("Encounter")]
    [Tooltip("If empty, the controller is searched in the parents.")]
    [SerializeField] private ConsequenceEncounterController consequenceEncounter;
    [Tooltip("If empty, the controller is searched in the parents.")]
    [SerializeField] private FinalShadowEncounterController finalEncounter;

    // Player colliders currently inside; the player counts as inside while any of them is.
    private int playerCollidersInside;

    private void Reset()
    {
        // Without a trigger collider OnTriggerEnter and OnTriggerExit never fire.
        GetComponent<Collider>().isTrigger = true;
        ResolveControllers();
    }

    private void Awake()
    {
        ResolveControllers();
    }

    private void OnTriggerEnter(Collider other)
    {
        GameObject player = GetPlayerObject(other);
        if (player == null)
        {
            return;
        }

        playerCollidersInside++;
        if (consequenceEncounter != null)
        {
            consequenceEncounter.SetPlayerInside(true, player);
            consequenceEncounter.TryActivateFromTrigger(player);
        }

        if (finalEncounter != null)
        {
            finalEncounter.TryActivateFromTrigger(player);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        GameObject player = GetPlayerObject(other);
        if (player == null || playerCollidersInside <= 0)
        {
            return;
        }

        playerCollidersInside--;
        if (playerCollidersInside == 0 && consequenceEncounter != null)
        {
            consequenceEncounter.SetPlayerInside(false, player);
        }
    }

    private void OnDisable()
    {
        // Unity sends no exit for a volume switched off, and entering again after re-enabling
        // counts anew.
        if (playerCollidersInside > 0 && consequenceEncounter != null)
        {
            consequenceEncounter.SetPlayerInside(false, null);
        }

        playerCollidersInside = 0;
    }

    private void ResolveControllers()
    {
        if (consequenceEncounter == null)
        {
            consequenceEncounter = GetComponentInParent<ConsequenceEncounterController>(true);
        }

        if (finalEncounter == null)
        {
            finalEncounter = GetComponentInParent<FinalShadowEncounterController>(true);
        }
    }

    private static GameObject GetPlayerObject(Collider other)
    {
        // A child collider of the player counts too; the player is the object with PlayerMovement.
        PlayerMovement movement = other != null ? other.GetComponentInParent<PlayerMovement>() : null;
        return movement != null ? movement.gameObject : null;
    }
}
