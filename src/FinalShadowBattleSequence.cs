/*
 * Runs the final shadow boss encounter, from the shadow's arrival to the return to the main menu.
 * BeginShadowSpawn starts a coroutine that places and activates the shadow, snaps it onto the
 * NavMesh and plays the spawn fog, then shows the boss bar, enables combat and hands control to
 * the encounter controller. When the shadow's HealthComponent raises OnDeath, the ending coroutine
 * locks the player, clears summons and plays effects at the player. It then swaps the player's
 * renderers for an inert shadow copy, shows the ending panel, fades out and loads the menu. All
 * waits use real time, so both sequences keep running when Time.timeScale is zero, and the
 * spawnStarted and endingStarted flags let each one start at most once per instance.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public sealed class FinalShadowBattleSequence : MonoBehaviour
{
    /// <summary>
    /// Exact name of a child transform under the player; ResolveReflectionPotionEffect retargets
    /// playerSecondPotionVfx to the first ParticleSystem found under the first transform with this
    /// name.
    /// </summary>
    private const string ReflectionPotionEffectName = "Gold aura";

    [Header("Encounter")]
    [SerializeField] private FinalShadowEncounterController encounterController;
    [SerializeField] private PlayerStoryLock playerStoryLock;
    [SerializeField] private PlayerHealth playerHealth;
    [SerializeField] private Transform playerTransform;

    [Header("Shadow")]
    [SerializeField] private GameObject playerShadowRoot;
    [SerializeField] private Transform shadowSpawnPoint;
    /// <summary>
    /// When true and no spawn point is set, the shadow copies the player's position and rotation;
    /// otherwise it falls back to its own transform, then to this object's.
    /// </summary>
    [SerializeField] private bool usePlayerPositionIfSpawnPointMissing = true;
    [SerializeField] private PlayerShadowBossAI playerShadowBossAi;
    [SerializeField] private HealthComponent playerShadowHealth;
    [SerializeField] private EnemySummoner enemySummoner;

    [Header("Presentation")]
    [SerializeField] private BossEncounterPresentation bossPresentation;
    [SerializeField] private CameraShakeController cameraShake;
    [SerializeField] private bool alignShadowFogToSpawnPosition = true;
    [SerializeField] private ParticleSystem shadowSpawnFog;
    [SerializeField] private ParticleSystem playerSecondPotionVfx;
    [SerializeField] private ParticleSystem endingFogVfx;
    [SerializeField] private string bossDisplayName = "Тень";
    /// <summary>
    /// Real-time seconds; zero or negative skips the wait. spawnFogDelay and introductionDelay run
    /// back to back, so the defaults give 1 + 0.75 = 1.75 s between fog and boss bar, then
    /// aggroDelay adds 1 s before combat.
    /// </summary>
    [SerializeField] private float spawnFogDelay = 1f;
    [SerializeField] private float introductionDelay = 0.75f;
    [SerializeField] private float aggroDelay = 1f;

    [Header("Ending")]
    [SerializeField] private GameObject endingPanel;
    [SerializeField] private TMP_Text endingText;
    [SerializeField] private string endingMessage = "The cycle begins again.";
    [SerializeField] private float postDefeatDelay = 1.4f;
    [SerializeField] private float endingDisplayDuration = 4f;
    [SerializeField] private float fadeOutDuration = 1.5f;
    [SerializeField] private float fadeInDuration = 0.5f;
    [SerializeField] private string mainMenuSceneName = "MainMenu";
    [SerializeField] private bool useLoadingScene = true;
    [SerializeField] private string loadingSceneName = "LoadingScene";
    [SerializeField] private GameObject finalShadowVisualPrefab;
    [SerializeField] private float finalShadowSpawnDelay = 0.65f;
    [SerializeField] private float finalPauseBeforeFade = 1.1f;
    /// <summary>
    /// When true the ending waits for an interact or E press, and endingDisplayDuration is not
    /// used.
    /// </summary>
    [SerializeField] private bool waitForInputBeforeExit = true;
    [SerializeField] private float endingExitPromptDelay = 2f;
    [SerializeField] private string endingExitPromptMessage = "Нажмите [E], чтобы выйти";

    [Header("Ending UI Cleanup")]
    [SerializeField] private GameObject hudRootToHide;
    /// <summary>
    /// The search runs only while hudRootToHide is unassigned, so an Inspector value always wins.
    /// </summary>
    [SerializeField] private bool autoFindHudRootToHide = true;

    /// <summary>
    /// Both flags are set before any yield, so a second call in the same frame cannot start a
    /// duplicate sequence.
    /// </summary>
    private bool spawnStarted;
    private bool endingStarted;
    /// <summary>
    /// Filled on the first hide and reused afterwards; an empty array is treated as unfilled and
    /// searched again.
    /// </summary>
    private Renderer[] cachedPlayerRenderers;
    private PlayerInputReader playerInputReader;

    /// <summary>
    /// Editor defaults when the component is added or reset; playerTransform is taken from
    /// whichever PlayerHealth the scene search returns.
    /// </summary>
    private void Reset()
    {
        encounterController = GetComponent<FinalShadowEncounterController>();
        playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        playerHealth = FindFirstObjectByType<PlayerHealth>();
        playerTransform = playerHealth != null ? playerHealth.transform : null;
    }

    private void Awake()
    {
        ResolveReferences();

        if (playerHealth == null)
        {
            playerHealth = FindFirstObjectByType<PlayerHealth>();
        }

        // The input reader is resolved only here, not in ResolveReferences, so
        // WasEndingExitPressed depends on it being present at Awake.
        if (playerInputReader == null)
        {
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();
        }

        if (playerTransform == null && playerHealth != null)
        {
            playerTransform = playerHealth.transform;
        }

        // Reached only when the scene-wide search in ResolveReferences found no PlayerStoryLock at
        // all.
        if (playerStoryLock == null && playerTransform != null)
        {
            playerStoryLock = playerTransform.GetComponent<PlayerStoryLock>();
        }

        // The shadow stays inactive until ShadowSpawnRoutine places and activates it.
        if (playerShadowRoot != null)
        {
            playerShadowRoot.SetActive(false);
        }

        if (endingPanel != null)
        {
            endingPanel.SetActive(false);
        }

        ResolveReflectionPotionEffect();
    }

    /// <summary>
    /// Subscribes whatever playerShadowHealth holds at enable time; Awake runs first on this
    /// object, so a health found on playerShadowRoot there is included.
    /// </summary>
    private void OnEnable()
    {
        if (playerShadowHealth != null)
        {
            playerShadowHealth.OnDeath += HandleShadowDeath;
        }
    }

    private void OnDisable()
    {
        if (playerShadowHealth != null)
        {
            playerShadowHealth.OnDeath -= HandleShadowDeath;
        }
    }

    /// <summary>
    /// Public entry point for the encounter. Repeated calls are ignored, and references are
    /// re-resolved before the coroutine starts so late-spawned scene objects are picked up.
    /// </summary>
    public void BeginShadowSpawn()
    {
        if (spawnStarted)
        {
            return;
        }

        ResolveReferences();
        spawnStarted = true;
        StartCoroutine(ShadowSpawnRoutine());
    }

    private void ResolveReferences()
    {
        if (encounterController == null)
        {
            encounterController = GetComponent<FinalShadowEncounterController>();
        }

        if (playerStoryLock == null)
        {
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        }

        if (playerHealth == null)
        {
            playerHealth = FindFirstObjectByType<PlayerHealth>();
        }

        if (playerTransform == null && playerHealth != null)
        {
            playerTransform = playerHealth.transform;
        }

        if (playerShadowBossAi == null && playerShadowRoot != null)
        {
            playerShadowBossAi = playerShadowRoot.GetComponent<PlayerShadowBossAI>();
        }

        if (playerShadowHealth == null && playerShadowRoot != null)
        {
            playerShadowHealth = playerShadowRoot.GetComponent<HealthComponent>();
        }

        if (enemySummoner == null)
        {
            enemySummoner = GetComponent<EnemySummoner>();
        }

        if (bossPresentation == null)
        {
            bossPresentation = FindFirstObjectByType<BossEncounterPresentation>();
        }

        // At runtime a missing presentation is created on a new scene object, so ShowBoss and
        // HideBoss always have a target in play mode.
        if (bossPresentation == null && Application.isPlaying)
        {
            var bossPresentationObject = new GameObject("Boss Encounter Presentation");
            bossPresentation = bossPresentationObject.AddComponent<BossEncounterPresentation>();
        }

        if (cameraShake == null)
        {
            cameraShake = FindFirstObjectByType<CameraShakeController>();
        }

        ResolveReflectionPotionEffect();
        ResolveHudRootToHide();
    }

    private IEnumerator ShadowSpawnRoutine()
    {
        if (playerStoryLock != null)
        {
            // This lock freezes the player for the introduction and is paired with the PopLock
            // below, which runs after combat is allowed.
            playerStoryLock.PushLock();
        }

        var spawnPosition = ResolveShadowSpawnPosition();
        var spawnRotation = ResolveShadowSpawnRotation();

        if (playerShadowRoot != null)
        {
            // The transform is set before activation so the shadow never appears at its old spot.
            // The NavMesh snap comes after activation so an enabled agent can be warped.
            playerShadowRoot.transform.SetPositionAndRotation(spawnPosition, spawnRotation);
            playerShadowRoot.SetActive(true);
            SnapShadowToNavMesh();
        }

        // Combat is switched off right after activation so the shadow cannot act during the fog
        // and introduction delays.
        playerShadowBossAi?.DisableCombat();

        if (shadowSpawnFog != null)
        {
            AlignShadowSpawnFog(spawnPosition);
            PlayParticleSystem(shadowSpawnFog);
        }

        if (spawnFogDelay > 0f)
        {
            yield return new WaitForSecondsRealtime(spawnFogDelay);
        }

        if (introductionDelay > 0f)
        {
            yield return new WaitForSecondsRealtime(introductionDelay);
        }

        bossPresentation?.ShowBoss(bossDisplayName, playerShadowHealth);

        cameraShake?.Shake();

        if (aggroDelay > 0f)
        {
            yield return new WaitForSecondsRealtime(aggroDelay);
        }

        // Order matters: combat is enabled, the player is released and only then is the controller
        // told the battle has started.
        playerShadowBossAi?.AllowCombat();

        if (playerStoryLock != null)
        {
            playerStoryLock.PopLock();
        }

        encounterController?.StartFinalBattle();
    }

    /// <summary>
    /// Exposes the same fallback chain the spawn routine uses, so callers see the exact position
    /// the shadow will take.
    /// </summary>
    public Vector3 GetShadowSpawnPosition()
    {
        return ResolveShadowSpawnPosition();
    }

    private Vector3 ResolveShadowSpawnPosition()
    {
        if (shadowSpawnPoint != null)
        {
            return shadowSpawnPoint.position;
        }

        if (usePlayerPositionIfSpawnPointMissing && playerTransform != null)
        {
            return playerTransform.position;
        }

        return playerShadowRoot != null ? playerShadowRoot.transform.position : transform.position;
    }

    private Quaternion ResolveShadowSpawnRotation()
    {
        if (shadowSpawnPoint != null)
        {
            return shadowSpawnPoint.rotation;
        }

        if (usePlayerPositionIfSpawnPointMissing && playerTransform != null)
        {
            return playerTransform.rotation;
        }

        return playerShadowRoot != null ? playerShadowRoot.transform.rotation : transform.rotation;
    }

    /// <summary>
    /// Only X and Z follow the spawn point, so the fog keeps its authored height: fog at (0, 2, 0)
    /// with a spawn at (5, 0, 3) moves to (5, 2, 3).
    /// </summary>
    private void AlignShadowSpawnFog(Vector3 spawnPosition)
    {
        if (!alignShadowFogToSpawnPosition || shadowSpawnFog == null)
        {
            return;
        }

        var fogTransform = shadowSpawnFog.transform;
        var fogPosition = fogTransform.position;
        fogTransform.position = new Vector3(spawnPosition.x, fogPosition.y, spawnPosition.z);
    }

    private void SnapShadowToNavMesh()
    {
        if (playerShadowRoot == null)
        {
            return;
        }

        // Searches within 4 units for the nearest NavMesh point on any area. On a miss the shadow
        // stays where it was and only a warning is logged.
        if (!NavMesh.SamplePosition(playerShadowRoot.transform.position, out var navHit, 4f, NavMesh.AllAreas))
        {
            Debug.LogWarning("Player Shadow spawn point is not close to NavMesh, so the shadow may not move.", this);
            return;
        }

        playerShadowRoot.transform.position = navHit.position;

        var agent = playerShadowRoot.GetComponent<NavMeshAgent>();
        if (agent != null && agent.enabled)
        {
            // Warp also moves the agent's own simulated position to the sampled point, so the
            // agent starts from the same place as the transform.
            agent.Warp(navHit.position);
        }
    }

    private void HandleShadowDeath(DamageInfo damageInfo)
    {
        // If the player is already dead when the shadow dies, no victory ending, bar hiding or
        // defeat marking happens.
        if (playerHealth != null && playerHealth.IsDead)
        {
            return;
        }

        bossPresentation?.HideBoss();

        encounterController?.MarkFinalBossDefeated();

        // Bar hiding and MarkFinalBossDefeated still run on a repeated death event; only the
        // ending coroutine is guarded.
        if (!endingStarted)
        {
            StartCoroutine(EndingRoutine());
        }
    }

    private IEnumerator EndingRoutine()
    {
        endingStarted = true;

        encounterController?.RequestEnding();

        if (playerStoryLock != null)
        {
            playerStoryLock.PushLock();
        }

        // Summons are cleared before the post-defeat delay so nothing can attack the locked player
        // during the ending.
        ClearEndingSummons();

        if (postDefeatDelay > 0f)
        {
            yield return new WaitForSecondsRealtime(postDefeatDelay);
        }

        AlignEndingEffectsToPlayer();
        ResolveReflectionPotionEffect();
        PlayParticleSystem(playerSecondPotionVfx);
        PlayParticleSystem(endingFogVfx);

        if (finalShadowSpawnDelay > 0f)
        {
            yield return new WaitForSecondsRealtime(finalShadowSpawnDelay);
        }

        // The player's renderers are hidden in the same frame the shadow copy spawns at the
        // player's pose, so the copy visibly replaces the player.
        HidePlayerRenderers();
        SpawnFinalShadowVisual();

        if (finalPauseBeforeFade > 0f)
        {
            yield return new WaitForSecondsRealtime(finalPauseBeforeFade);
        }

        ShowEndingPanel();

        // Either waits for the exit press or, if that is off, for a fixed time; with both off the
        // fade starts right after the panel appears.
        if (waitForInputBeforeExit)
        {
            yield return WaitForEndingExitInput();
        }
        else if (endingDisplayDuration > 0f)
        {
            yield return new WaitForSecondsRealtime(endingDisplayDuration);
        }

        // The encounter is marked completed only after the fade-out finishes, and just before the
        // scene load.
        yield return SceneFadeController.FadeOut(fadeOutDuration);

        encounterController?.MarkEncounterCompleted();

        yield return LoadMainMenuRoutine();
    }

    private IEnumerator LoadMainMenuRoutine()
    {
        // Reset because the sequence ran on real-time waits and the time scale may have been zero;
        // it is also reset on the error path.
        Time.timeScale = 1f;

        // If the menu scene is missing from Build Settings, the coroutine stops here and the game
        // stays on the faded-out screen.
        if (string.IsNullOrWhiteSpace(mainMenuSceneName) || !Application.CanStreamedLevelBeLoaded(mainMenuSceneName))
        {
            Debug.LogError($"{nameof(FinalShadowBattleSequence)}: Main menu scene '{mainMenuSceneName}' is not available in Build Settings.", this);
            yield break;
        }

        // With a usable loading scene, the menu is stored as the transition target and the loading
        // scene is opened instead. The fade-in is prepared on both paths.
        if (useLoadingScene && !string.IsNullOrWhiteSpace(loadingSceneName) && Application.CanStreamedLevelBeLoaded(loadingSceneName))
        {
            SceneTransitionData.SetTarget(mainMenuSceneName, "");
            SceneFadeController.PrepareFadeInOnNextSceneLoad(fadeInDuration);
            SceneManager.LoadScene(loadingSceneName);
            yield break;
        }

        SceneFadeController.PrepareFadeInOnNextSceneLoad(fadeInDuration);
        SceneManager.LoadScene(mainMenuSceneName);
    }

    /// <summary>
    /// The HUD is hidden only when an ending panel exists to replace it.
    /// </summary>
    private void ShowEndingPanel()
    {
        if (endingPanel == null)
        {
            return;
        }

        HideHudForEnding();
        endingPanel.SetActive(true);

        if (endingText != null)
        {
            endingText.text = endingMessage;
        }
    }

    private IEnumerator WaitForEndingExitInput()
    {
        if (endingExitPromptDelay > 0f)
        {
            yield return new WaitForSecondsRealtime(endingExitPromptDelay);
        }

        ShowEndingExitPrompt();
        // Skipping a frame after the prompt means a press is only counted from the following frame
        // onward.
        yield return null;

        while (!WasEndingExitPressed())
        {
            yield return null;
        }
    }

    private void ShowEndingExitPrompt()
    {
        if (endingText == null)
        {
            return;
        }

        // The prompt is appended under the message in a TextMeshPro size tag, so it renders at 70%
        // of the message's size.
        endingText.text = endingMessage + "\n\n<size=70%>" + endingExitPromptMessage + "</size>";
    }

    /// <summary>
    /// Accepts either the player's interact input or a direct E key press from the Input System;
    /// Keyboard.current is null when no keyboard is connected.
    /// </summary>
    private bool WasEndingExitPressed()
    {
        if (playerInputReader != null && playerInputReader.InteractPressed)
        {
            return true;
        }

        return UnityEngine.InputSystem.Keyboard.current != null &&
               UnityEngine.InputSystem.Keyboard.current.eKey.wasPressedThisFrame;
    }

    private static void PlayParticleSystem(ParticleSystem particleSystem)
    {
        if (particleSystem == null)
        {
            return;
        }

        // The object is activated first because a particle system on an inactive object does not
        // play; Play(true) also starts child systems.
        particleSystem.gameObject.SetActive(true);
        particleSystem.Play(true);
    }

    private void AlignEndingEffectsToPlayer()
    {
        if (playerTransform == null)
        {
            return;
        }

        ResolveReflectionPotionEffect();
        AlignParticleSystemToPosition(playerSecondPotionVfx, playerTransform.position);
        AlignParticleSystemToPosition(endingFogVfx, playerTransform.position);
    }

    /// <summary>
    /// Keeps the current effect if it already sits under the named transform. Otherwise it adopts a
    /// named child of the player, and keeps the Inspector value if none is found.
    /// </summary>
    private void ResolveReflectionPotionEffect()
    {
        if (playerTransform == null)
        {
            return;
        }

        if (IsParticleUnderNamedRoot(playerSecondPotionVfx, ReflectionPotionEffectName))
        {
            return;
        }

        var namedEffect = FindNamedPlayerParticleSystem(ReflectionPotionEffectName);
        if (namedEffect != null)
        {
            playerSecondPotionVfx = namedEffect;
        }
    }

    /// <summary>
    /// Search order is depth-first and includes the player root and inactive children. The first
    /// name match decides the result, even when no ParticleSystem lies under it.
    /// </summary>
    private ParticleSystem FindNamedPlayerParticleSystem(string effectName)
    {
        foreach (var child in playerTransform.GetComponentsInChildren<Transform>(true))
        {
            if (child == null || child.name != effectName)
            {
                continue;
            }

            return child.GetComponentInChildren<ParticleSystem>(true);
        }

        return null;
    }

    /// <summary>
    /// Walks from the particle's own transform up through every ancestor; a null particle yields
    /// false.
    /// </summary>
    private static bool IsParticleUnderNamedRoot(ParticleSystem particle, string effectName)
    {
        for (var current = particle != null ? particle.transform : null; current != null; current = current.parent)
        {
            if (current.name == effectName)
            {
                return true;
            }
        }

        return false;
    }

    private static void AlignParticleSystemToPosition(ParticleSystem particleSystem, Vector3 targetPosition)
    {
        if (particleSystem == null)
        {
            return;
        }

        var effectTransform = particleSystem.transform;
        var effectPosition = effectTransform.position;
        // Only X and Z are moved, so each effect keeps its authored height while centring on the
        // player.
        effectTransform.position = new Vector3(targetPosition.x, effectPosition.y, targetPosition.z);
    }

    /// <summary>
    /// Builds a purely visual copy: it is excluded as a combat target, its AI and health are
    /// switched off and every collider, including inactive ones, is disabled.
    /// </summary>
    private void SpawnFinalShadowVisual()
    {
        if (finalShadowVisualPrefab == null || playerTransform == null)
        {
            return;
        }

        var spawned = Instantiate(finalShadowVisualPrefab, playerTransform.position, playerTransform.rotation);
        if (spawned.GetComponent<CombatTargetIgnore>() == null)
        {
            spawned.AddComponent<CombatTargetIgnore>();
        }

        var ai = spawned.GetComponent<EnemyAIBase>();
        if (ai != null)
        {
            ai.enabled = false;
        }

        var health = spawned.GetComponent<HealthComponent>();
        if (health != null)
        {
            health.enabled = false;
        }

        var colliders = spawned.GetComponentsInChildren<Collider>(true);
        foreach (var collider in colliders)
        {
            if (collider != null)
            {
                collider.enabled = false;
            }
        }
    }

    /// <summary>
    /// Clears the summoner's own list first, then destroys any remaining SummonedEnemyRuntime in
    /// the scene, including ones this summoner does not track.
    /// </summary>
    private void ClearEndingSummons()
    {
        if (enemySummoner != null)
        {
            enemySummoner.ClearSummons(true);
        }

        var summonedRuntimes = FindObjectsByType<SummonedEnemyRuntime>(FindObjectsSortMode.None);
        foreach (var runtime in summonedRuntimes)
        {
            if (runtime == null)
            {
                continue;
            }

            runtime.StopSummon();
            Destroy(runtime.gameObject);
        }
    }

    private void HidePlayerRenderers()
    {
        if (playerTransform == null)
        {
            return;
        }

        if (cachedPlayerRenderers == null || cachedPlayerRenderers.Length == 0)
        {
            cachedPlayerRenderers = playerTransform.GetComponentsInChildren<Renderer>(true);
        }

        foreach (var renderer in cachedPlayerRenderers)
        {
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// If the ending panel is inside the HUD root, the root is left visible, because hiding it
    /// would also hide the panel.
    /// </summary>
    private void HideHudForEnding()
    {
        ResolveHudRootToHide();

        if (hudRootToHide == null)
        {
            return;
        }

        if (endingPanel != null && endingPanel.transform.IsChildOf(hudRootToHide.transform))
        {
            Debug.LogWarning($"{nameof(FinalShadowBattleSequence)}: HUD root was not hidden because ending panel is inside it.", this);
            return;
        }

        hudRootToHide.SetActive(false);
    }

    /// <summary>
    /// Prefers the PlayerHUDUI object and falls back to the DialogueUI object only when no HUD is
    /// found.
    /// </summary>
    private void ResolveHudRootToHide()
    {
        if (hudRootToHide != null || !autoFindHudRootToHide)
        {
            return;
        }

        var hudUi = FindFirstObjectByType<PlayerHUDUI>();
        if (hudUi != null)
        {
            hudRootToHide = hudUi.gameObject;
            return;
        }

        var dialogueUi = FindFirstObjectByType<DialogueUI>();
        if (dialogueUi != null)
        {
            hudRootToHide = dialogueUi.gameObject;
        }
    }
}

/// <summary>
/// A concrete serializable subclass lets an event carrying a FinalShadowEncounterState be stored
/// and wired in the Inspector.
/// </summary>
[System.Serializable]
public sealed class FinalShadowEncounterStateEvent : UnityEvent<FinalShadowEncounterState>
{
}
