using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Brings a boss's helpers: each profile names the enemy prefabs it spawns around the summoner on
/// the NavMesh, and every spawned enemy is marked with a SummonedEnemyRuntime.
/// </summary>
[DisallowMultipleComponent]
public class EnemySummoner : MonoBehaviour
{
    [Header("Profiles")]
    [SerializeField] private Profile[] profiles = Array.Empty<Profile>();

    [Header("Placement")]
    [Tooltip("Centre of the spawn ring; the summoner itself when empty.")]
    [SerializeField] private Transform spawnCenter;
    [SerializeField, Min(0f)] private float spawnRadius = 3f;
    [SerializeField, Min(0.1f)] private float navMeshSampleDistance = 2f;

    private readonly List<SummonedEnemyRuntime> activeSummons = new List<SummonedEnemyRuntime>();

    /// <summary>
    /// Spawns every enemy of the profile; false when the id is unknown or nothing could be placed.
    /// </summary>
    public bool RequestProfile(string profileId)
    {
        Profile profile = FindProfile(profileId);
        if (profile == null)
        {
            Debug.LogWarning($"{name}: no summon profile '{profileId}'.", this);
            return false;
        }

        int total = profile.TotalCount;
        int index = 0;
        int spawned = 0;

        foreach (Entry entry in profile.enemies)
        {
            if (entry == null || entry.prefab == null)
            {
                continue;
            }

            for (int i = 0; i < entry.count; i++)
            {
                // Spread evenly on a ring, so a profile of three lands at 0, 120 and 240 degrees.
                if (TrySpawn(entry.prefab, index, total))
                {
                    spawned++;
                }

                index++;
            }
        }

        return spawned > 0;
    }

    /// <summary>
    /// Forgets the current summons; with destroySummoned they are stopped and removed at once.
    /// </summary>
    public void ClearSummons(bool destroySummoned)
    {
        SummonedEnemyRuntime[] summons = activeSummons.ToArray();
        activeSummons.Clear();

        foreach (SummonedEnemyRuntime summon in summons)
        {
            if (summon == null)
            {
                continue;
            }

            summon.Release();

            if (destroySummoned)
            {
                summon.StopSummon();
                Destroy(summon.gameObject);
            }
        }
    }

    internal void Forget(SummonedEnemyRuntime summon)
    {
        activeSummons.Remove(summon);
    }

    private bool TrySpawn(GameObject prefab, int index, int total)
    {
        Transform center = spawnCenter != null ? spawnCenter : transform;
        float angle = center.eulerAngles.y + 360f * index / Mathf.Max(1, total);
        Vector3 candidate = center.position + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * spawnRadius;

        if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, navMeshSampleDistance, NavMesh.AllAreas))
        {
            return false;
        }

        Vector3 outward = hit.position - center.position;
        outward.y = 0f;
        Quaternion rotation = outward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(outward) : center.rotation;

        GameObject summoned = Instantiate(prefab, hit.position, rotation);
        // A template kept inactive in the scene is copied inactive, so the copy is switched on.
        if (!summoned.activeSelf)
        {
            summoned.SetActive(true);
        }

        SummonedEnemyRuntime runtime = summoned.GetComponent<SummonedEnemyRuntime>();
        if (runtime == null)
        {
            runtime = summoned.AddComponent<SummonedEnemyRuntime>();
        }

        runtime.Bind(this);
        activeSummons.Add(runtime);
        return true;
    }

    private Profile FindProfile(string profileId)
    {
        if (string.IsNullOrWhiteSpace(profileId) || profiles == null)
        {
            return null;
        }

        foreach (Profile profile in profiles)
        {
            if (profile != null && profile.id == profileId)
            {
                return profile;
            }
        }

        return null;
    }

    [Serializable]
    public sealed class Profile
    {
        public string id = "default";
        public Entry[] enemies = Array.Empty<Entry>();

        public int TotalCount
        {
            get
            {
                int total = 0;
                foreach (Entry entry in enemies)
                {
                    if (entry != null && entry.prefab != null)
                    {
                        total += entry.count;
                    }
                }

                return total;
            }
        }
    }

    [Serializable]
    public sealed class Entry
    {
        public GameObject prefab;
        [Min(1)] public int count = 1;
    }
}
