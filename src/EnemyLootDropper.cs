/*
 * Spawns loot pickups around an enemy when its required HealthComponent raises OnDeath. Enable and
 * disable pair the event subscription, and the death handler routes to one of two modes: every
 * entry rolls its own chance independently, or one entry is picked by a single roll against
 * cumulative chances. Each chosen entry spawns a random number of copies, placed on a ring around
 * the enemy with a per-entry rotation. Spawned objects with a LootPickup get their type and amount
 * configured and their physics stabilised, while objects with only a Rigidbody receive the
 * configured impulses.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HealthComponent))]
public sealed class EnemyLootDropper : MonoBehaviour
{
    [Header("Loot Table")]
    [SerializeField] private LootDropEntry[] drops = Array.Empty<LootDropEntry>();
    [SerializeField] private bool pickSingleDropEntry;

    [Header("Spawn Placement")]
    [SerializeField] private Vector2 spawnRadiusRange = new Vector2(0.45f, 0.9f);
    [SerializeField, Min(0f)] private float outwardImpulse;
    [SerializeField, Min(0f)] private float upwardImpulse;
    [SerializeField, Min(0f)] private float torqueImpulse;
    [SerializeField, Min(0f)] private float spawnHeight = 0.12f;

    [SerializeField] private bool dropOnlyOnce = true;

    private HealthComponent health;
    /// <summary>
    /// Set on the first death and never cleared, so with dropOnlyOnce a later OnDeath on this
    /// object drops nothing.
    /// </summary>
    private bool dropped;

    private void Awake()
    {
        health = GetComponent<HealthComponent>();
    }

    private void OnEnable()
    {
        if (health == null)
            health = GetComponent<HealthComponent>();

        // Paired with the unsubscribe in OnDisable so a disabled dropper does not react to deaths.
        health.OnDeath += HandleDeath;
    }

    private void OnDisable()
    {
        if (health != null)
            health.OnDeath -= HandleDeath;
    }

    private void HandleDeath(DamageInfo damageInfo)
    {
        // When dropOnlyOnce is false, every OnDeath raise drops a fresh batch.
        if (dropOnlyOnce && dropped)
            return;

        dropped = true;
        DropLoot();
    }

    private void DropLoot()
    {
        if (drops == null || drops.Length == 0)
            return;

        if (pickSingleDropEntry)
        {
            DropSingleWeightedEntry();
            return;
        }

        foreach (LootDropEntry entry in drops)
        {
            if (entry == null)
                continue;

            if (!entry.ShouldDrop())
                continue;

            DropEntry(entry);
        }
    }

    /// <summary>
    /// Chances are stacked in array order against one roll, and if their sum is below the roll
    /// nothing drops; for example, with chances 0.2 and 0.5 a roll of 0.6 passes 0.2, lands within
    /// 0.7 and drops the second entry, while a roll of 0.8 drops nothing.
    /// </summary>
    private void DropSingleWeightedEntry()
    {
        float roll = UnityEngine.Random.value;
        float cumulativeChance = 0f;

        for (int i = 0; i < drops.Length; i++)
        {
            LootDropEntry entry = drops[i];
            // Skipped entries add nothing to the running total, so they take no share of the roll.
            if (entry == null || entry.PrefabCount == 0 || entry.Chance <= 0f)
                continue;

            cumulativeChance += entry.Chance;
            if (roll <= cumulativeChance)
            {
                DropEntry(entry);
                return;
            }
        }
    }

    private void DropEntry(LootDropEntry entry)
    {
        int dropCount = entry.GetDropCount();

        for (int i = 0; i < dropCount; i++)
        {
            // With UsePickupPrefabAmount this 1 is never applied, because Configure is skipped and
            // the prefab keeps its own amount.
            int configuredAmount = entry.UsePickupPrefabAmount ? 1 : entry.GetAmount();
            SpawnPickup(entry.GetPrefab(), entry.PickupType, configuredAmount, entry.UsePickupPrefabAmount, entry.GetSpawnRotation());
        }
    }

    private void SpawnPickup(GameObject prefab, LootPickupType pickupType, int amount, bool usePickupPrefabAmount, Quaternion rotation)
    {
        if (prefab == null)
            return;

        Vector3 outwardDirection = GetRandomFlatDirection();
        // Taking min and max lets a reversed range still work, so (0.9, 0.45) becomes Range(0.45,
        // 0.9).
        float radius = UnityEngine.Random.Range(
            Mathf.Min(spawnRadiusRange.x, spawnRadiusRange.y),
            Mathf.Max(spawnRadiusRange.x, spawnRadiusRange.y));

        Vector3 spawnPosition = transform.position + outwardDirection * radius + Vector3.up * spawnHeight;
        GameObject spawnedPickup = Instantiate(prefab, spawnPosition, rotation);

        if (spawnedPickup.TryGetComponent(out LootPickup pickup))
        {
            if (!usePickupPrefabAmount)
                pickup.Configure(pickupType, amount);

            pickup.StabilizePhysics();
        }

        if (!spawnedPickup.TryGetComponent(out Rigidbody rb))
            return;
        // Because pickup is the variable declared in the TryGetComponent call above, the velocity
        // reset and impulses below apply only to objects without a LootPickup.
        if (pickup != null)
            return;

        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;

        if (outwardImpulse > 0f || upwardImpulse > 0f)
            rb.AddForce(outwardDirection * outwardImpulse + Vector3.up * upwardImpulse, ForceMode.Impulse);

        if (torqueImpulse > 0f)
            rb.AddTorque(UnityEngine.Random.onUnitSphere * torqueImpulse, ForceMode.Impulse);
    }

    private static Vector3 GetRandomFlatDirection()
    {
        Vector2 circle = UnityEngine.Random.insideUnitCircle;

        // A near-zero sample is replaced with a fixed direction, since normalizing a zero vector
        // gives no usable direction.
        if (circle.sqrMagnitude < 0.001f)
            circle = Vector2.right;

        circle.Normalize();
        return new Vector3(circle.x, 0f, circle.y);
    }

    [Serializable]
    private sealed class LootDropEntry
    {
        [SerializeField] private string debugName;
        [SerializeField] private GameObject[] pickupPrefabs = System.Array.Empty<GameObject>();
        [SerializeField] private LootPickupType pickupType;
        [SerializeField, Range(0f, 1f)] private float chance = 1f;
        [SerializeField] private bool usePickupPrefabAmount = true;
        [SerializeField, Min(1)] private int minAmount = 1;
        [SerializeField, Min(1)] private int maxAmount = 1;
        [SerializeField, Min(1)] private int minDrops = 1;
        [SerializeField, Min(1)] private int maxDrops = 1;
        [SerializeField] private Vector3 additionalSpawnRotationEuler;

        public LootPickupType PickupType => pickupType;
        public bool UsePickupPrefabAmount => usePickupPrefabAmount;
        public float Chance => Mathf.Clamp01(chance);
        public int PrefabCount => pickupPrefabs == null ? 0 : pickupPrefabs.Length;

        public bool ShouldDrop()
        {
            return pickupPrefabs != null
                && pickupPrefabs.Length > 0
                && UnityEngine.Random.value <= chance;
        }

        public GameObject GetPrefab()
        {
            return pickupPrefabs[UnityEngine.Random.Range(0, pickupPrefabs.Length)];
        }

        public int GetAmount()
        {
            int min = Mathf.Max(1, minAmount);
            int max = Mathf.Max(min, maxAmount);
            // The integer Random.Range excludes its upper bound, hence max + 1, and max is first
            // raised to min, so minAmount 3 with maxAmount 1 always returns 3.
            return UnityEngine.Random.Range(min, max + 1);
        }

        public int GetDropCount()
        {
            int min = Mathf.Max(1, minDrops);
            int max = Mathf.Max(min, maxDrops);
            return UnityEngine.Random.Range(min, max + 1);
        }

        public Quaternion GetSpawnRotation()
        {
            // Arrows and healing potions are tipped 90 degrees on X, and every type gets a random
            // yaw before the per-entry Euler offset is added.
            Vector3 baseRotation = pickupType == LootPickupType.Arrows || pickupType == LootPickupType.HealingPotion
                ? new Vector3(90f, UnityEngine.Random.Range(0f, 360f), 0f)
                : new Vector3(0f, UnityEngine.Random.Range(0f, 360f), 0f);

            return Quaternion.Euler(baseRotation + additionalSpawnRotationEuler);
        }
    }
}
