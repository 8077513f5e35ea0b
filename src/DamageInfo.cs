/*
 * Immutable record of one hit: the amount is clamped to zero or more, and the direction is
 * normalized, or zero when its length is 0.01 or less.
 */
using UnityEngine;

public struct DamageInfo
{
    public DamageInfo(int amount, GameObject source, CombatFaction sourceFaction, Vector3 hitPoint, Vector3 hitDirection)
    {
        Amount = Mathf.Max(0, amount);
        Source = source;
        SourceFaction = sourceFaction;
        HitPoint = hitPoint;
        HitDirection = hitDirection.sqrMagnitude > 0.0001f ? hitDirection.normalized : Vector3.zero;
    }

    public int Amount { get; }

    public GameObject Source { get; }

    public CombatFaction SourceFaction { get; }

    public Vector3 HitPoint { get; }

    public Vector3 HitDirection { get; }
}
