/*
 * A world item that gives the player gold, arrows or healing potions when they are in range and
 * press interact. Trigger and collision callbacks record which player root is nearby. Update then
 * works through a set of checks: the collect delay must have passed, and no story lock or hub
 * tutorial gate may block. If all pass, it registers with InteractionInputArbiter, shows a
 * type-specific prompt through InteractionPromptArbiter, and tries to grant the loot once the
 * arbiter hands it the interact press. The object is destroyed after a successful grant or when
 * its lifetime expires. Granting prefers components on the player and falls back to
 * ProgressManager.
 */
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class LootPickup : MonoBehaviour
{
    /// <summary>
    /// Priorities handed to the two arbiters; how they rank against other interactables is decided
    /// there.
    /// </summary>
    private const int PromptPriority = 55;
    private const int InteractionPriority = 200;
    /// <summary>
    /// Lower bound for the radius of every trigger sphere, and the radius of the sphere added at
    /// runtime when none exists.
    /// </summary>
    private const float MinimumPickupTriggerRadius = 0.9f;

    [SerializeField] private LootPickupType pickupType;
    [SerializeField, Min(1)] private int amount = 1;
    [SerializeField] private string playerTag = "Player";
    /// <summary>
    /// Seconds after Awake during which the prompt stays hidden and nothing can be collected.
    /// </summary>
    [SerializeField, Min(0f)] private float collectDelay = 0.2f;
    /// <summary>
    /// Seconds until the object destroys itself; zero turns the timer off.
    /// </summary>
    [SerializeField, Min(0f)] private float lifetime = 45f;
    [SerializeField] private GameObject interactionPromptRoot;
    [SerializeField] private TMP_Text interactionPromptText;
    [SerializeField] private bool autoFindInteractionPrompt = true;

    private float spawnedAt;
    /// <summary>
    /// Set only after a successful grant, so later trigger events and Update do nothing during the
    /// frame before Destroy takes effect.
    /// </summary>
    private bool collected;
    /// <summary>
    /// Player root resolved by ResolvePlayerObject, so several colliders of one player map to the
    /// same object; null when nobody is in range.
    /// </summary>
    private GameObject currentPlayerObject;
    private Transform currentPlayerTransform;
    /// <summary>
    /// Looked up lazily from the player and kept after that player leaves.
    /// </summary>
    private PlayerInputReader playerInputReader;
    private PlayerStoryLock playerStoryLock;

    public LootPickupType PickupType => pickupType;
    public int Amount => amount;

    private void Awake()
    {
        spawnedAt = Time.time;
        // Freezing the bodies first keeps spawned loot where it was placed, so it is reached only
        // through triggers and contacts.
        StabilizePhysics();
        EnsurePickupTriggerRadius();
        if (lifetime > 0f)
            Destroy(gameObject, lifetime);
    }

    private void OnValidate()
    {
        EnsurePickupTriggerRadius();
    }

    public void Configure(LootPickupType type, int pickupAmount)
    {
        pickupType = type;
        // Zero or negative amounts become 1, matching the inspector minimum.
        amount = Mathf.Max(1, pickupAmount);
    }

    public void StabilizePhysics()
    {
        // Includes inactive children.
        Rigidbody[] bodies = GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < bodies.Length; i++)
        {
            Rigidbody body = bodies[i];
            if (body == null)
                continue;

            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.useGravity = false;
            // Kinematic with every axis frozen, so gravity and forces no longer move it.
            body.isKinematic = true;
            body.constraints = RigidbodyConstraints.FreezeAll;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        }
    }

    private void EnsurePickupTriggerRadius()
    {
        SphereCollider[] colliders = GetComponentsInChildren<SphereCollider>(true);
        bool hasTrigger = false;
        for (int i = 0; i < colliders.Length; i++)
        {
            SphereCollider collider = colliders[i];
            if (collider == null || !collider.isTrigger)
                continue;

            hasTrigger = true;
            // The radius only grows: 0.5 becomes 0.9, while 1.5 stays 1.5.
            collider.radius = Mathf.Max(collider.radius, MinimumPickupTriggerRadius);
        }

        // A sphere is added only while playing and only if no trigger sphere exists, so validation
        // in the editor never adds components.
        if (hasTrigger || !Application.isPlaying)
            return;

        SphereCollider generatedTrigger = gameObject.AddComponent<SphereCollider>();
        generatedTrigger.isTrigger = true;
        generatedTrigger.radius = MinimumPickupTriggerRadius;
    }

    private void OnTriggerEnter(Collider other)
    {
        TrySetCurrentPlayer(other.gameObject);
    }

    private void OnTriggerExit(Collider other)
    {
        // Only the tracked player leaving clears the state; other objects exiting are ignored.
        if (currentPlayerObject == null || ResolvePlayerObject(other.gameObject) != currentPlayerObject)
            return;

        ClearCurrentPlayer();
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Touching a solid collider also counts as coming into range.
        TrySetCurrentPlayer(collision.gameObject);
    }

    private void OnDisable()
    {
        // Releases any claim on the prompt and input, so a disabled or destroyed pickup does not
        // leave its text on the HUD.
        HidePrompt();
    }

    private void OnDestroy()
    {
        HidePrompt();
    }

    private void Update()
    {
        if (collected || currentPlayerObject == null)
            return;

        // Example: spawned at t=10 with a delay of 0.2, the prompt stays hidden until t=10.2.
        if (Time.time < spawnedAt + collectDelay)
        {
            HidePrompt();
            return;
        }

        ResolveRuntimeReferences();
        // && binds tighter than ||, so either the player's story lock or the hub tutorial gate
        // alone is enough to block.
        if (playerStoryLock != null && playerStoryLock.IsInteractionLocked || HubTutorialInteractionGate.ShouldBlockInteractions())
        {
            HidePrompt();
            return;
        }

        // Horizontal distance, passed to both arbiter calls so competing candidates can be ranked.
        float playerDistance = GetPlayerDistance();
        InteractionInputArbiter.RegisterCandidate(this, InteractionPriority, playerDistance);

        GameObject promptRoot = GetPromptRoot();
        TMP_Text promptText = GetPromptText();
        // The prompt is shown only when both root and text were found; collecting still works
        // without it.
        if (promptRoot != null && promptText != null)
            InteractionPromptArbiter.Show(this, PromptPriority, promptRoot, promptText, GetPromptMessage());

        if (playerInputReader != null && InteractionInputArbiter.TryConsumeInteract(this, InteractionPriority, playerDistance, playerInputReader))
            TryCollect();
    }

    private void TrySetCurrentPlayer(GameObject candidate)
    {
        if (collected || candidate == null)
            return;

        GameObject playerObject = ResolvePlayerObject(candidate);
        if (playerObject == null)
            return;

        // A different player entering later replaces the tracked one.
        currentPlayerObject = playerObject;
        currentPlayerTransform = playerObject.transform;
        ResolveRuntimeReferences();
    }

    private void TryCollect()
    {
        // When Grant refuses, for example with a full quiver, the pickup stays and is offered
        // again on the next frame.
        if (collected || currentPlayerObject == null || !Grant(currentPlayerObject))
            return;

        collected = true;
        HidePrompt();
        Destroy(gameObject);
    }

    private GameObject ResolvePlayerObject(GameObject candidate)
    {
        // A PlayerMovement on the candidate or a parent decides the root; the tag check applies
        // only to objects without one.
        PlayerMovement movement = candidate.GetComponentInParent<PlayerMovement>();
        if (movement != null)
            return movement.gameObject;

        return candidate.CompareTag(playerTag) ? candidate : null;
    }

    private bool Grant(GameObject playerObject)
    {
        switch (pickupType)
        {
            case LootPickupType.Gold:
                // Gold is reported as granted without any capacity check.
                ProgressManager.EnsureInstance()?.AddGold(amount);
                return true;

            case LootPickupType.Arrows:
                return GrantArrows(playerObject);

            case LootPickupType.HealingPotion:
                return GrantHealingPotions(playerObject);

            default:
                return false;
        }
    }

    private bool GrantArrows(GameObject playerObject)
    {
        PlayerCrossbowShooter shooter = playerObject.GetComponentInChildren<PlayerCrossbowShooter>();
        if (shooter != null)
        {
            // Only an already full quiver refuses; the full amount is passed on, and any capping
            // is left to AddAmmo.
            if (shooter.CurrentAmmo >= shooter.MaxAmmo)
                return false;

            shooter.AddAmmo(amount);
            return true;
        }

        ProgressManager progress = ProgressManager.EnsureInstance();
        if (progress == null)
            return false;

        // Without a shooter, saved progress decides: refused only when the stored arrows already
        // reach capacity.
        if (progress.GetPlayerSnapshot().Arrows >= progress.ArrowCapacity)
            return false;

        progress.AddArrows(amount);
        return true;
    }

    private bool GrantHealingPotions(GameObject playerObject)
    {
        HealingPotionInventory inventory = playerObject.GetComponentInChildren<HealingPotionInventory>();
        // The inventory's own result decides success.
        if (inventory != null)
            return inventory.AddPotion(amount);

        ProgressManager progress = ProgressManager.EnsureInstance();
        if (progress == null)
            return false;

        int current = progress.HealingPotions;
        // Example: with 2 potions, amount 3 and max 3, the result is 3 and the grant succeeds; at
        // 3 already, the result equals current and the grant is refused.
        int result = Mathf.Clamp(current + amount, 0, progress.MaxHealingPotions);
        if (result == current)
            return false;

        progress.SetHealingPotions(result);
        return true;
    }

    private void ResolveRuntimeReferences()
    {
        if (currentPlayerObject != null)
        {
            if (playerInputReader == null)
                playerInputReader = currentPlayerObject.GetComponentInChildren<PlayerInputReader>();
            if (playerStoryLock == null)
                playerStoryLock = currentPlayerObject.GetComponentInChildren<PlayerStoryLock>();
        }

        // Once both prompt references are set the scene search stops; until then it repeats on
        // every call from Update.
        if (interactionPromptRoot != null && interactionPromptText != null)
            return;

        if (autoFindInteractionPrompt)
            ResolveHudInteractionPrompt();
    }

    private void ResolveHudInteractionPrompt()
    {
        // First pass: HUD components in this scene, inactive ones included; the first with a
        // usable prompt wins.
        PlayerHUDUI[] hudUis = Object.FindObjectsByType<PlayerHUDUI>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < hudUis.Length; i++)
        {
            PlayerHUDUI hudUi = hudUis[i];
            if (hudUi == null || hudUi.gameObject.scene != gameObject.scene)
                continue;

            Transform prompt = FindDeepChildExact(hudUi.transform, "Interactive text");
            if (TryAssignHudPrompt(prompt))
                return;
        }

        // Second pass: any canvas in this scene with a descendant named HUD that holds the prompt.
        Canvas[] canvases = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < canvases.Length; i++)
        {
            Canvas canvas = canvases[i];
            if (canvas == null || canvas.gameObject.scene != gameObject.scene)
                continue;

            Transform gameplayHud = FindDeepChildExact(canvas.transform, "HUD");
            if (gameplayHud == null)
                continue;

            Transform prompt = FindDeepChildExact(gameplayHud, "Interactive text");
            if (TryAssignHudPrompt(prompt))
                return;
        }
    }

    private bool TryAssignHudPrompt(Transform prompt)
    {
        if (prompt == null)
            return false;

        TMP_Text promptText = prompt.GetComponent<TMP_Text>();
        // Falls back to a text component on a child, inactive ones included.
        if (promptText == null)
            promptText = prompt.GetComponentInChildren<TMP_Text>(true);
        if (promptText == null)
            return false;

        interactionPromptRoot = prompt.gameObject;
        interactionPromptText = promptText;
        return true;
    }

    /// <summary>
    /// Depth-first and case-insensitive: the root itself is checked first, then its children in
    /// order, and the first match is returned.
    /// </summary>
    private static Transform FindDeepChildExact(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
            return null;

        if (string.Equals(root.name, childName, System.StringComparison.OrdinalIgnoreCase))
            return root;

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindDeepChildExact(root.GetChild(i), childName);
            if (found != null)
                return found;
        }

        return null;
    }

    private GameObject GetPromptRoot()
    {
        if (interactionPromptRoot != null)
            return interactionPromptRoot;
        return null;
    }

    private TMP_Text GetPromptText()
    {
        if (interactionPromptText != null)
            return interactionPromptText;
        return null;
    }

    private string GetPromptMessage()
    {
        switch (pickupType)
        {
            case LootPickupType.Gold:
                return "Нажмите [E], чтобы подобрать монеты";
            case LootPickupType.Arrows:
                return "Нажмите [E], чтобы подобрать стрелы";
            case LootPickupType.HealingPotion:
                return "Нажмите [E], чтобы подобрать зелье";
            default:
                return "Нажмите [E]";
        }
    }

    private float GetPlayerDistance()
    {
        // With no player, an infinite distance is returned, which ranks this pickup furthest away.
        if (currentPlayerTransform == null)
            return float.PositiveInfinity;

        Vector3 toPlayer = currentPlayerTransform.position - transform.position;
        // Height is dropped so only the ground-plane distance counts.
        toPlayer.y = 0f;
        return toPlayer.magnitude;
    }

    private void ClearCurrentPlayer()
    {
        currentPlayerObject = null;
        currentPlayerTransform = null;
        // Also hides the prompt, so leaving range removes the text at once.
        HidePrompt();
    }

    private void HidePrompt()
    {
        InteractionInputArbiter.ClearOwner(this);
        InteractionPromptArbiter.Hide(this);
    }
}
