/*
 * Turns shooting off for a player crossbow shooter while it is inside this trigger and back on
 * when it leaves. Both enter and exit find the shooter through GetShooter, using either the
 * assigned reference or an upward search from the touching collider.
 */
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class NoShootingZone : MonoBehaviour
{
    [Tooltip("Optional direct player shooter reference. If empty, the entering object is searched.")]
    [SerializeField] private PlayerCrossbowShooter playerShooter;

    private void Reset()
    {
        // Trigger callbacks fire only on trigger colliders, so adding or resetting this component
        // sets it.
        GetComponent<Collider>().isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        PlayerCrossbowShooter shooter = GetShooter(other);

        if (shooter != null)
        {
            shooter.SetCanShootInCurrentZone(false);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        PlayerCrossbowShooter shooter = GetShooter(other);

        if (shooter != null)
        {
            shooter.SetCanShootInCurrentZone(true);
        }
    }

    private PlayerCrossbowShooter GetShooter(Collider other)
    {
        // When assigned, this shooter is toggled only by a collider of its own hierarchy.
        if (playerShooter != null)
        {
            // Comparing roots lets any child collider of the player's hierarchy count.
            return other != null && other.transform.root == playerShooter.transform.root ? playerShooter : null;
        }

        if (other == null)
        {
            return null;
        }

        // Non-player objects yield null here and are ignored.
        return other.GetComponentInParent<PlayerCrossbowShooter>();
    }
}
