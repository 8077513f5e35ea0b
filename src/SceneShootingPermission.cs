/*
 * Applies this scene's serialized shooting rule to every PlayerCrossbowShooter, one frame after
 * Start. It can also be run from the context menu.
 */
using System.Collections;
using UnityEngine;

[DefaultExecutionOrder(-500)]
[DisallowMultipleComponent]
public sealed class SceneShootingPermission : MonoBehaviour
{
    [SerializeField]
    private bool allowShooting = true;

    public bool AllowShooting => allowShooting;

    private IEnumerator Start()
    {
        // Let spawn/camera controllers finish before overriding the prepared player.
        yield return null;
        ApplyToLoadedPlayers();
    }

    [ContextMenu("Apply Shooting Permission Now")]
    public void ApplyToLoadedPlayers()
    {
        // Inactive shooters are included, so a player that is still disabled also receives the
        // rule.
        PlayerCrossbowShooter[] shooters = FindObjectsByType<PlayerCrossbowShooter>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (PlayerCrossbowShooter shooter in shooters)
        {
            if (shooter != null)
            {
                shooter.SetCanShootInCurrentZone(allowShooting);
            }
        }
    }
}
