/*
 * Hands data from one scene to the next through static properties that persist across scene loads.
 * The data covers the scene to load, where to put the player (a spawn point id or an explicit
 * position), and a pending shooting permission for a named scene. Callers set these values before
 * leaving a scene, and the loading and spawning code reads and clears each part.
 */
using UnityEngine;

public static class SceneTransitionData
{
    public static string TargetSceneName { get; private set; }
    public static string TargetSpawnPointId { get; private set; }
    public static Vector3 TargetPlayerPosition { get; private set; }

    public static bool HasTargetPlayerPosition { get; private set; }

    /// <summary>
    /// A blank or whitespace-only name counts as no target, so the cleared values read as absent.
    /// </summary>
    public static bool HasTargetScene => !string.IsNullOrWhiteSpace(TargetSceneName);
    public static bool HasTargetSpawnPoint => !string.IsNullOrWhiteSpace(TargetSpawnPointId);
    public static bool HasPendingShootingPermission { get; private set; }
    public static bool PendingShootingAllowed { get; private set; } = true;
    public static string ShootingPermissionTargetSceneName { get; private set; } = string.Empty;

    public static void SetTarget(string sceneName, string spawnPointId = "")
    {
        TargetSceneName = sceneName;
        TargetSpawnPointId = spawnPointId;
        // A new target drops any earlier explicit position, so SetTargetPlayerPosition has to be
        // called after SetTarget.
        HasTargetPlayerPosition = false;
        TargetPlayerPosition = Vector3.zero;
    }

    public static void SetTargetPlayerPosition(Vector3 position)
    {
        TargetPlayerPosition = position;
        HasTargetPlayerPosition = true;
    }

    public static void SetShootingPermission(bool allowed, string targetSceneName)
    {
        PendingShootingAllowed = allowed;
        ShootingPermissionTargetSceneName = targetSceneName ?? string.Empty;
        HasPendingShootingPermission = true;
    }

    public static bool TryConsumeShootingPermission(string loadedSceneName, out bool allowed)
    {
        // allowed carries the pending value even when the method returns false.
        allowed = PendingShootingAllowed;

        if (!HasPendingShootingPermission)
        {
            return false;
        }

        // A blank target scene matches any loaded scene. Otherwise the names must match exactly,
        // including case, and a mismatch leaves the permission pending.
        if (!string.IsNullOrWhiteSpace(ShootingPermissionTargetSceneName)
            && !string.Equals(ShootingPermissionTargetSceneName, loadedSceneName, System.StringComparison.Ordinal))
        {
            return false;
        }

        // Consuming clears the pending flag but keeps PendingShootingAllowed, which only
        // ClearShootingPermission resets to true.
        HasPendingShootingPermission = false;
        ShootingPermissionTargetSceneName = string.Empty;
        return true;
    }

    public static void ClearTargetScene()
    {
        // Only the scene name is cleared. The spawn id and position stay for the spawn resolver in
        // the loaded scene.
        TargetSceneName = string.Empty;
    }

    public static void ClearSpawnPoint()
    {
        TargetSpawnPointId = string.Empty;
    }

    public static void ClearPlayerPosition()
    {
        HasTargetPlayerPosition = false;
        TargetPlayerPosition = Vector3.zero;
    }

    public static void ClearShootingPermission()
    {
        HasPendingShootingPermission = false;
        PendingShootingAllowed = true;
        ShootingPermissionTargetSceneName = string.Empty;
    }

    public static void Clear()
    {
        TargetSceneName = string.Empty;
        TargetSpawnPointId = string.Empty;
        ClearPlayerPosition();
        ClearShootingPermission();
    }
}
