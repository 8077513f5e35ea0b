/*
 * Marks a spawn position, found by id, with an optional rotation for the player.
 */
using UnityEngine;

public class SceneSpawnPoint : MonoBehaviour
{
    [SerializeField]
    private string spawnPointId;

    [SerializeField]
    private bool applyRotation = true;

    public string SpawnPointId => spawnPointId;
    public bool ApplyRotation => applyRotation;
}
