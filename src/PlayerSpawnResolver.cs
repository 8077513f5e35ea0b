/*
 * Places the player in a freshly loaded scene using the pending target in SceneTransitionData. An
 * explicit position takes priority over a named spawn point, and the pending data used is cleared
 * afterwards. The player is found by tag, with the first PlayerMovement as a fallback, and any
 * Rigidbody on it is moved together with its transform. After the move, physics transforms are
 * synced and every TopDownCameraFollow is snapped to the player, once immediately and again one
 * frame later.
 */
using System.Collections;
using UnityEngine;

public class PlayerSpawnResolver : MonoBehaviour
{
    [SerializeField]
    private string playerTag = "Player";

    [SerializeField]
    private bool warnIfSpawnPointMissing = true;

    private void Start()
    {
        ApplyPendingSpawnPoint();
    }

    public void ApplyPendingSpawnPoint()
    {
        // With nothing pending this is an ordinary scene start, and the player stays where the
        // scene placed it.
        if (!SceneTransitionData.HasTargetSpawnPoint && !SceneTransitionData.HasTargetPlayerPosition)
        {
            return;
        }

        GameObject player = FindPlayer();
        if (player == null)
        {
            Debug.LogWarning("PlayerSpawnResolver: Player was not found in the scene.", this);
            return;
        }

        if (SceneTransitionData.HasTargetPlayerPosition)
        {
            // A stored position keeps the player's current rotation.
            MovePlayer(player, SceneTransitionData.TargetPlayerPosition, player.transform.rotation);
            Physics.SyncTransforms();
            SnapCamerasToPlayer(player.transform);
            StartCoroutine(SnapCamerasToPlayerNextFrame(player.transform));
            SceneTransitionData.ClearPlayerPosition();
            // The spawn point id is cleared as well, so an id left over from SetTarget is not
            // applied on a later call.
            SceneTransitionData.ClearSpawnPoint();
            return;
        }

        SceneSpawnPoint spawnPoint = FindSpawnPoint(SceneTransitionData.TargetSpawnPointId);
        if (spawnPoint == null)
        {
            // When no spawn point matches, the id stays set in SceneTransitionData and the player
            // is not moved.
            if (warnIfSpawnPointMissing)
            {
                Debug.LogWarning("PlayerSpawnResolver: Spawn point '" + SceneTransitionData.TargetSpawnPointId + "' was not found.", this);
            }

            return;
        }

        MovePlayer(player, spawnPoint);
        Physics.SyncTransforms();
        SnapCamerasToPlayer(player.transform);
        StartCoroutine(SnapCamerasToPlayerNextFrame(player.transform));
        SceneTransitionData.ClearSpawnPoint();
    }

    private GameObject FindPlayer()
    {
        // A blank tag skips the tag lookup and goes straight to the PlayerMovement fallback.
        if (!string.IsNullOrWhiteSpace(playerTag))
        {
            GameObject taggedPlayer = GameObject.FindGameObjectWithTag(playerTag);
            if (taggedPlayer != null)
            {
                return taggedPlayer;
            }
        }

        PlayerMovement playerMovement = FindFirstObjectByType<PlayerMovement>();
        return playerMovement != null ? playerMovement.gameObject : null;
    }

    private SceneSpawnPoint FindSpawnPoint(string spawnPointId)
    {
        SceneSpawnPoint[] spawnPoints = FindObjectsByType<SceneSpawnPoint>(FindObjectsSortMode.None);

        for (int i = 0; i < spawnPoints.Length; i++)
        {
            // Ids are compared with ==, which is ordinal and case-sensitive. The first match in
            // unsorted find order is used, so duplicate ids give no fixed choice.
            if (spawnPoints[i] != null && spawnPoints[i].SpawnPointId == spawnPointId)
            {
                return spawnPoints[i];
            }
        }

        return null;
    }

    private void MovePlayer(GameObject player, SceneSpawnPoint spawnPoint)
    {
        Transform playerTransform = player.transform;
        Vector3 spawnPosition = spawnPoint.transform.position;
        // With ApplyRotation off, only the position changes and the player keeps its facing.
        Quaternion spawnRotation = spawnPoint.ApplyRotation
            ? spawnPoint.transform.rotation
            : playerTransform.rotation;

        MovePlayer(player, spawnPosition, spawnRotation);
    }

    private void MovePlayer(GameObject player, Vector3 spawnPosition, Quaternion spawnRotation)
    {
        Transform playerTransform = player.transform;

        Rigidbody rigidbody = player.GetComponent<Rigidbody>();
        if (rigidbody != null)
        {
            // Both the Rigidbody pose and the transform are set. Velocities are zeroed only on a
            // non-kinematic body, so motion from before the move does not carry over.
            rigidbody.position = spawnPosition;
            rigidbody.rotation = spawnRotation;

            if (!rigidbody.isKinematic)
            {
                rigidbody.linearVelocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;
            }
        }

        playerTransform.SetPositionAndRotation(spawnPosition, spawnRotation);
    }

    private IEnumerator SnapCamerasToPlayerNextFrame(Transform player)
    {
        // Repeats the physics sync and camera snap one frame later, after other components' Start
        // and first Update have run.
        yield return null;
        Physics.SyncTransforms();
        SnapCamerasToPlayer(player);
    }

    private void SnapCamerasToPlayer(Transform player)
    {
        TopDownCameraFollow[] cameraFollowTargets = FindObjectsByType<TopDownCameraFollow>(FindObjectsSortMode.None);

        for (int i = 0; i < cameraFollowTargets.Length; i++)
        {
            if (cameraFollowTargets[i] != null)
            {
                cameraFollowTargets[i].SnapToTarget(player);
            }
        }
    }
}
