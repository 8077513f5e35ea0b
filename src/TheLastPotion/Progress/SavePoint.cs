/*
 * Makes a trigger volume a save point. While the player stands inside it, the component shows a
 * prompt and takes the interact input through the shared arbiters. On a successful press it writes
 * scene, spawn ID and player position to ProgressManager. Trigger enter and exit track the player
 * and pick the prompt text, and Update drives the prompt, the pulse colour and the save.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace TheLastPotion.Progress
{
    [RequireComponent(typeof(Collider))]
    [DisallowMultipleComponent]
    public sealed class SavePoint : MonoBehaviour
    {
        /// <summary>
        /// The prompt arbiter receives PromptPriority and the input arbiter receives
        /// InteractionPriority, so the two are ranked separately.
        /// </summary>
        private const int PromptPriority = 80;
        private const int InteractionPriority = 800;

        [Header("Точка возрождения при Continue")]
        [SerializeField] private SceneSpawnPoint respawnPoint;
        [SerializeField] private string fallbackSpawnPointId;

        [Header("Взаимодействие по E")]
        [SerializeField] private PlayerInputReader playerInputReader;
        [SerializeField] private PlayerStoryLock playerStoryLock;
        [SerializeField] private string interactionPromptMessage = "Нажмите [E], чтобы сохранить игру";
        [SerializeField] private string[] randomInteractionPromptMessages = new[]
        {
            "Нажмите E, чтобы сохранить игру",
            "Нажмите E, чтобы лечь отдохнуть",
            "Нажмите E, чтобы погреть ножки",
            "Нажмите E, чтобы сжечь сапоги"
        };
        [SerializeField] private GameObject interactionPromptRoot;
        [SerializeField] private TMP_Text interactionPromptText;
        [SerializeField] private Color promptBaseColor = Color.white;
        [SerializeField] private Color promptHighlightColor = new Color(1f, 0.86f, 0.25f);
        [SerializeField] [Min(0f)] private float promptPulseSpeed = 4f;
        [SerializeField] [Min(0f)] private float interactionCooldown = 0.5f;

        [Header("Уведомление")]
        [SerializeField] private SaveNotificationUI saveNotification;
        [SerializeField] private UnityEvent onGameSaved;

        private bool playerInside;
        private float nextAllowedSaveTime;
        private string currentInteractionPromptMessage;
        private Transform currentPlayerTransform;

        /// <summary>
        /// Unity runs Reset in the editor when the component is added or reset; it makes the
        /// collider a trigger and fills references from the scene, so a fresh save point works
        /// without manual wiring.
        /// </summary>
        private void Reset()
        {
            Collider col = GetComponent<Collider>();
            if (col != null)
            {
                col.isTrigger = true;
            }

            respawnPoint = GetComponent<SceneSpawnPoint>();
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
            saveNotification = FindFirstObjectByType<SaveNotificationUI>(FindObjectsInactive.Include);
        }

        private void Awake()
        {
            // Forced to be a trigger again at runtime so overlap calls OnTriggerEnter/Exit rather
            // than physically blocking the player.
            Collider col = GetComponent<Collider>();
            if (col != null)
            {
                col.isTrigger = true;
            }

            HidePrompt();
        }

        private void Update()
        {
            if (!playerInside)
            {
                return;
            }

            // Re-finds any reader or story lock that is missing, for example after entry set the
            // reader to null.
            ResolveInputReader();

            if (playerStoryLock != null && playerStoryLock.IsInteractionLocked)
            {
                HidePrompt();
                return;
            }

            // Called every frame while the player is inside, so this point re-registers as an
            // input candidate with the current distance each frame.
            ShowPrompt();
            UpdatePromptHighlight();

            // Because the && chain evaluates left to right, the interact press is consumed through
            // the arbiter before the cooldown is checked; a press during cooldown is used up
            // without saving.
            if (playerInputReader != null
                && InteractionInputArbiter.TryConsumeInteract(
                    this,
                    InteractionPriority,
                    GetPlayerDistance(),
                    playerInputReader)
                && Time.unscaledTime >= nextAllowedSaveTime)
            {
                SaveGame();
            }
        }

        [ContextMenu("Save Point/Сохранить сейчас")]
        public void SaveGame()
        {
            // Set before the save attempt, so a failed save also starts the cooldown; unscaled
            // time keeps it counting when Time.timeScale is 0.
            nextAllowedSaveTime = Time.unscaledTime + interactionCooldown;

            ProgressManager progress = ProgressManager.EnsureInstance();
            string sceneName = SceneManager.GetActiveScene().name;
            string spawnPointId = ResolveSpawnPointId();
            bool hasPlayerPosition = TryGetPlayerSavePosition(out Vector3 playerPosition);

            // With no player position found, the overload without a position is used, and the save
            // keeps only the scene and spawn ID.
            bool saved = hasPlayerPosition
                ? progress.SaveAtPoint(sceneName, spawnPointId, playerPosition)
                : progress.SaveAtPoint(sceneName, spawnPointId);

            if (!saved)
            {
                Debug.LogError("Не удалось сохранить игру в точке сохранения.", this);
                return;
            }

            if (saveNotification == null)
            {
                // Looked up lazily and with inactive objects included, because the notification UI
                // may sit hidden until it is shown.
                saveNotification = FindFirstObjectByType<SaveNotificationUI>(FindObjectsInactive.Include);
            }

            saveNotification?.ShowSaved();
            onGameSaved?.Invoke();

            // If there is no audio manager or no data, a null clip is passed to PlayUiRandom.
            GameAudioData audioData = GameAudioManager.Instance != null
                ? GameAudioManager.Instance.Data
                : null;
            GameAudioManager.PlayUiRandom(audioData != null ? audioData.gameSaved : null);
        }

        /// <summary>
        /// Returns the respawn point's ID when it is not blank, otherwise fallbackSpawnPointId,
        /// otherwise an empty string; the result is never null.
        /// </summary>
        private string ResolveSpawnPointId()
        {
            if (respawnPoint == null)
            {
                respawnPoint = GetComponent<SceneSpawnPoint>();
            }

            if (respawnPoint != null && !string.IsNullOrWhiteSpace(respawnPoint.SpawnPointId))
            {
                return respawnPoint.SpawnPointId;
            }

            return fallbackSpawnPointId ?? string.Empty;
        }

        /// <summary>
        /// Tries the transform recorded on trigger entry first, then the input reader's
        /// PlayerMovement parent or the reader itself, and then a scene-wide search; false means
        /// position is the zero vector.
        /// </summary>
        private bool TryGetPlayerSavePosition(out Vector3 position)
        {
            if (currentPlayerTransform != null)
            {
                position = currentPlayerTransform.position;
                return true;
            }

            if (playerInputReader != null)
            {
                PlayerMovement playerMovement =
                    playerInputReader.GetComponentInParent<PlayerMovement>();
                position = playerMovement != null
                    ? playerMovement.transform.position
                    : playerInputReader.transform.position;
                return true;
            }

            PlayerMovement foundPlayer = FindFirstObjectByType<PlayerMovement>();
            if (foundPlayer != null)
            {
                position = foundPlayer.transform.position;
                return true;
            }

            position = Vector3.zero;
            return false;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!IsPlayer(other))
            {
                return;
            }

            playerInside = true;
            // GetComponentInParent lets a collider on a child of the player count, while the
            // position is taken from the object carrying PlayerMovement.
            PlayerMovement areaPlayer = other.GetComponentInParent<PlayerMovement>();
            currentPlayerTransform = areaPlayer != null ? areaPlayer.transform : other.transform;
            playerInputReader = other.GetComponentInParent<PlayerInputReader>();
            // A new random message is chosen on each entry, so the text can change between visits
            // but stays fixed during one stay.
            currentInteractionPromptMessage = GetRandomPromptMessage();
            ShowPrompt();
        }

        private void OnTriggerExit(Collider other)
        {
            if (!IsPlayer(other))
            {
                return;
            }

            playerInside = false;
            currentPlayerTransform = null;
            currentInteractionPromptMessage = string.Empty;
            HidePrompt();
            InteractionInputArbiter.ClearOwner(this);
        }

        private void ResolveInputReader()
        {
            if (playerInputReader == null)
            {
                playerInputReader = FindFirstObjectByType<PlayerInputReader>();
            }

            if (playerStoryLock == null)
            {
                playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
            }
        }

        private void ShowPrompt()
        {
            InteractionInputArbiter.RegisterCandidate(
                this,
                InteractionPriority,
                GetPlayerDistance());
            InteractionPromptArbiter.Show(
                this,
                PromptPriority,
                interactionPromptRoot,
                interactionPromptText,
                GetCurrentPromptMessage());
        }

        private void HidePrompt()
        {
            InteractionInputArbiter.ClearOwner(this);
            InteractionPromptArbiter.Hide(this);
        }

        /// <summary>
        /// Only the arbiter's current owner tints the shared text, so overlapping points do not
        /// fight over its colour.
        /// </summary>
        private void UpdatePromptHighlight()
        {
            if (!InteractionPromptArbiter.IsOwnedBy(this)
                || interactionPromptText == null
                || !interactionPromptText.gameObject.activeInHierarchy)
            {
                return;
            }

            // Maps sin from -1..1 to 0..1; at speed 4 the cycle lasts about 1.57 s, and at t ≈
            // 0.39 s sin is 1, giving the full highlight colour. A speed of 0 keeps the base
            // colour.
            float highlight = promptPulseSpeed > 0f
                ? (Mathf.Sin(Time.unscaledTime * promptPulseSpeed) + 1f) * 0.5f
                : 0f;

            interactionPromptText.color = Color.Lerp(
                promptBaseColor,
                promptHighlightColor,
                highlight);
        }

        /// <summary>
        /// Prefers the prompt root, falls back to the text's own GameObject, and returns null when
        /// neither is set.
        /// </summary>
        private GameObject ResolvePromptObject()
        {
            if (interactionPromptRoot != null)
            {
                return interactionPromptRoot;
            }

            return interactionPromptText != null ? interactionPromptText.gameObject : null;
        }

        private string GetCurrentPromptMessage()
        {
            // Picks a message lazily if entry did not set one, for example when ShowPrompt runs
            // before OnTriggerEnter.
            if (string.IsNullOrWhiteSpace(currentInteractionPromptMessage))
            {
                currentInteractionPromptMessage = GetRandomPromptMessage();
            }

            return currentInteractionPromptMessage;
        }

        private string GetRandomPromptMessage()
        {
            if (randomInteractionPromptMessages == null
                || randomInteractionPromptMessages.Length == 0)
            {
                return interactionPromptMessage;
            }

            // Random.Range with int arguments excludes the maximum, so the start is a valid index;
            // the loop then wraps with modulo, for example length 4 and start 2 visit 2, 3, 0, 1,
            // and it returns the first non-blank message.
            int startIndex = Random.Range(0, randomInteractionPromptMessages.Length);
            for (int offset = 0; offset < randomInteractionPromptMessages.Length; offset++)
            {
                string message = randomInteractionPromptMessages[
                    (startIndex + offset) % randomInteractionPromptMessages.Length
                ];

                if (!string.IsNullOrWhiteSpace(message))
                {
                    return message;
                }
            }

            // Reached when every entry is null or whitespace.
            return interactionPromptMessage;
        }

        private static bool IsPlayer(Collider other)
        {
            return other != null && other.GetComponentInParent<PlayerMovement>() != null;
        }

        private float GetPlayerDistance()
        {
            // Measures from the input reader, not from currentPlayerTransform; with no reader it
            // reports 0.
            if (playerInputReader == null)
            {
                return 0f;
            }

            return Vector3.Distance(
                transform.position,
                playerInputReader.transform.position);
        }

        /// <summary>
        /// Clears the same state as trigger exit, because a disabled component gets no exit
        /// callback and the prompt and input claim would otherwise stay with it.
        /// </summary>
        private void OnDisable()
        {
            playerInside = false;
            currentPlayerTransform = null;
            currentInteractionPromptMessage = string.Empty;
            HidePrompt();
            InteractionInputArbiter.ClearOwner(this);
        }
    }
}
