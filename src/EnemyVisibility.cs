/*
 * Decides whether an enemy can see a target by applying a detection-radius check, then a stealth
 * check, then an optional line-of-sight raycast. CanSee chains these and looks for
 * PlayerStealthAbility on the target or its parents. Active stealth hides the target beyond a
 * short reveal distance unless the enemy counts as a consequence enemy. The raycast reuses one hit
 * buffer and lets the observer, the target, triggers, other characters, loot, projectiles and
 * keyword-named vegetation pass through.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class EnemyVisibility : MonoBehaviour
{
    [Header("Stealth")]
    [SerializeField] private EnemyStealthCategory stealthCategory;
    [SerializeField] private bool isConsequenceEnemy;

    [Tooltip("Во время незаметности обычный враг увидит игрока только почти вплотную.")]
    [SerializeField][Min(0f)] private float stealthRevealDistance=0.8f;

    [Header("Line Of Sight")]
    [SerializeField] private bool requireLineOfSight=true;
    [SerializeField] private LayerMask obstacleMask;
    [SerializeField] private float eyeHeight=1.2f;
    [SerializeField] private float targetBodyHeight=1f;

    private readonly RaycastHit[] lineOfSightHits=new RaycastHit[24];

    public EnemyStealthCategory StealthCategory
    {
        // The flag overrides the stored category; the setter writes only the field, so setting a
        // non-Consequence category has no effect while the flag is on.
        get=>isConsequenceEnemy?EnemyStealthCategory.Consequence:stealthCategory;
        set=>stealthCategory=value;
    }

    public bool IsConsequenceEnemy
    {
        // Either the flag or the stored category makes this true, and a true value disables
        // stealth hiding in both IsHiddenByStealth overloads.
        get=>isConsequenceEnemy||stealthCategory==EnemyStealthCategory.Consequence;
        set=>isConsequenceEnemy=value;
    }

    public float StealthRevealDistance=>Mathf.Max(0f,stealthRevealDistance);

    public bool CanSee(Transform observer,Transform target,float detectRadius)
    {
        if(observer==null || target==null)
        {
            return false;
        }

        // The check compares squared distances to avoid a square root; a detectRadius of 8
        // compares against 64.
        if((target.position-observer.position).sqrMagnitude>detectRadius*detectRadius)
        {
            return false;
        }

        // A null result means the target has no stealth component, so IsHiddenByStealth returns
        // false.
        PlayerStealthAbility stealth=target.GetComponentInParent<PlayerStealthAbility>();

        if(IsHiddenByStealth(observer,target,stealth))
        {
            return false;
        }

        return !requireLineOfSight || HasLineOfSight(observer,target);
    }

    public bool IsHiddenByStealth(Transform observer,Transform target,PlayerStealthAbility stealth)
    {
        if(stealth==null || !stealth.IsStealthActive || IsConsequenceEnemy)
        {
            return false;
        }

        // With stealth active but no positions to measure, the target is treated as hidden.
        if(observer==null || target==null)
        {
            return true;
        }

        float revealDistance=StealthRevealDistance;

        // With the default 0.8 reveal distance, a target 0.5 away is seen (0.25 ≤ 0.64) and one
        // 1.0 away stays hidden.
        return(target.position-observer.position).sqrMagnitude>revealDistance*revealDistance;
    }

    public bool IsHiddenByStealth(PlayerStealthAbility stealth)
    {
        // This overload ignores distance: active stealth hides the target at any range unless this
        // is a consequence enemy.
        return stealth!=null&&stealth.IsStealthActive&&!IsConsequenceEnemy;
    }

    public bool HasLineOfSight(Transform observer,Transform target)
    {
        if(observer==null || target==null)
        {
            return false;
        }

        return HasLineOfSight(observer.position,observer,target);
    }

    public bool HasLineOfSight(Vector3 observerPosition,Transform target)
    {
        if(target==null)
        {
            return false;
        }

        return HasLineOfSight(observerPosition,null,target);
    }

    private bool HasLineOfSight(Vector3 observerPosition,Transform observer,Transform target)
    {
        // The ray runs from eye height to target body height rather than between the two pivots.
        Vector3 origin=observerPosition+Vector3.up*eyeHeight;
        Vector3 targetPoint=target.position+Vector3.up*targetBodyHeight;
        Vector3 toTarget=targetPoint-origin;
        float distance=toTarget.magnitude;

        // Coincident points count as visible, which also avoids dividing by a near-zero distance
        // when normalizing below.
        if(distance<=0.001f)
        {
            return true;
        }

        int queryMask=Physics.DefaultRaycastLayers;

        // obstacleMask can only add layers to the default raycast layers, never narrow them; an
        // empty mask leaves the defaults.
        if(obstacleMask.value!=0)
        {
            queryMask|=obstacleMask.value;
        }

        // At most 24 hits fit in the shared buffer and any further hits are dropped. Hit order is
        // not guaranteed, so the loop checks every returned hit.
        int hitCount=Physics.RaycastNonAlloc(
            origin,
            toTarget/distance,
            lineOfSightHits,
            distance,
            queryMask,
            QueryTriggerInteraction.Ignore
        );

        // A single collider that is not ignored is enough to block sight.
        for(int i=0;i<hitCount;i++)
        {
            if(!IsIgnoredLineOfSightCollider(lineOfSightHits[i].collider,observer,target))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsIgnoredLineOfSightCollider(Collider hitCollider,Transform observer,Transform target)
    {
        // Triggers are already excluded by the query; a null collider is treated as non-blocking.
        if(hitCollider==null||hitCollider.isTrigger)
        {
            return true;
        }

        Transform hitTransform=hitCollider.transform;

        // IsChildOf is tested in both directions, so colliders on the observer, on its children or
        // on a parent of it do not block.
        if(observer!=null
            &&(hitTransform==observer||hitTransform.IsChildOf(observer)||observer.IsChildOf(hitTransform)))
        {
            return true;
        }

        if(target!=null
            &&(hitTransform==target||hitTransform.IsChildOf(target)||target.IsChildOf(hitTransform)))
        {
            return true;
        }

        // Other enemies, allied NPCs, loot and projectiles are see-through.
        return hitCollider.GetComponentInParent<EnemyAIBase>()!=null
            ||hitCollider.GetComponentInParent<AlliedNpcAI>()!=null
            ||hitCollider.GetComponentInParent<LootPickup>()!=null
            ||hitCollider.GetComponentInParent<ProjectileBase>()!=null
            ||HasIgnoredLineOfSightKeyword(hitTransform);
    }

    private static bool HasIgnoredLineOfSightKeyword(Transform hitTransform)
    {
        if(hitTransform==null)
        {
            return false;
        }

        // The collider's name and every ancestor's name are joined with spaces, so a keyword
        // anywhere up the hierarchy matches; "Blade" under "Grass_Patch" gives "blade
        // grass_patch", which contains "grass".
        string hierarchyName=hitTransform.name;
        Transform parent=hitTransform.parent;

        while(parent!=null)
        {
            hierarchyName+=" "+parent.name;
            parent=parent.parent;
        }

        // Lowercasing makes the substring match case-insensitive against the lowercase keywords.
        hierarchyName=hierarchyName.ToLowerInvariant();

        for(int i=0;i<IgnoredLineOfSightKeywords.Length;i++)
        {
            if(hierarchyName.Contains(IgnoredLineOfSightKeywords[i]))
            {
                return true;
            }
        }

        return false;
    }

    private static readonly string[] IgnoredLineOfSightKeywords={"grass","detail","flower","fern","mushroom","leaf","leaves"};
}
