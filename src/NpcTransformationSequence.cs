/*
 * Turns a friendly NPC into a boss on cue. BeginTransformation starts a timed coroutine that
 * silences and hides the ally under fog and camera shake, then reveals and places the enemy root,
 * shows the boss UI, lets the boss fight and tells the encounter controller the battle began.
 * ApplyCompletedState skips all of that and puts the scene straight into its after-battle state.
 * While the component is enabled, the boss HealthComponent's death event hides the boss UI and
 * marks the encounter completed.
 */
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class NpcTransformationSequence : MonoBehaviour
{
    [Header("Encounter")]
    [SerializeField] ConsequenceEncounterController encounterController;

    [Header("Roots")]
    [SerializeField] GameObject allyRoot;
    [SerializeField] GameObject enemyRoot;

    [Header("NPC")]
    [SerializeField] EnemyAIBase allyAi;
    [SerializeField] Animator allyAnimator;

    [Header("Boss")]
    [SerializeField] ConsequenceBossAI bossAi;
    [SerializeField] HealthComponent bossHealth;

    [Header("Effects")]
    [SerializeField] ParticleSystem transformationFog;
    [SerializeField] BossEncounterPresentation bossPresentation;
    [SerializeField] CameraShakeController cameraShake;
    [SerializeField] bool alignEnemyToAllyPosition = true;
    [SerializeField] string allyPainTrigger = "Knockdown";
    [SerializeField] float allyPainLeadTime = 0.45f;
    [SerializeField] float hideAllyDelay = 0.45f;
    [SerializeField] float enemyRevealDelay = 2f;
    [SerializeField] string bossDisplayName = "Искажённый рыцарь";
    [SerializeField] float bossPresentationDelay = 0.2f;
    [SerializeField] float bossAggroDelay = 1.1f;
    [SerializeField] bool alignFogToAllyPosition = true;

    /// <summary>
    /// Set by either entry point and never cleared, so a second BeginTransformation, or one after
    /// ApplyCompletedState, only logs a warning.
    /// </summary>
    bool transformationStarted;

    void Reset()
    {
        encounterController = GetComponent<ConsequenceEncounterController>();
        allyRoot = gameObject;
        allyAi = GetComponent<EnemyAIBase>();
        allyAnimator = GetComponentInChildren<Animator>(true);
    }

    void OnEnable()
    {
        // References are resolved before subscribing, so a boss health found on the enemy root is
        // hooked up even when its field was left empty.
        ResolveReferences();

        if (bossHealth != null)
            bossHealth.OnDeath += HandleBossDeath;
    }

    void OnDisable()
    {
        if (bossHealth != null)
            bossHealth.OnDeath -= HandleBossDeath;

        StopTransformationFog();
    }

    public void BeginTransformation()
    {
        if (transformationStarted)
        {
            Debug.LogWarning("NPC transformation was already started.", this);
            return;
        }

        ResolveReferences();

        // The enemy root is the only required reference; without it nothing changes and the
        // started flag stays false, so a later call can retry.
        if (enemyRoot == null)
        {
            Debug.LogError("Cannot transform NPC because Enemy Root is not assigned.", this);
            return;
        }

        transformationStarted = true;
        StartCoroutine(TransformationRoutine());
    }

    public void ApplyCompletedState()
    {
        ResolveReferences();
        // Marking started here turns any later BeginTransformation into a warning, so a restored
        // completed state cannot replay the sequence.
        transformationStarted = true;

        if (bossPresentation != null)
            bossPresentation.HideBoss();

        if (transformationFog != null)
            transformationFog.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        if (bossAi != null)
            bossAi.enabled = false;

        if (bossHealth != null)
            bossHealth.enabled = false;

        if (allyRoot != null)
            allyRoot.SetActive(false);

        if (enemyRoot != null)
            enemyRoot.SetActive(false);
    }

    /// <summary>
    /// Only empty fields are filled, so Inspector assignments take precedence; the boss AI and
    /// health lookups need enemyRoot, and the presentation falls back to the first instance found
    /// in the scene.
    /// </summary>
    void ResolveReferences()
    {
        if (encounterController == null)
            encounterController = GetComponent<ConsequenceEncounterController>();

        if (allyRoot == null)
            allyRoot = gameObject;

        if (allyAi == null && allyRoot != null)
            allyAi = allyRoot.GetComponent<EnemyAIBase>();

        if (allyAnimator == null && allyRoot != null)
            allyAnimator = allyRoot.GetComponentInChildren<Animator>(true);

        if (bossAi == null && enemyRoot != null)
            bossAi = enemyRoot.GetComponent<ConsequenceBossAI>();

        if (bossHealth == null && enemyRoot != null)
            bossHealth = enemyRoot.GetComponent<HealthComponent>();

        if (bossPresentation == null)
            bossPresentation = FindFirstObjectByType<BossEncounterPresentation>();
    }

    /// <summary>
    /// With the default timing of 0.45 + 0.45 + 2 + 0.2 + 1.1 seconds, the boss may attack about
    /// 4.2 s after the call; each of the first four waits is skipped when its delay is zero or
    /// negative.
    /// </summary>
    IEnumerator TransformationRoutine()
    {
        DisableAllyAi();
        // The trigger fires only if the animator has a Trigger parameter of that name, so a
        // controller without one is left alone.
        TriggerIfPresent(allyAnimator, allyPainTrigger);

        if (allyPainLeadTime > 0f)
            yield return new WaitForSeconds(allyPainLeadTime);

        if (transformationFog != null)
        {
            AlignTransformationFog();
            transformationFog.Play(true);
        }

        if (cameraShake != null)
            cameraShake.Shake();

        if (hideAllyDelay > 0f)
            yield return new WaitForSeconds(hideAllyDelay);

        // Colliders go off first so nothing can hit or block the ally while the renderer-only path
        // leaves it active.
        DisableAllyColliders();

        // A root that holds this component would stop this routine if deactivated, so such an
        // ally is hidden by turning off its shown renderers instead.
        if (allyRoot != null && transform.IsChildOf(allyRoot.transform))
        {
            foreach (Renderer allyRenderer in allyRoot.GetComponentsInChildren<Renderer>())
                allyRenderer.enabled = false;
        }
        else if (allyRoot != null)
        {
            allyRoot.SetActive(false);
        }

        if (enemyRevealDelay > 0f)
            yield return new WaitForSeconds(enemyRevealDelay);

        AlignEnemyRoot();

        if (enemyRoot != null)
            enemyRoot.SetActive(true);

        if (bossPresentationDelay > 0f)
            yield return new WaitForSeconds(bossPresentationDelay);

        if (bossPresentation != null)
            bossPresentation.ShowBoss(bossDisplayName, bossHealth);

        // Unlike the earlier waits this one always yields, clamping a negative delay to zero.
        yield return new WaitForSeconds(Mathf.Max(0f, bossAggroDelay));

        if (bossAi != null)
            bossAi.AllowCombat();

        if (encounterController != null)
            encounterController.MarkConsequenceBattleStarted();

        StopTransformationFog();
    }

    void StopTransformationFog()
    {
        if (transformationFog != null)
            transformationFog.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    void DisableAllyAi()
    {
        if (allyAi != null)
            allyAi.enabled = false;
    }

    void DisableAllyColliders()
    {
        if (allyRoot == null)
            return;

        Collider[] colliders = allyRoot.GetComponentsInChildren<Collider>(true);

        foreach (Collider col in colliders)
        {
            if (col != null)
                col.enabled = false;
        }
    }

    void AlignTransformationFog()
    {
        // Only the horizontal position follows the ally and the fog keeps its height, e.g. ally at
        // (4, 1, 7) and fog at (0, 0.2, 0) puts the fog at (4, 0.2, 7).
        if (!alignFogToAllyPosition || transformationFog == null || allyRoot == null)
            return;

        Transform fogTransform = transformationFog.transform;
        Vector3 fogPosition = fogTransform.position;
        Vector3 allyPosition = allyRoot.transform.position;

        fogTransform.position = new Vector3(allyPosition.x, fogPosition.y, allyPosition.z);
    }

    void AlignEnemyRoot()
    {
        // As with the fog, the enemy keeps its own y but takes the ally's x and z and its full
        // rotation, while the root is still inactive.
        if (!alignEnemyToAllyPosition || enemyRoot == null || allyRoot == null)
            return;

        Transform enemyTransform = enemyRoot.transform;
        Vector3 enemyPosition = enemyTransform.position;
        Vector3 allyPosition = allyRoot.transform.position;

        enemyTransform.position = new Vector3(
            allyPosition.x,
            enemyPosition.y,
            allyPosition.z);

        enemyTransform.rotation = allyRoot.transform.rotation;
    }

    /// <summary>
    /// Called through OnDeath, which requires bossHealth to have been set when OnEnable ran.
    /// </summary>
    void HandleBossDeath(DamageInfo damageInfo)
    {
        if (bossPresentation != null)
            bossPresentation.HideBoss();

        if (encounterController != null)
            encounterController.MarkEncounterCompleted();
    }

    /// <summary>
    /// A name is set only if the animator has a Trigger parameter with that exact name; a blank
    /// name or a missing animator does nothing.
    /// </summary>
    static void TriggerIfPresent(Animator animator, string triggerName)
    {
        if (animator == null || string.IsNullOrWhiteSpace(triggerName))
            return;

        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.type == AnimatorControllerParameterType.Trigger
                && parameter.name == triggerName)
            {
                animator.SetTrigger(triggerName);
                return;
            }
        }
    }
}
