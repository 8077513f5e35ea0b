/*
 * Turns shoot input into crossbow shots. Update reads the input reader, and TryShoot gates the
 * shot through CanShoot, then spends ammo, locks movement, swaps the back crossbow for the hand
 * one and drives the chosen animator parameter. The arrow volley is spawned either by a timed
 * coroutine or by an external call to SpawnArrow such as an animation event, and
 * EndShootAfterDelay later restores the idle state. The isShooting, waitingForAnimationSpawn and
 * arrowSpawnedThisShot flags together keep each shot to one volley. Scene shooting permission is
 * applied on Start and on every scene load, then again one frame later, and the death and respawn
 * handlers reset the shot state.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using System.Collections.Generic;

public class PlayerCrossbowShooter : MonoBehaviour
{
    /// <summary>
    /// Also listed among the fallback names in SelectBestShootParameter.
    /// </summary>
    private const string DefaultShootParameterName = "Shoot";
    /// <summary>
    /// Name hashes of every parameter on the animator, filled by CacheAnimatorParameters;
    /// HasAnimatorParameter looks names up here instead of scanning animator.parameters.
    /// </summary>
    private readonly HashSet<int> animatorParameterHashes = new HashSet<int>();

    [Header("Input")]
    [SerializeField] private PlayerInputReader inputReader;

    [Header("Stats")]
    [SerializeField] private CrossbowStats stats;

    [Header("Arrow Prefabs")]
    [Tooltip("Assign arrow prefabs here. Element 0 is the default arrow.")]
    [SerializeField] private GameObject[] arrowPrefabs;
    /// <summary>
    /// The setter only floors this at zero; GetSelectedArrowPrefab clamps it to the array when it
    /// is read, so an index past the end selects the last prefab.
    /// </summary>
    [SerializeField] private int currentArrowIndex = 0;

    [Header("Visual References")]
    [Tooltip("Assign Crossbow_Back here.")]
    [SerializeField] private GameObject crossbowBackObject;

    [Tooltip("Assign Crossbow_Hand here.")]
    [SerializeField] private GameObject crossbowHandObject;

    [Tooltip("Assign ShootPoint from the hand crossbow here.")]
    [SerializeField] private Transform shootPoint;

    [Tooltip("Optional recoil pivot. Leave empty to skip recoil.")]
    [SerializeField] private Transform recoilPivot;

    [Header("Animation")]
    [SerializeField] private Animator animator;
    /// <summary>
    /// When true and the shoot parameter exists, TryShoot starts no timed spawn and the volley
    /// waits for SpawnArrow to be called from outside.
    /// </summary>
    [SerializeField] private bool spawnArrowByAnimationEvent = false;

    [Header("Movement Lock")]
    [SerializeField] private PlayerMovement playerMovement;
    [SerializeField] private PlayerHealth playerHealth;
    [SerializeField] private Rigidbody playerRigidbody;
    /// <summary>
    /// Passed as the second argument of SetMovementLocked when a shot begins.
    /// </summary>
    [SerializeField] private bool lockRotationWhileShooting = false;

    [Header("Debug")]
    [SerializeField] private bool debugLogs;

    [Header("Scene Shooting Permission")]
    [Tooltip("Initial value for scenes opened directly. SceneTransitionTrigger overrides it during scene changes.")]
    [SerializeField] private bool canShootInCurrentZone = true;

    [SerializeField] private bool stickToEnemies = true;

    [Header("Ammo")]
    [SerializeField] private bool useAmmo = true;
    /// <summary>
    /// ApplyUpgradeProgress overwrites this with 24, 36 or 48.
    /// </summary>
    [SerializeField, Min(1)] private int maxAmmo = 24;

    [Header("Progression")]
    [SerializeField, Min(1)] private int upgradedDamage = 30;
    /// <summary>
    /// Multiplies the cooldown once the reload upgrade is applied, e.g. a 0.5 s cooldown becomes
    /// about 0.333 s.
    /// </summary>
    [SerializeField, Range(0.1f, 1f)] private float upgradedCooldownMultiplier = 0.66666667f;
    /// <summary>
    /// Clamped into 0..maxAmmo in Awake.
    /// </summary>
    [SerializeField] private int currentAmmo = 20;
    /// <summary>
    /// With a shoot point assigned and this on, spread is forced to zero, so every arrow in a
    /// volley flies along the shoot point's forward.
    /// </summary>
    [SerializeField] private bool useShootPointForwardOnly = true;
    /// <summary>
    /// Used by GetShootOrigin only when shootPoint is null.
    /// </summary>
    [SerializeField] private float fallbackShootHeight = 1.1f;
    [SerializeField] private float fallbackShootForwardOffset = 0.75f;
    [SerializeField] private string shootParameterName = DefaultShootParameterName;
    [SerializeField] private AnimatorControllerParameterType shootParameterType = AnimatorControllerParameterType.Trigger;
    /// <summary>
    /// Delay of the timed spawn path; negative values count as zero.
    /// </summary>
    [SerializeField] private float arrowSpawnDelay = 0.14f;
    /// <summary>
    /// isShooting stays true for this long, so it also blocks new shots regardless of cooldown. A
    /// timed spawn that lands after this has elapsed finds isShooting false and is ignored, so the
    /// spawn delay needs to be shorter.
    /// </summary>
    [SerializeField] private float shootingLockDuration = 0.35f;
    [SerializeField] private bool stopPlayerWhileShooting = true;

    [Header("Recoil")]
    [SerializeField] private float recoilDistance = 0.08f;
    [SerializeField] private float recoilOutDuration = 0.04f;
    [SerializeField] private float recoilReturnDuration = 0.09f;

    /// <summary>
    /// Cleared by DisableShooting and on death, set again by EnableShooting, on respawn and in
    /// OnDisable; it is checked separately from the zone permission, and both have to allow a shot.
    /// </summary>
    private bool isShootingEnabled = true;
    private bool isShooting;
    /// <summary>
    /// True while a shot in animation-event mode has not spawned its volley yet; SpawnArrow uses it
    /// to reject calls outside that window.
    /// </summary>
    private bool waitingForAnimationSpawn;
    private bool arrowSpawnedThisShot;
    private bool warnedMissingAnimator;
    private bool warnedMissingShootParameter;
    /// <summary>
    /// Set at the moment a shot starts, so the cooldown counts from the trigger press, not from
    /// arrow release.
    /// </summary>
    private float nextAllowedShotTime;
    /// <summary>
    /// Rest position captured once in Awake; every recoil starts from and returns to it, so
    /// repeated recoils cannot drift.
    /// </summary>
    private Vector3 recoilStartLocalPosition;
    private Coroutine shootRoutine;
    private Coroutine arrowSpawnRoutine;
    private Coroutine recoilRoutine;
    private Coroutine scenePermissionRoutine;
    private bool damageUpgradeApplied;
    private bool reloadUpgradeApplied;

    public event Action<int> OnAmmoChanged;
    public event Action OnShotFired;

    public bool CanShootInCurrentZone => canShootInCurrentZone;
    public bool IsShooting => isShooting;
    public int CurrentAmmo => currentAmmo;
    /// <summary>
    /// Never below 1, even if the serialized value is lower.
    /// </summary>
    public int MaxAmmo => Mathf.Max(1, maxAmmo);
    public bool DamageUpgradeApplied => damageUpgradeApplied;
    public bool ReloadUpgradeApplied => reloadUpgradeApplied;
    public bool UsesAmmo => useAmmo;

    public int CurrentArrowIndex
    {
        get => currentArrowIndex;
        set => currentArrowIndex = Mathf.Max(0, value);
    }

    /// <summary>
    /// Editor callback; fills references from this GameObject, with the animator also searched in
    /// children.
    /// </summary>
    void Reset()
    {
        inputReader = GetComponent<PlayerInputReader>();
        playerMovement = GetComponent<PlayerMovement>();
        playerHealth = GetComponent<PlayerHealth>();
        playerRigidbody = GetComponent<Rigidbody>();
        animator = GetComponent<Animator>();

        if (animator == null)
        {
            animator = GetComponentInChildren<Animator>();
        }
    }

    void Awake()
    {
        // Forces ammo use on regardless of the inspector value.
        useAmmo = true;
        // Must run before CacheAnimatorParameters, because the animator may only be found here.
        ResolveReferences();
        maxAmmo = Mathf.Max(1, maxAmmo);
        currentAmmo = Mathf.Clamp(currentAmmo, 0, maxAmmo);
        // Must precede any HasAnimatorParameter call, since that check reads the cache this fills.
        CacheAnimatorParameters();
        SelectBestShootParameter();

        if (recoilPivot != null)
        {
            recoilStartLocalPosition = recoilPivot.localPosition;
        }

        // The crossbow starts on the back.
        ShowBackCrossbow();
    }

    void OnEnable()
    {
        // Subscriptions are paired with the removals in OnDisable so a re-enabled component does
        // not receive events twice; playerHealth is already resolved in Awake, which runs before
        // OnEnable.
        SceneManager.sceneLoaded += HandleSceneLoaded;

        if (playerHealth != null)
        {
            playerHealth.OnDeath += HandlePlayerDeath;
            playerHealth.OnRespawn += HandlePlayerRespawn;
        }
    }

    void OnDisable()
    {
        SceneManager.sceneLoaded -= HandleSceneLoaded;

        if (playerHealth != null)
        {
            playerHealth.OnDeath -= HandlePlayerDeath;
            playerHealth.OnRespawn -= HandlePlayerRespawn;
        }

        // Pending shot, spawn and permission coroutines are cancelled, then EndShootAnimation
        // clears the shot flags, unlocks movement and shows the back crossbow.
        if (shootRoutine != null)
        {
            StopCoroutine(shootRoutine);
            shootRoutine = null;
        }

        if (arrowSpawnRoutine != null)
        {
            StopCoroutine(arrowSpawnRoutine);
            arrowSpawnRoutine = null;
        }

        if (scenePermissionRoutine != null)
        {
            StopCoroutine(scenePermissionRoutine);
            scenePermissionRoutine = null;
        }

        EndShootAnimation();
        // Re-enabling the component starts with shooting allowed, even if it was disabled while
        // dead.
        isShootingEnabled = true;
    }

    void Start()
    {
        // Applied immediately and again one frame later, so a permission object or transition
        // value not present on the first pass still takes effect.
        ApplyShootingPermissionForScene(SceneManager.GetActiveScene().name);
        RestartScenePermissionRoutine(SceneManager.GetActiveScene().name);
    }

    private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        ApplyShootingPermissionForScene(scene.name);
        RestartScenePermissionRoutine(scene.name);
    }

    private void RestartScenePermissionRoutine(string loadedSceneName)
    {
        if (scenePermissionRoutine != null)
        {
            StopCoroutine(scenePermissionRoutine);
        }

        // Cancelling the pending routine first leaves at most one delayed pass, for the most
        // recently loaded scene.
        scenePermissionRoutine = StartCoroutine(ApplyScenePermissionNextFrame(loadedSceneName));
    }

    private IEnumerator ApplyScenePermissionNextFrame(string loadedSceneName)
    {
        yield return null;
        ApplyShootingPermissionForScene(loadedSceneName);
        scenePermissionRoutine = null;
    }

    private void ApplyShootingPermissionForScene(string loadedSceneName)
    {
        // A SceneShootingPermission in the scene wins over transition data; the transition value
        // is still consumed and its result discarded. If neither exists, canShootInCurrentZone
        // keeps its current value.
        SceneShootingPermission sceneRule = FindSceneShootingPermission(loadedSceneName);

        if (sceneRule != null)
        {
            SetCanShootInCurrentZone(sceneRule.AllowShooting);
            SceneTransitionData.TryConsumeShootingPermission(loadedSceneName, out _);
            Log($"Scene shooting rule applied: {sceneRule.AllowShooting} for '{loadedSceneName}'.");
            return;
        }

        if (SceneTransitionData.TryConsumeShootingPermission(loadedSceneName, out bool allowShooting))
        {
            SetCanShootInCurrentZone(allowShooting);
            Log($"Transition shooting permission applied: {allowShooting} for '{loadedSceneName}'.");
        }
    }

    private static SceneShootingPermission FindSceneShootingPermission(string loadedSceneName)
    {
        // Searches every loaded object, inactive ones included, in unsorted order; the first
        // object whose scene name matches exactly is returned, so with several matches which one
        // wins is not defined.
        SceneShootingPermission[] permissions = FindObjectsByType<SceneShootingPermission>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int i = 0; i < permissions.Length; i++)
        {
            SceneShootingPermission permission = permissions[i];

            if (permission == null)
            {
                continue;
            }

            // Objects that are not in a valid scene are skipped before their scene name is
            // compared.
            if (!permission.gameObject.scene.IsValid())
            {
                continue;
            }

            if (string.Equals(permission.gameObject.scene.name, loadedSceneName, StringComparison.Ordinal))
            {
                return permission;
            }
        }

        return null;
    }

    void Update()
    {
        // Input is ignored entirely while dead or when no input reader was found.
        if (playerHealth != null && playerHealth.IsDead)
        {
            return;
        }

        if (inputReader == null)
        {
            return;
        }

        if (!inputReader.ShootPressed)
        {
            return;
        }

        Log("Shoot input pressed from PlayerInputReader.");
        TryShoot();
    }

    public void SetCanShootInCurrentZone(bool canShoot)
    {
        canShootInCurrentZone = canShoot;
    }

    /// <summary>
    /// Non-positive amounts are ignored. The total is clamped to MaxAmmo and the event fires even
    /// when the value did not change, e.g. 20 + 10 with a maximum of 24 gives 24.
    /// </summary>
    public void AddAmmo(int amount)
    {
        if (amount <= 0)
        {
            return;
        }

        currentAmmo = Mathf.Clamp(currentAmmo + amount, 0, MaxAmmo);
        OnAmmoChanged?.Invoke(currentAmmo);
    }

    public void SetAmmo(int amount)
    {
        // Negative amounts become 0 and values above MaxAmmo are cut to it.
        currentAmmo = Mathf.Clamp(amount, 0, MaxAmmo);
        OnAmmoChanged?.Invoke(currentAmmo);
    }

    public bool CanSpendAmmo()
    {
        if (!useAmmo)
        {
            return true;
        }

        // The cost comes from stats, or 1 without stats, so a cost of 2 needs at least 2 rounds.
        return currentAmmo >= GetAmmoCost();
    }

    public bool SpendAmmo()
    {
        // On failure nothing is deducted and no event fires.
        if (!CanSpendAmmo())
        {
            return false;
        }

        if (useAmmo)
        {
            currentAmmo -= GetAmmoCost();
            OnAmmoChanged?.Invoke(currentAmmo);
        }

        return true;
    }

    public void ApplyUpgradeProgress(bool damageUpgraded, bool reloadUpgraded, int quiverUpgradeLevel)
    {
        damageUpgradeApplied = damageUpgraded;
        reloadUpgradeApplied = reloadUpgraded;

        // The level is clamped to 0..2 first, so -1 gives 24 and 5 gives 48.
        maxAmmo = Mathf.Clamp(quiverUpgradeLevel, 0, 2) switch
        {
            1 => 36,
            2 => 48,
            _ => 24
        };

        // Ammo is only cut down to a lower maximum, never refilled, e.g. 40 rounds at level 0 drop
        // to 24; the event fires only when the value actually changed.
        int previousAmmo = currentAmmo;
        currentAmmo = Mathf.Clamp(currentAmmo, 0, MaxAmmo);

        if (currentAmmo != previousAmmo)
        {
            OnAmmoChanged?.Invoke(currentAmmo);
        }
    }

    public void DisableShooting()
    {
        isShootingEnabled = false;
    }

    public void EnableShooting()
    {
        isShootingEnabled = true;
    }

    public void ShowHandCrossbow()
    {
        SetCrossbowVisuals(showBack: false, showHand: true);
    }

    public void ShowBackCrossbow()
    {
        SetCrossbowVisuals(showBack: true, showHand: false);
    }

    /// <summary>
    /// Behaves exactly like ShowBackCrossbow.
    /// </summary>
    public void HideHandCrossbow()
    {
        SetCrossbowVisuals(showBack: true, showHand: false);
    }

    public void BeginShootLock()
    {
        if (!stopPlayerWhileShooting)
        {
            return;
        }

        if (playerMovement != null)
        {
            playerMovement.SetMovementLocked(true, lockRotationWhileShooting);
        }

        // Horizontal velocity is zeroed but the vertical part is kept, so a falling player keeps
        // falling; angular velocity is also cleared.
        if (playerRigidbody != null)
        {
            Vector3 velocity = playerRigidbody.linearVelocity;
            playerRigidbody.linearVelocity = new Vector3(0f, velocity.y, 0f);
            playerRigidbody.angularVelocity = Vector3.zero;
        }

        Log("Player movement locked for crossbow shot.");
    }

    public void EndShootLock()
    {
        // While dead, movement lock is left untouched.
        if (playerHealth != null && playerHealth.IsDead)
        {
            return;
        }

        if (playerMovement != null)
        {
            playerMovement.SetMovementLocked(false, false);
        }

        Log("Player movement unlocked after crossbow shot.");
    }

    public void EndShootAnimation()
    {
        waitingForAnimationSpawn = false;
        arrowSpawnedThisShot = false;
        isShooting = false;

        // Only a Bool parameter needs clearing; a Trigger resets itself once consumed.
        if (shootParameterType == AnimatorControllerParameterType.Bool && HasAnimatorParameter(shootParameterName))
        {
            animator.SetBool(shootParameterName, false);
        }

        EndShootLock();
        ShowBackCrossbow();
    }

    /// <summary>
    /// Public so an animation event or the timed coroutine can call it; the guards below allow at
    /// most one volley per active shot.
    /// </summary>
    public void SpawnArrow()
    {
        if (playerHealth != null && playerHealth.IsDead)
        {
            Log("SpawnArrow ignored because player is dead.");
            return;
        }

        if (!isShooting)
        {
            Log("SpawnArrow ignored because no shot is active.");
            return;
        }

        if (arrowSpawnedThisShot)
        {
            Log("SpawnArrow ignored because this shot already spawned an arrow.");
            return;
        }

        // In event mode this rejects calls outside the waiting window. When event mode is on but
        // the parameter is missing, TryShoot has still set waitingForAnimationSpawn true, so the
        // timed coroutine's call passes here.
        if (!waitingForAnimationSpawn && spawnArrowByAnimationEvent)
        {
            Log("SpawnArrow ignored to prevent double spawn from Animation Event.");
            return;
        }

        waitingForAnimationSpawn = false;
        arrowSpawnedThisShot = true;
        SpawnArrowVolley();
        OnShotFired?.Invoke();
        StartRecoil();
    }

    public bool TryShoot()
    {
        // Any failed check leaves all state unchanged and only logs the reason.
        if (!CanShoot(out string blockReason))
        {
            Log("Shot blocked: " + blockReason);
            return false;
        }

        isShooting = true;
        arrowSpawnedThisShot = false;
        waitingForAnimationSpawn = spawnArrowByAnimationEvent;
        // Example: a 0.5 s cooldown with a shot at t = 10 allows the next shot at 10.5; with a
        // 0.35 s lock the later of the two limits decides.
        nextAllowedShotTime = Time.time + GetCooldown();
        // The return value is not needed because CanShoot already confirmed enough ammo.
        SpendAmmo();

        BeginShootLock();
        ShowHandCrossbow();
        PlayShootAnimation();

        // Falls back to the timed spawn when no usable animator parameter exists, so the arrow
        // still fires without an animation.
        if (!spawnArrowByAnimationEvent || !HasAnimatorParameter(shootParameterName))
        {
            if (arrowSpawnRoutine != null)
            {
                StopCoroutine(arrowSpawnRoutine);
            }

            arrowSpawnRoutine = StartCoroutine(SpawnArrowAfterDelay());
        }
        else
        {
            Log("Waiting for Animation Event SpawnArrow().");
        }

        if (shootRoutine != null)
        {
            StopCoroutine(shootRoutine);
        }

        // Restarting cancels any earlier end timer, so exactly one EndShootAnimation follows this
        // shot.
        shootRoutine = StartCoroutine(EndShootAfterDelay());
        return true;
    }

    private bool CanShoot(out string reason)
    {
        // Checks run in a fixed order and the first failing one supplies the reason.
        if (playerHealth != null && playerHealth.IsDead)
        {
            reason = "player is dead";
            return false;
        }

        if (isShooting)
        {
            reason = "already shooting";
            return false;
        }

        if (!isShootingEnabled)
        {
            reason = "shooting disabled by script";
            return false;
        }

        if (!canShootInCurrentZone)
        {
            reason = "current zone blocks shooting";
            return false;
        }

        if (Time.time < nextAllowedShotTime)
        {
            reason = "cooldown is active";
            return false;
        }

        if (!CanSpendAmmo())
        {
            reason = "not enough ammo";
            return false;
        }

        // Also fails when the selected array element itself is null.
        if (GetSelectedArrowPrefab() == null)
        {
            reason = "arrow prefab is not assigned";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    private void ResolveReferences()
    {
        // Only fills references that are still null, so inspector assignments win.
        if (inputReader == null)
        {
            inputReader = GetComponent<PlayerInputReader>();
        }

        if (playerMovement == null)
        {
            playerMovement = GetComponent<PlayerMovement>();
        }

        if (playerHealth == null)
        {
            playerHealth = GetComponent<PlayerHealth>();
        }

        if (playerRigidbody == null)
        {
            playerRigidbody = GetComponent<Rigidbody>();
        }

        if (animator == null)
        {
            animator = GetComponent<Animator>();
        }

        if (animator == null)
        {
            animator = GetComponentInChildren<Animator>();
        }

        // The shared flag means a missing animator is warned about only once, here or in
        // PlayShootAnimation.
        if (animator == null)
        {
            WarnOnce(ref warnedMissingAnimator, "PlayerCrossbowShooter: Animator is not assigned and was not found on player or children. Shooting will work, but animation will not play.");
            return;
        }

        Log("Animator found: " + animator.name + ", controller: " + (animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "none") + ".");
    }

    private void CacheAnimatorParameters()
    {
        // Cleared first so a repeated call never keeps hashes from an earlier animator.
        animatorParameterHashes.Clear();

        if (animator == null)
        {
            return;
        }

        AnimatorControllerParameter[] parameters = animator.parameters;

        for (int i = 0; i < parameters.Length; i++)
        {
            AnimatorControllerParameter parameter = parameters[i];
            animatorParameterHashes.Add(parameter.nameHash);
            Log($"Animator parameter: {parameter.name} ({parameter.type}).");
        }
    }

    private void SelectBestShootParameter()
    {
        if (animator == null)
        {
            return;
        }

        // The configured name is tried first, then the fallbacks in order; the first Trigger or
        // Bool match overwrites shootParameterName and shootParameterType. If none matches, the
        // name stays as set and PlayShootAnimation skips the animation.
        if (TryUseAnimatorParameter(shootParameterName))
        {
            return;
        }

        string[] fallbackNames =
        {
            "ShootCrossbow",
            DefaultShootParameterName,
            "Attack",
            "Fire"
        };

        for (int i = 0; i < fallbackNames.Length; i++)
        {
            if (TryUseAnimatorParameter(fallbackNames[i]))
            {
                Log($"Selected animator shoot parameter: {shootParameterName} ({shootParameterType}).");
                return;
            }
        }

        WarnOnce(ref warnedMissingShootParameter, "PlayerCrossbowShooter: no shoot animator parameter found. Add Trigger 'Shoot' or set Shoot Parameter Name to an existing Trigger/Bool.");
    }

    private bool TryUseAnimatorParameter(string parameterName)
    {
        if (animator == null || string.IsNullOrWhiteSpace(parameterName))
        {
            return false;
        }

        AnimatorControllerParameter[] parameters = animator.parameters;

        for (int i = 0; i < parameters.Length; i++)
        {
            AnimatorControllerParameter parameter = parameters[i];

            // Names are compared exactly, case included.
            if (parameter.name != parameterName)
            {
                continue;
            }

            // The first parameter with this name decides: if it is a Float or Int, the search
            // stops with false and no later parameter is considered.
            if (parameter.type != AnimatorControllerParameterType.Trigger && parameter.type != AnimatorControllerParameterType.Bool)
            {
                return false;
            }

            shootParameterName = parameter.name;
            shootParameterType = parameter.type;
            return true;
        }

        return false;
    }

    private void PlayShootAnimation()
    {
        if (animator == null)
        {
            WarnOnce(ref warnedMissingAnimator, "PlayerCrossbowShooter: cannot play shoot animation because Animator is missing.");
            return;
        }

        // The check is against the cached hashes, so only the name is verified; the type recorded
        // in shootParameterType decides which setter runs.
        if (!HasAnimatorParameter(shootParameterName))
        {
            WarnOnce(ref warnedMissingShootParameter, "PlayerCrossbowShooter: Animator parameter '" + shootParameterName + "' was not found. Shooting continues without animation.");
            return;
        }

        if (shootParameterType == AnimatorControllerParameterType.Trigger)
        {
            animator.ResetTrigger(shootParameterName);
            animator.SetTrigger(shootParameterName);
            Log("Animator SetTrigger('" + shootParameterName + "') called.");
            return;
        }

        if (shootParameterType == AnimatorControllerParameterType.Bool)
        {
            animator.SetBool(shootParameterName, true);
            Log("Animator SetBool('" + shootParameterName + "', true) called.");
        }
    }

    private bool HasAnimatorParameter(string parameterName)
    {
        if (animator == null || string.IsNullOrWhiteSpace(parameterName))
        {
            return false;
        }

        // Matches by hash of the name only, not by type.
        return animatorParameterHashes.Contains(Animator.StringToHash(parameterName));
    }

    private void SpawnArrowVolley()
    {
        GameObject selectedArrowPrefab = GetSelectedArrowPrefab();

        if (selectedArrowPrefab == null)
        {
            return;
        }

        // Count and spread come from stats, or one arrow and no spread without stats; a count of
        // zero or less spawns nothing.
        int arrowsPerShot = stats != null ? stats.ArrowsPerShot : 1;
        float spreadAngle = stats != null ? stats.SpreadAngle : 0f;

        if (shootPoint != null && useShootPointForwardOnly)
        {
            spreadAngle = 0f;
        }

        // Direction and origin are computed once and shared by every arrow in the volley.
        Vector3 shootDirection = GetShootDirection();
        Vector3 origin = GetShootOrigin(shootDirection);

        for (int i = 0; i < arrowsPerShot; i++)
        {
            Vector3 direction = GetSpreadRotation(i, arrowsPerShot, spreadAngle) * shootDirection;
            GameObject arrow = Instantiate(selectedArrowPrefab, origin, Quaternion.LookRotation(direction, Vector3.up));

            // A projectile component gets the full launch data; failing that, a Rigidbody only
            // gets a velocity; with neither, the arrow is spawned with no motion applied.
            if (arrow.TryGetComponent(out ArrowProjectile projectile))
            {
                projectile.Launch(
                    transform,
                    direction,
                    GetDamage(),
                    GetArrowSpeed(),
                    GetArrowLifetime(),
                    GetMaxRange(),
                    GetPierceCount(),
                    GetKnockbackForce(),
                    stickToEnemies
                );
            }
            else if (arrow.TryGetComponent(out Rigidbody rb))
            {
                rb.linearVelocity = direction.normalized * GetArrowSpeed();
            }

            Log("Arrow spawned from " + (shootPoint != null ? shootPoint.name : "fallback player origin") + ".");
        }
    }

    private Vector3 GetShootDirection()
    {
        // Priority: shoot point forward, then the movement's last aim direction, then the player's
        // forward flattened onto the ground. A squared length of 0.0001 means 0.01 units, so only
        // near-zero vectors are skipped. The first two branches keep any vertical component.
        if (shootPoint != null && shootPoint.forward.sqrMagnitude > 0.0001f)
        {
            return shootPoint.forward.normalized;
        }

        if (playerMovement != null && playerMovement.LastAimDirection.sqrMagnitude > 0.0001f)
        {
            return playerMovement.LastAimDirection.normalized;
        }

        Vector3 fallbackDirection = transform.forward;
        fallbackDirection.y = 0f;
        // If the flattened forward is near zero, e.g. the player faces straight up, world forward
        // is used.
        return fallbackDirection.sqrMagnitude > 0.0001f ? fallbackDirection.normalized : Vector3.forward;
    }

    private Vector3 GetShootOrigin(Vector3 direction)
    {
        if (shootPoint != null)
        {
            return shootPoint.position;
        }

        // Without a shoot point, arrows start fallbackShootHeight above the player and
        // fallbackShootForwardOffset along the aim direction.
        return transform.position + Vector3.up * fallbackShootHeight + direction.normalized * fallbackShootForwardOffset;
    }

    /// <summary>
    /// Spreads arrows evenly across the angle around world up. Example: 3 arrows over 30 degrees
    /// gives half 15 and step 15, so angles of -15, 0 and 15.
    /// </summary>
    private Quaternion GetSpreadRotation(int index, int count, float spread)
    {
        if (count <= 1 || spread <= 0f)
        {
            return Quaternion.identity;
        }

        float halfSpread = spread * 0.5f;
        float step = count > 1 ? spread / (count - 1) : 0f;
        float angle = -halfSpread + step * index;
        return Quaternion.AngleAxis(angle, Vector3.up);
    }

    private GameObject GetSelectedArrowPrefab()
    {
        if (arrowPrefabs == null || arrowPrefabs.Length == 0)
        {
            return null;
        }

        // Example: index 5 with three prefabs selects element 2; a null or empty array gives null,
        // which makes CanShoot refuse.
        int safeIndex = Mathf.Clamp(currentArrowIndex, 0, arrowPrefabs.Length - 1);
        return arrowPrefabs[safeIndex];
    }

    private int GetDamage()
    {
        int baseDamage = stats != null ? stats.Damage : 25;

        if (!damageUpgradeApplied)
        {
            return baseDamage;
        }

        // The upgrade never lowers damage: a base of 25 becomes 30, but a base of 40 stays 40.
        return Mathf.Max(baseDamage, upgradedDamage);
    }

    private float GetCooldown()
    {
        // The stats cooldown is divided by the reload speed multiplier, e.g. 0.6 / 1.2 = 0.5 s;
        // without stats the base is 0.5 s.
        float baseCooldown = stats != null ? stats.FireCooldown / stats.ReloadSpeedMultiplier : 0.5f;

        if (!reloadUpgradeApplied)
        {
            return Mathf.Max(0.01f, baseCooldown);
        }

        // Floored at 0.01 s in both branches.
        return Mathf.Max(0.01f, baseCooldown * upgradedCooldownMultiplier);
    }

    private float GetArrowSpeed()
    {
        // This and the getters below return fixed defaults when no stats asset is assigned.
        return stats != null ? stats.ArrowSpeed : 24f;
    }

    private float GetArrowLifetime()
    {
        return stats != null ? stats.ArrowLifetime : 20f;
    }

    private float GetMaxRange()
    {
        return stats != null ? stats.MaxRange : 40f;
    }

    private int GetPierceCount()
    {
        return stats != null ? stats.PierceCount : 0;
    }

    private float GetKnockbackForce()
    {
        return stats != null ? stats.KnockbackForce : 0f;
    }

    private int GetAmmoCost()
    {
        return stats != null ? stats.AmmoCostPerShot : 1;
    }

    private void SetCrossbowVisuals(bool showBack, bool showHand)
    {
        // Each object is toggled independently; a missing one is simply skipped.
        if (crossbowBackObject != null)
        {
            crossbowBackObject.SetActive(showBack);
        }

        if (crossbowHandObject != null)
        {
            crossbowHandObject.SetActive(showHand);
        }
    }

    private void StartRecoil()
    {
        if (recoilPivot == null)
        {
            return;
        }

        // Restarting is safe because RecoilRoutine always starts from the stored rest position, so
        // an interrupted recoil snaps back instead of compounding.
        if (recoilRoutine != null)
        {
            StopCoroutine(recoilRoutine);
        }

        recoilRoutine = StartCoroutine(RecoilRoutine());
    }

    private IEnumerator RecoilRoutine()
    {
        Vector3 start = recoilStartLocalPosition;
        // The pivot moves recoilDistance along negative Z of its parent's space.
        Vector3 backPosition = start - Vector3.forward * recoilDistance;

        // Each yield runs the nested routine to completion before continuing.
        yield return MoveRecoilPivot(start, backPosition, recoilOutDuration);
        yield return MoveRecoilPivot(backPosition, start, recoilReturnDuration);

        // Set explicitly so the pivot ends exactly at rest.
        recoilPivot.localPosition = start;
        recoilRoutine = null;
    }

    private IEnumerator MoveRecoilPivot(Vector3 from, Vector3 to, float duration)
    {
        // A zero or negative duration jumps straight to the target without waiting a frame.
        if (duration <= 0f)
        {
            recoilPivot.localPosition = to;
            yield break;
        }

        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Clamped because the last frame's deltaTime can carry elapsed past duration.
            float normalized = Mathf.Clamp01(elapsed / duration);
            recoilPivot.localPosition = Vector3.Lerp(from, to, normalized);
            yield return null;
        }

        recoilPivot.localPosition = to;
    }

    private IEnumerator EndShootAfterDelay()
    {
        yield return new WaitForSeconds(shootingLockDuration);
        // Ends the shot and unlocks movement whether or not an arrow was spawned.
        EndShootAnimation();
        shootRoutine = null;
    }

    private IEnumerator SpawnArrowAfterDelay()
    {
        float safeDelay = Mathf.Max(0f, arrowSpawnDelay);

        if (safeDelay > 0f)
        {
            yield return new WaitForSeconds(safeDelay);
        }

        // SpawnArrow's own guards decide whether the volley actually fires.
        SpawnArrow();
        arrowSpawnRoutine = null;
    }

    private void HandlePlayerDeath()
    {
        // Shooting stays off until HandlePlayerRespawn; the end timer, spawn timer and recoil are
        // all cancelled so nothing fires after death.
        isShootingEnabled = false;
        isShooting = false;
        waitingForAnimationSpawn = false;
        arrowSpawnedThisShot = false;

        if (shootRoutine != null)
        {
            StopCoroutine(shootRoutine);
            shootRoutine = null;
        }

        if (arrowSpawnRoutine != null)
        {
            StopCoroutine(arrowSpawnRoutine);
            arrowSpawnRoutine = null;
        }

        if (recoilRoutine != null)
        {
            StopCoroutine(recoilRoutine);
            recoilRoutine = null;
        }

        if (shootParameterType == AnimatorControllerParameterType.Bool && HasAnimatorParameter(shootParameterName))
        {
            animator.SetBool(shootParameterName, false);
        }

        ShowBackCrossbow();
    }

    private void HandlePlayerRespawn()
    {
        // Clears the shot flags left by death; nextAllowedShotTime is not reset here.
        isShootingEnabled = true;
        isShooting = false;
        waitingForAnimationSpawn = false;
        arrowSpawnedThisShot = false;

        ShowBackCrossbow();
    }

    /// <summary>
    /// The flag is passed by reference, so each warning kind is logged at most once per component
    /// instance.
    /// </summary>
    private void WarnOnce(ref bool warningFlag, string message)
    {
        if (warningFlag)
        {
            return;
        }

        warningFlag = true;
        Debug.LogWarning(message, this);
    }

    private void Log(string message)
    {
        // All debug output goes through here and is silent unless debugLogs is on.
        if (!debugLogs)
        {
            return;
        }

        Debug.Log("PlayerCrossbowShooter: " + message, this);
    }
}
