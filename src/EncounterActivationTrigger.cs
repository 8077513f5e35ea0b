// Declared for the build; its issue gives it its behaviour.
using UnityEngine;

public class EncounterActivationTrigger : MonoBehaviour
{
}
