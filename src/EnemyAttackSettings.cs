/*
 * Holds one serializable attack's tuning values and a runtime ready-time stamp. IsReady requires
 * the attack to be enabled, in range and off cooldown, and MarkUsed moves the ready time forward.
 */
using System;
using UnityEngine;

[Serializable]
public class EnemyAttackSettings
{
    public string label="Attack";
    public EnemyAttackKind kind;
    public bool enabled=true;
    public float range=1.2f;
    public int damage=10;
    public float cooldown=1.5f;
    public float damageDelay=0.25f;
    public float duration=0.8f;

    public bool useProjectile;
    public EnemyProjectile projectilePrefab;
    public float projectileSpeed=12f;
    public int projectileCount=1;
    public float projectileSpreadAngle;
    public Vector3 projectileRotationOffsetEuler=Vector3.zero;
    public float projectileSpawnForwardOffset=0.75f;

    /// <summary>
    /// This field is not serialized, so it starts at 0 after load and the attack is ready at once.
    /// </summary>
    [NonSerialized]
    public float NextReadyTime;

    public bool IsReady(float distance)
    {
        return enabled
            && distance<=range
            && Time.time>=NextReadyTime;
    }

    public void MarkUsed()
    {
        // The cooldown is clamped to at least 0.01 s, so a zero or negative cooldown still moves
        // NextReadyTime past now; for example, cooldown 1.5 used at time 10 gives 11.5.
        NextReadyTime=Time.time+Mathf.Max(0.01f,cooldown);
    }
}
