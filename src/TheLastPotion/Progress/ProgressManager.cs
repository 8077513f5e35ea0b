/*
 * Keeps one persistent record of the player's stats, gold, upgrades, tutorial flags and
 * story-quest progress, and writes it to or reads it from a JSON file under
 * Application.persistentDataPath. Initialize makes the first running component the shared
 * Instance, moves it to the scene root, keeps it across scene loads, and then either loads the
 * save or builds default data. Mutators repair missing data through EnsureDataExists and raise
 * ProgressChanged, plus QuestChanged for quest or tutorial changes, so listeners re-read the
 * getters. Loading runs version migration, then sanitizing, then elapsed-time decay of the ability
 * delay, in that order. Alchemist dialogue is split into a plan step that only reads state and a
 * commit step that applies the plan only if the state still matches it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Awake runs before scripts with a higher execution order, such as the default 0, so Instance
    /// is usually already set when their Awake or Start reads it.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    [DisallowMultipleComponent]
    public sealed class ProgressManager : MonoBehaviour
    {
        /// <summary>
        /// Set only by Initialize during play and cleared in OnDestroy when this object is the
        /// instance; it stays null until some manager initializes, which EnsureInstance forces.
        /// </summary>
        public static ProgressManager Instance { get; private set; }

        [Header("Сохранение")]
        [SerializeField] private string saveFileName = "the_last_potion_progress.json";
        /// <summary>
        /// When false, Initialize always starts from fresh default data even if a file exists; the
        /// file itself is left on disk until the next save or delete.
        /// </summary>
        [SerializeField] private bool loadSaveOnAwake = true;

        [Tooltip("Максимум обычных лечебных зелий в инвентаре игрока.")]
        [SerializeField, Range(1, 4)] private int maxHealingPotions = 4;

        [Header("Начальные значения игрока")]
        [SerializeField, Min(1)] private int defaultMaxHealth = 200;
        /// <summary>
        /// Also the target scale when saves older than version 2 are migrated, so changing it
        /// changes how those saves convert.
        /// </summary>
        [SerializeField, Min(0.01f)] private float defaultMaxAbility = 4f;
        /// <summary>
        /// Clamped to 24 when new data is built, which is the arrow capacity with no quiver
        /// upgrade.
        /// </summary>
        [SerializeField, Min(0)] private int defaultArrows = 24;
        [SerializeField, Min(0)] private int defaultHealingPotions = 2;

        [Header("Gold UI Animation")]
        [SerializeField] private bool animateGoldGains = true;
        /// <summary>
        /// One gold is counted per step, so with 0.02 a reward of 150 gold takes about 3 seconds;
        /// the wait is in real time, so Time.timeScale does not slow it.
        /// </summary>
        [SerializeField, Min(0.001f)] private float goldGainStepInterval = 0.02f;

        [Header("Порядок сюжетных заданий")]
        [SerializeField] private List<QuestDefinition> questSequence = new List<QuestDefinition>();

        /// <summary>
        /// Null until Initialize or the first access through Data or EnsureDataExists, which build
        /// default data and replace any null sub-objects.
        /// </summary>
        private ProgressSaveData data;
        private bool initialized;
        /// <summary>
        /// While this or the next flag is set, ShouldSuppressPlayerProgressCapture reports true;
        /// both are cleared together by CompletePlayerRestoreFromProgress or
        /// ClearFullHealthRestoreRequest.
        /// </summary>
        private bool suppressPlayerCaptureUntilRestore;
        private bool restoreFullHealthOnNextPlayerRestore;
        /// <summary>
        /// Gold already granted but not yet added to data.gold; Gold and snapshots leave it out
        /// until the coroutine counts it in or FlushPendingGoldGain adds the remainder at once.
        /// </summary>
        private int pendingAnimatedGoldGain;
        /// <summary>
        /// Non-null while the counting coroutine runs; AddGold starts one only when this is null,
        /// so at most one counter runs at a time.
        /// </summary>
        private Coroutine goldGainRoutine;

        /// <summary>
        /// During an animated gold gain this fires once per counted gold unit, not once per AddGold
        /// call.
        /// </summary>
        public event Action ProgressChanged;
        public event Action QuestChanged;

        /// <summary>
        /// Checks the disk on every read, so it reflects a delete or write made by any path.
        /// </summary>
        public bool HasSaveFile => File.Exists(SavePath);
        /// <summary>
        /// True only after a LoadGame that parsed the file; new games, resets and failed loads set
        /// it to false.
        /// </summary>
        public bool LoadedSaveThisSession { get; private set; }

        // Read-only значения для экранов прогресса и диагностики.
        public int Gold => Data.gold;
        /// <summary>
        /// These read through Data, which builds default data when none exists, so reading before
        /// Initialize returns defaults instead of throwing.
        /// </summary>
        public int CurrentQuestIndex => Data.currentQuestIndex;
        public QuestPhase CurrentQuestPhase => Data.questPhase;
        /// <summary>
        /// A whitespace-only id counts as no potion.
        /// </summary>
        public bool HasQuestPotion => !string.IsNullOrWhiteSpace(Data.carriedQuestPotionId);
        public string CarriedQuestPotionId => Data.carriedQuestPotionId;
        public bool AllQuestsCompleted => Data.questPhase == QuestPhase.Completed;
        public string LastSceneName => Data.lastSceneName;
        public string LastSpawnPointId => Data.lastSpawnPointId;

        public bool HasLastPlayerPosition => Data.hasLastPlayerPosition;

        /// <summary>
        /// Reads the list directly, so it is 0 for a null list even though any Data access would
        /// refill the default sequence.
        /// </summary>
        public int QuestCount => questSequence == null ? 0 : questSequence.Count;

        // Для прежних вызовов публичного API возвращается 0/1. Отдельного инвентаря квестовых зелий нет.
        public int StoryPotionCount => HasQuestPotion ? 1 : 0;
        public int HealingPotions => Data.player.healingPotions;
        public int MaxHealingPotions => Mathf.Clamp(maxHealingPotions, 1, 4);

        public bool IntroCompleted => Data.introCompleted;
        /// <summary>
        /// A completed hub tutorial implies the opening, even if the stored opening flag is false.
        /// </summary>
        public bool TessaOpeningCompleted => Data.tessaOpeningCompleted || Data.hubTutorialCompleted;
        public bool HubTutorialCompleted => Data.hubTutorialCompleted;
        /// <summary>
        /// Yields -1 before the opening, 0..3 during the tutorial and 4 once the hub tutorial is
        /// done; for example, opening done with a stored step of 7 reports 3.
        /// </summary>
        public int TessaTutorialStep => Data.hubTutorialCompleted ? 4 : (Data.tessaOpeningCompleted ? Mathf.Clamp(Data.tessaTutorialStep, 0, 3) : -1);
        public bool BlacksmithIntroduced => Data.blacksmithIntroduced;

        public int StealthDurationUpgradeLevel => Mathf.Clamp(Data.upgrades.stealthDurationLevel, 0, 2);
        public bool StealthRecoveryUpgraded => Data.upgrades.stealthRecoveryUpgraded;
        public bool CrossbowDamageUpgraded => Data.upgrades.crossbowDamageUpgraded;
        public bool CrossbowReloadUpgraded => Data.upgrades.crossbowReloadUpgraded;
        public int QuiverUpgradeLevel => Mathf.Clamp(Data.upgrades.quiverLevel, 0, 2);
        /// <summary>
        /// Reads the already clamped level, so a stored level of 5 reports 48 and a stored -1
        /// reports 24.
        /// </summary>
        public int ArrowCapacity => QuiverUpgradeLevel switch { 1 => 36, 2 => 48, _ => 24 };
        public float StealthDurationSeconds => StealthDurationUpgradeLevel switch { 1 => 6f, 2 => 8f, _ => 4f };

        /// <summary>
        /// Every read goes through EnsureDataExists, so the result is never null.
        /// </summary>
        private ProgressSaveData Data { get { EnsureDataExists(); return data; } }
        private string SavePath => Path.Combine(Application.persistentDataPath, saveFileName);

        /// <summary>
        /// In edit mode it only returns whatever manager is found, possibly null, without
        /// initializing or creating one. In play it initializes a found manager, including one on
        /// an inactive object, or creates a new host.
        /// </summary>
        public static ProgressManager EnsureInstance()
        {
            if (Instance != null) return Instance;
            ProgressManager existing = FindFirstObjectByType<ProgressManager>(FindObjectsInactive.Include);
            if (!Application.isPlaying) return existing;
            if (existing != null)
            {
                // Initialize returns early once the initialized flag is set, so calling it on a
                // manager whose Awake already ran changes nothing.
                existing.Initialize();
                return existing;
            }

            // Adding the component to this active new object runs its Awake immediately, which
            // initializes it; the explicit call below then returns early.
            GameObject host = new GameObject("[ProgressManager]");
            ProgressManager manager = host.AddComponent<ProgressManager>();
            manager.Initialize();
            return manager;
        }

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Duplicates are destroyed before Instance is touched; the object is moved to the root
        /// before DontDestroyOnLoad because that call only keeps root objects alive across scene
        /// loads.
        /// </summary>
        private void Initialize()
        {
            if (!Application.isPlaying) return;
            if (initialized) return;
            if (Instance != null && Instance != this)
            {
                // Destroys the whole GameObject, so any other components on a duplicate's object
                // go with it.
                Destroy(gameObject);
                return;
            }

            Instance = this;
            initialized = true;
            if (transform.parent != null) transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
            // Must run before LoadGame, because SanitizeLoadedData clamps the saved quest index
            // against QuestCount.
            EnsureDefaultQuestSequence();

            if (loadSaveOnAwake && HasSaveFile)
            {
                LoadGame();
            }
            else
            {
                data = CreateNewSaveData();
                LoadedSaveThisSession = false;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// An inspector-assigned non-empty list is kept as is; only a null or empty list is
        /// replaced.
        /// </summary>
        private void EnsureDefaultQuestSequence()
        {
            if (questSequence != null && questSequence.Count > 0) return;
            questSequence = new List<QuestDefinition>
            {
                new QuestDefinition { id = "deliver_sir_edric", title = "Доставить зелье сэру Эдрику", targetId = "SirEdric", rewardGold = 150 },
                new QuestDefinition { id = "deliver_eliara", title = "Доставить зелье Элиаре", targetId = "Eliara", rewardGold = 225 },
                new QuestDefinition { id = "deliver_rowan", title = "Доставить зелье Роуэну", targetId = "Rowan", rewardGold = 350 },
                new QuestDefinition { id = "deliver_final", title = "Доставить последнее зелье отражения", targetId = "FinalTarget", rewardGold = 1000 }
            };
        }

        /// <summary>
        /// Built from the inspector defaults; healing potions are clamped to MaxHealingPotions and
        /// a tutorial step of -1 marks the Tessa opening as not yet done.
        /// </summary>
        private ProgressSaveData CreateNewSaveData()
        {
            return new ProgressSaveData
            {
                player = new PlayerProgressData
                {
                    currentHealth = defaultMaxHealth,
                    maxHealth = defaultMaxHealth,
                    currentAbility = defaultMaxAbility,
                    maxAbility = defaultMaxAbility,
                    abilityRecoveryDelayRemaining = 0f,
                    abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks,
                    arrows = Mathf.Clamp(defaultArrows, 0, 24),
                    healingPotions = Mathf.Clamp(defaultHealingPotions, 0, MaxHealingPotions)
                },
                upgrades = new UpgradeProgressData(),
                gold = 0,
                currentQuestIndex = 0,
                questPhase = QuestPhase.NotStarted,
                carriedQuestPotionId = string.Empty,
                completedQuestIds = new List<string>(),
                introCompleted = false,
                tessaOpeningCompleted = false,
                hubTutorialCompleted = false,
                tessaTutorialStep = -1,
                lastSceneName = string.Empty,
                lastSpawnPointId = string.Empty,
                hasLastPlayerPosition = false,
                lastPlayerPosition = Vector3.zero,
                hasTessaPosition = false,
                tessaPosition = Vector3.zero
            };
        }

        public void StartNewGame()
        {
            StartNewGame(string.Empty, string.Empty);
        }

        /// <summary>
        /// The save file is deleted at once, but the new data is only in memory until the next
        /// SaveGame, so quitting before then leaves no save at all. Restore requests are cleared so
        /// a pending full-health restore cannot apply to the new game.
        /// </summary>
        public void StartNewGame(string firstSceneName, string firstSpawnPointId = "")
        {
            DeleteSave();
            ClearFullHealthRestoreRequest();
            // Gold still being counted belongs to the old progress; the running count then ends.
            pendingAnimatedGoldGain = 0;
            data = CreateNewSaveData();
            LoadedSaveThisSession = false;
            data.lastSceneName = firstSceneName ?? string.Empty;
            data.lastSpawnPointId = firstSpawnPointId ?? string.Empty;
            RaiseAllChanged();
        }

        /// <summary>
        /// Also callable from the component's context menu in the inspector; does what StartNewGame
        /// does without setting a starting scene, and logs a message.
        /// </summary>
        [ContextMenu("Progress/Удалить сохранение и начать заново")]
        public void DeleteSaveAndResetProgress()
        {
            DeleteSave();
            ClearFullHealthRestoreRequest();
            pendingAnimatedGoldGain = 0;
            data = CreateNewSaveData();
            LoadedSaveThisSession = false;
            RaiseAllChanged();
            Debug.Log("Прогресс удалён. Следующий разговор с Зельеваром снова выдаст первое задание.", this);
        }

        /// <summary>
        /// Returns true only when a file was read and parsed; callers can check
        /// LoadedSaveThisSession later for the same answer.
        /// </summary>
        public bool LoadGame()
        {
            // Any read, parse or migration failure falls back to fresh progress and returns false.
            // Every path raises both events. Gold still being counted belongs to the old progress.
            pendingAnimatedGoldGain = 0;
            try
            {
                if (!HasSaveFile)
                {
                    data = CreateNewSaveData();
                    LoadedSaveThisSession = false;
                    RaiseAllChanged();
                    return false;
                }

                string json = File.ReadAllText(SavePath);
                ProgressSaveData loaded = JsonUtility.FromJson<ProgressSaveData>(json);
                if (loaded == null) throw new InvalidDataException("Файл сохранения пуст или повреждён.");
                // Sub-objects missing from the JSON are filled in before migration, which reads
                // data.player directly.
                if (loaded.player == null) loaded.player = new PlayerProgressData();
                if (loaded.completedQuestIds == null) loaded.completedQuestIds = new List<string>();

                data = loaded;
                // Migration runs before sanitizing because version 5 derives upgrade levels that
                // ArrowCapacity, used while sanitizing, depends on.
                MigrateLoadedData();
                SanitizeLoadedData();
                // Removes the wall-clock time that passed since the save was written from the
                // ability recovery delay.
                ApplyElapsedAbilityDelay();
                LoadedSaveThisSession = true;
                RaiseAllChanged();
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError($"Не удалось загрузить прогресс: {exception.Message}", this);
                data = CreateNewSaveData();
                LoadedSaveThisSession = false;
                RaiseAllChanged();
                return false;
            }
        }

        public bool SaveGame()
        {
            return SaveGame(true);
        }

        /// <summary>
        /// Pending animated gold is flushed first so the file holds the full amount; then the
        /// player and Tessa are captured, and the ability delay is brought up to date before the
        /// time stamp is written. On a write error it logs and returns false, and the in-memory
        /// data stays as it was.
        /// </summary>
        public bool SaveGame(bool capturePlayer)
        {
            EnsureDataExists();
            FlushPendingGoldGain();
            if (capturePlayer) PlayerProgressBridge.CaptureActivePlayerIfPresent();
            TessaHubGuide.CaptureActivePositionIfPresent();
            ApplyElapsedAbilityDelay();
            try
            {
                // Set here as well because ApplyElapsedAbilityDelay returns without stamping when
                // no delay remains, and the next load measures elapsed time from this value.
                data.player.abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks;
                string directory = Path.GetDirectoryName(SavePath);
                // Creating a directory that already exists does nothing, so this is done on every
                // save.
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                string json = JsonUtility.ToJson(data, prettyPrint: true);
                File.WriteAllText(SavePath, json);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError($"Не удалось сохранить прогресс: {exception.Message}", this);
                return false;
            }
        }

        public bool SaveAtPoint(string sceneName, string spawnPointId)
        {
            SetLastScene(sceneName, spawnPointId);
            return SaveGame(true);
        }

        /// <summary>
        /// The player is captured first and the explicit position written after it, and SaveGame is
        /// told not to capture again, so within this method the given position is the last write to
        /// lastPlayerPosition.
        /// </summary>
        public bool SaveAtPoint(string sceneName, string spawnPointId, Vector3 playerPosition)
        {
            SetLastScene(sceneName, spawnPointId);
            PlayerProgressBridge.CaptureActivePlayerIfPresent();
            SetLastPlayerPosition(playerPosition);
            return SaveGame(capturePlayer: false);
        }

        /// <summary>
        /// Removes only the file; the in-memory progress is unchanged, and errors are logged rather
        /// than thrown.
        /// </summary>
        public void DeleteSave()
        {
            try { if (HasSaveFile) File.Delete(SavePath); }
            catch (Exception exception) { Debug.LogError($"Не удалось удалить сохранение: {exception.Message}", this); }
        }

        /// <summary>
        /// Intended for code that captures the player into progress: while a restore is pending,
        /// capturing would overwrite the loaded values with the live player's.
        /// </summary>
        public bool ShouldSuppressPlayerProgressCapture => suppressPlayerCaptureUntilRestore || restoreFullHealthOnNextPlayerRestore;

        public void RequestPlayerRestoreFromLoadedProgress()
        {
            suppressPlayerCaptureUntilRestore = true;
        }

        /// <summary>
        /// Sets both flags, so capture stays suppressed until the restore completes.
        /// </summary>
        public void RequestFullHealthOnNextPlayerRestore()
        {
            suppressPlayerCaptureUntilRestore = true;
            restoreFullHealthOnNextPlayerRestore = true;
        }

        /// <summary>
        /// Does not clear the request; CompletePlayerRestoreFromProgress or
        /// ClearFullHealthRestoreRequest has to be called afterwards. A stored max health of 0
        /// becomes 1 and current health 1.
        /// </summary>
        public void ApplyFullHealthRestoreIfRequested()
        {
            if (!restoreFullHealthOnNextPlayerRestore) return;
            EnsureDataExists();
            data.player.maxHealth = Mathf.Max(1, data.player.maxHealth);
            data.player.currentHealth = data.player.maxHealth;
            ProgressChanged?.Invoke();
        }

        public void CompletePlayerRestoreFromProgress()
        {
            suppressPlayerCaptureUntilRestore = false;
            restoreFullHealthOnNextPlayerRestore = false;
        }

        public void ClearFullHealthRestoreRequest()
        {
            suppressPlayerCaptureUntilRestore = false;
            restoreFullHealthOnNextPlayerRestore = false;
        }

        /// <summary>
        /// Raises no events and does not write the file.
        /// </summary>
        public void SetLastScene(string sceneName, string spawnPointId = "")
        {
            EnsureDataExists();
            data.lastSceneName = sceneName ?? string.Empty;
            data.lastSpawnPointId = spawnPointId ?? string.Empty;
        }

        public void SetLastPlayerPosition(Vector3 position)
        {
            EnsureDataExists();
            data.lastPlayerPosition = position;
            data.hasLastPlayerPosition = true;
        }

        /// <summary>
        /// The out value is the stored position even when the flag is false, which in fresh data is
        /// Vector3.zero.
        /// </summary>
        public bool TryGetLastPlayerPosition(out Vector3 position)
        {
            EnsureDataExists();
            position = data.lastPlayerPosition;
            return data.hasLastPlayerPosition;
        }

        public void SetTessaPosition(Vector3 position)
        {
            EnsureDataExists();
            data.tessaPosition = position;
            data.hasTessaPosition = true;
        }

        public bool TryGetTessaPosition(out Vector3 position)
        {
            EnsureDataExists();
            position = data.tessaPosition;
            return data.hasTessaPosition;
        }

        /// <summary>
        /// Each step runs only for older versions and raises saveVersion, so a version 1 save
        /// passes through every step from 2 to 8 in order and later steps see earlier results.
        /// </summary>
        private void MigrateLoadedData()
        {
            if (data == null) return;
            if (data.saveVersion < 2)
            {
                // Keeps the fraction of ability the player had: for example an old max of 10 with
                // 5 current gives 0.5, which becomes 2 of a default 4. The max is floored at 0.01
                // to avoid dividing by zero.
                float oldMax = Mathf.Max(0.01f, data.player.maxAbility);
                float ratio = Mathf.Clamp01(data.player.currentAbility / oldMax);
                data.player.maxAbility = defaultMaxAbility;
                data.player.currentAbility = defaultMaxAbility * ratio;
                data.player.abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks;
                data.saveVersion = 2;
            }
            if (data.saveVersion < 3)
            {
                // Saves older than version 3 are treated as having finished the intro and the hub
                // tutorial.
                data.introCompleted = true;
                data.hubTutorialCompleted = true;
                data.saveVersion = 3;
            }
            if (data.saveVersion < 4)
            {
                // Relies on the flags the version 3 step may just have set.
                data.tessaOpeningCompleted = data.introCompleted || data.hubTutorialCompleted;
                data.saveVersion = 4;
            }
            if (data.saveVersion < 5)
            {
                data.upgrades ??= new UpgradeProgressData();
                // Upgrade levels are inferred from stats: a max ability of 7 or more gives stealth
                // level 2, 5 up to 7 gives level 1; more than 36 arrows gives quiver level 2, 25
                // to 36 gives level 1. Saves below version 2 had max ability reset just above, so
                // with the default of 4 they get no stealth level here.
                if (data.player.maxAbility >= 7f) data.upgrades.stealthDurationLevel = 2;
                else if (data.player.maxAbility >= 5f) data.upgrades.stealthDurationLevel = 1;

                if (data.player.arrows > 36) data.upgrades.quiverLevel = 2;
                else if (data.player.arrows > 24) data.upgrades.quiverLevel = 1;
                data.saveVersion = 5;
            }
            if (data.saveVersion < 6)
            {
                data.blacksmithIntroduced = false;
                data.saveVersion = 6;
            }
            if (data.saveVersion < 7)
            {
                // Maps the flags to the step scale used by TessaTutorialStep: 4 after the hub
                // tutorial, at least 0 after the opening, otherwise -1.
                data.tessaTutorialStep = data.hubTutorialCompleted ? 4 : (data.tessaOpeningCompleted ? Mathf.Max(0, data.tessaTutorialStep) : -1);
                data.saveVersion = 7;
            }
            if (data.saveVersion < 8)
            {
                // Positions in saves older than version 8 are discarded, so those players resume
                // from the saved scene and spawn point data instead.
                data.hasLastPlayerPosition = false;
                data.lastPlayerPosition = Vector3.zero;
                data.hasTessaPosition = false;
                data.tessaPosition = Vector3.zero;
                data.saveVersion = 8;
            }
        }

        /// <summary>
        /// Brings every loaded value into the ranges the rest of the class assumes.
        /// </summary>
        private void SanitizeLoadedData()
        {
            data.player.maxHealth = Mathf.Max(1, data.player.maxHealth);
            data.player.currentHealth = Mathf.Clamp(data.player.currentHealth, 0, data.player.maxHealth);
            // A saved max health below the current default is raised to it, keeping the health
            // fraction: with default 200, a saved 50 of 100 becomes 100 of 200.
            if (data.player.maxHealth < defaultMaxHealth)
            {
                float ratio = data.player.maxHealth > 0 ? Mathf.Clamp01((float)data.player.currentHealth / data.player.maxHealth) : 1f;
                data.player.maxHealth = defaultMaxHealth;
                data.player.currentHealth = Mathf.Clamp(Mathf.RoundToInt(defaultMaxHealth * ratio), 0, data.player.maxHealth);
            }
            data.player.maxAbility = Mathf.Max(0.01f, data.player.maxAbility);
            data.player.currentAbility = Mathf.Clamp(data.player.currentAbility, 0f, data.player.maxAbility);
            data.player.abilityRecoveryDelayRemaining = Mathf.Max(0f, data.player.abilityRecoveryDelayRemaining);
            data.upgrades ??= new UpgradeProgressData();
            data.upgrades.stealthDurationLevel = Mathf.Clamp(data.upgrades.stealthDurationLevel, 0, 2);
            data.upgrades.quiverLevel = Mathf.Clamp(data.upgrades.quiverLevel, 0, 2);
            // Arrows are clamped after the quiver level so ArrowCapacity already reflects the
            // clamped level.
            data.player.arrows = Mathf.Clamp(data.player.arrows, 0, ArrowCapacity);
            data.player.healingPotions = Mathf.Clamp(data.player.healingPotions, 0, MaxHealingPotions);
            data.gold = Mathf.Max(0, data.gold);

            // A completed hub tutorial forces every earlier tutorial flag on and the step to 4.
            if (data.hubTutorialCompleted)
            {
                data.introCompleted = true;
                data.tessaOpeningCompleted = true;
                data.tessaTutorialStep = 4;
            }
            else
            {
                data.tessaTutorialStep = data.tessaOpeningCompleted ? Mathf.Clamp(data.tessaTutorialStep, 0, 3) : -1;
            }

            // With 4 quests, a Completed phase sets the index to 4; any other phase keeps it in
            // 0..3, so a saved 9 becomes 3. The carried potion survives only in the DeliverPotion
            // phase.
            int count = QuestCount;
            if (data.questPhase == QuestPhase.Completed)
            {
                data.currentQuestIndex = count;
                data.carriedQuestPotionId = string.Empty;
            }
            else
            {
                data.currentQuestIndex = Mathf.Clamp(data.currentQuestIndex, 0, Mathf.Max(0, count - 1));
                if (data.questPhase != QuestPhase.DeliverPotion) data.carriedQuestPotionId = string.Empty;
            }
        }

        /// <summary>
        /// Subtracts the real seconds since the stored stamp from the delay and then restamps, so a
        /// second call does not subtract the same time twice. For example 30 seconds of delay
        /// stamped 10 seconds ago leaves 20.
        /// </summary>
        private void ApplyElapsedAbilityDelay()
        {
            if (data?.player == null || data.player.abilityRecoveryDelayRemaining <= 0f) return;
            long lastTicks = data.player.abilityDelayRecordedUtcTicks;
            // A missing stamp only starts timing from now; no time is subtracted.
            if (lastTicks <= 0)
            {
                data.player.abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks;
                return;
            }
            try
            {
                var lastUtc = new DateTime(lastTicks, DateTimeKind.Utc);
                double elapsed = (DateTime.UtcNow - lastUtc).TotalSeconds;
                // A negative elapsed time, such as after the system clock moved back, leaves the
                // delay unchanged.
                if (elapsed > 0) data.player.abilityRecoveryDelayRemaining = Mathf.Max(0f, data.player.abilityRecoveryDelayRemaining - (float)elapsed);
            }
            catch (ArgumentOutOfRangeException)
            {
                data.player.abilityRecoveryDelayRemaining = Mathf.Max(0f, data.player.abilityRecoveryDelayRemaining);
            }
            data.player.abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks;
        }

        public void MarkIntroCompleted()
        {
            EnsureDataExists();
            if (data.introCompleted) return;
            data.introCompleted = true;
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Fires events only the first time; it also marks the intro, and moves the step from -1 to
        /// 0 while keeping any step already reached.
        /// </summary>
        public void MarkTessaOpeningCompleted()
        {
            EnsureDataExists();
            if (data.tessaOpeningCompleted) return;
            data.introCompleted = true;
            data.tessaOpeningCompleted = true;
            if (data.tessaTutorialStep < 0) data.tessaTutorialStep = 0;
            ProgressChanged?.Invoke();
            QuestChanged?.Invoke();
        }

        /// <summary>
        /// The step is clamped to 0..3, so step 4 is reached only through MarkHubTutorialCompleted.
        /// If the hub tutorial is already done, the stored step changes but TessaTutorialStep still
        /// reports 4.
        /// </summary>
        public void SetTessaTutorialStep(int step)
        {
            EnsureDataExists();
            int clamped = Mathf.Clamp(step, 0, 3);
            bool changed = !data.introCompleted || !data.tessaOpeningCompleted || data.tessaTutorialStep != clamped;
            data.introCompleted = true;
            data.tessaOpeningCompleted = true;
            data.tessaTutorialStep = clamped;
            if (changed) { ProgressChanged?.Invoke(); QuestChanged?.Invoke(); }
        }

        public void MarkBlacksmithIntroduced()
        {
            EnsureDataExists();
            if (data.blacksmithIntroduced) return;
            data.blacksmithIntroduced = true;
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Events fire only if at least one of the three flags was still false; the step is set to
        /// 4 either way.
        /// </summary>
        public void MarkHubTutorialCompleted()
        {
            EnsureDataExists();
            bool changed = !data.hubTutorialCompleted || !data.tessaOpeningCompleted || !data.introCompleted;
            data.introCompleted = true;
            data.tessaOpeningCompleted = true;
            data.hubTutorialCompleted = true;
            data.tessaTutorialStep = 4;
            if (changed) { ProgressChanged?.Invoke(); QuestChanged?.Invoke(); }
        }

        /// <summary>
        /// The ability delay is brought up to date first, so the snapshot shows the remaining delay
        /// as of now; gold leaves out any amount still being counted.
        /// </summary>
        public PlayerProgressSnapshot GetPlayerSnapshot()
        {
            EnsureDataExists();
            ApplyElapsedAbilityDelay();
            PlayerProgressData p = data.player;
            return new PlayerProgressSnapshot(p.currentHealth, p.maxHealth, p.currentAbility, p.maxAbility, p.abilityRecoveryDelayRemaining, p.arrows, p.healingPotions, data.gold);
        }

        /// <summary>
        /// Max health is at least 1 and current health is clamped to it: SetHealth(250, 200) stores
        /// 200 of 200.
        /// </summary>
        public void SetHealth(int currentHealth, int maxHealth)
        {
            EnsureDataExists();
            data.player.maxHealth = Mathf.Max(1, maxHealth);
            data.player.currentHealth = Mathf.Clamp(currentHealth, 0, data.player.maxHealth);
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Restamps the time, so elapsed-delay counting starts from this call.
        /// </summary>
        public void SetAbilityState(float currentAbility, float maxAbility, float recoveryDelayRemaining)
        {
            EnsureDataExists();
            data.player.maxAbility = Mathf.Max(0.01f, maxAbility);
            data.player.currentAbility = Mathf.Clamp(currentAbility, 0f, data.player.maxAbility);
            data.player.abilityRecoveryDelayRemaining = Mathf.Max(0f, recoveryDelayRemaining);
            data.player.abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks;
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Arrows over the capacity are lost: with capacity 24 and 20 arrows, AddArrows(10) leaves
        /// 24.
        /// </summary>
        public void SetArrows(int arrows)
        {
            EnsureDataExists();
            data.player.arrows = Mathf.Clamp(arrows, 0, ArrowCapacity);
            ProgressChanged?.Invoke();
        }

        public void AddArrows(int amount)
        {
            if (amount <= 0) return;
            SetArrows(Data.player.arrows + amount);
        }

        /// <summary>
        /// Fails without any event when no arrows are left.
        /// </summary>
        public bool TrySpendArrow()
        {
            EnsureDataExists();
            if (data.player.arrows <= 0) return false;
            SetArrows(data.player.arrows - 1);
            return true;
        }

        public void SetHealingPotions(int amount)
        {
            EnsureDataExists();
            data.player.healingPotions = Mathf.Clamp(amount, 0, MaxHealingPotions);
            ProgressChanged?.Invoke();
        }

        public void AddHealingPotions(int amount)
        {
            if (amount <= 0) return;
            SetHealingPotions(Data.player.healingPotions + amount);
        }

        /// <summary>
        /// Fails without any event when no potions are left.
        /// </summary>
        public bool TryUseHealingPotion()
        {
            EnsureDataExists();
            if (data.player.healingPotions <= 0) return false;
            SetHealingPotions(data.player.healingPotions - 1);
            return true;
        }

        /// <summary>
        /// Amounts of zero or less are ignored. Outside play mode, or with animation off or a zero
        /// interval, gold is added at once with one event; otherwise the amount is queued and
        /// counted in by the coroutine.
        /// </summary>
        public void AddGold(int amount)
        {
            if (amount <= 0) return;
            EnsureDataExists();
            if (!Application.isPlaying || !animateGoldGains || goldGainStepInterval <= 0f)
            {
                data.gold += amount;
                ProgressChanged?.Invoke();
                return;
            }

            pendingAnimatedGoldGain += amount;
            goldGainRoutine ??= StartCoroutine(AnimateGoldGainRoutine());
        }

        /// <summary>
        /// The pending counter is re-read each loop, so gold added during a run extends that run.
        /// The wait object is built once, so a changed interval takes effect only in the next run.
        /// </summary>
        private IEnumerator AnimateGoldGainRoutine()
        {
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(goldGainStepInterval);
            while (pendingAnimatedGoldGain > 0)
            {
                pendingAnimatedGoldGain--;
                data.gold++;
                ProgressChanged?.Invoke();
                yield return wait;
            }
            goldGainRoutine = null;
        }

        /// <summary>
        /// Adds everything still pending at once, stops the counter and raises a single event; with
        /// nothing pending it returns without touching a running coroutine.
        /// </summary>
        private void FlushPendingGoldGain()
        {
            if (pendingAnimatedGoldGain <= 0) return;
            data.gold += pendingAnimatedGoldGain;
            pendingAnimatedGoldGain = 0;
            if (goldGainRoutine != null)
            {
                StopCoroutine(goldGainRoutine);
                goldGainRoutine = null;
            }
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Pending gold is flushed first so it can be spent. A negative amount fails; zero succeeds
        /// and still raises an event.
        /// </summary>
        public bool TrySpendGold(int amount)
        {
            EnsureDataExists();
            FlushPendingGoldGain();
            if (amount < 0 || data.gold < amount) return false;
            data.gold -= amount;
            ProgressChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Shop purchases spend only gold already counted into data.gold; pending animated gold is
        /// not flushed here. Gold and level change together under a single event.
        /// </summary>
        public UpgradePurchaseResult TryUpgradeStealthDuration(int price)
        {
            EnsureDataExists();
            if (data.upgrades.stealthDurationLevel >= 2) return UpgradePurchaseResult.AlreadyMaxed;
            if (!TrySpendGoldWithoutEvent(price)) return UpgradePurchaseResult.NotEnoughGold;
            data.upgrades.stealthDurationLevel++;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        public UpgradePurchaseResult TryUpgradeStealthRecovery(int price)
        {
            EnsureDataExists();
            if (data.upgrades.stealthRecoveryUpgraded) return UpgradePurchaseResult.AlreadyMaxed;
            if (!TrySpendGoldWithoutEvent(price)) return UpgradePurchaseResult.NotEnoughGold;
            data.upgrades.stealthRecoveryUpgraded = true;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        public UpgradePurchaseResult TryUpgradeCrossbowDamage(int price)
        {
            EnsureDataExists();
            if (data.upgrades.crossbowDamageUpgraded) return UpgradePurchaseResult.AlreadyMaxed;
            if (!TrySpendGoldWithoutEvent(price)) return UpgradePurchaseResult.NotEnoughGold;
            data.upgrades.crossbowDamageUpgraded = true;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        public UpgradePurchaseResult TryUpgradeCrossbowReload(int price)
        {
            EnsureDataExists();
            if (data.upgrades.crossbowReloadUpgraded) return UpgradePurchaseResult.AlreadyMaxed;
            if (!TrySpendGoldWithoutEvent(price)) return UpgradePurchaseResult.NotEnoughGold;
            data.upgrades.crossbowReloadUpgraded = true;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        public UpgradePurchaseResult TryUpgradeQuiver(int price)
        {
            EnsureDataExists();
            if (data.upgrades.quiverLevel >= 2) return UpgradePurchaseResult.AlreadyMaxed;
            if (!TrySpendGoldWithoutEvent(price)) return UpgradePurchaseResult.NotEnoughGold;
            data.upgrades.quiverLevel++;
            // Arrows are re-clamped to the capacity of the new quiver level.
            data.player.arrows = Mathf.Clamp(data.player.arrows, 0, ArrowCapacity);
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        /// <summary>
        /// The request is clamped to 1..10 and the price to at least 1. For example with capacity
        /// 36, 30 arrows, 25 gold and a price of 4: free space 6, affordable 6, so 6 arrows are
        /// bought for 24 gold, leaving 1.
        /// </summary>
        public UpgradePurchaseResult TryBuyArrows(int requestedAmount, int unitPrice, out int purchasedAmount, out int spentGold)
        {
            EnsureDataExists();
            purchasedAmount = 0;
            spentGold = 0;
            requestedAmount = Mathf.Clamp(requestedAmount, 1, 10);
            unitPrice = Mathf.Max(1, unitPrice);
            int freeSpace = Mathf.Max(0, ArrowCapacity - data.player.arrows);
            if (freeSpace <= 0) return UpgradePurchaseResult.InventoryFull;
            int affordable = data.gold / unitPrice;
            if (affordable <= 0) return UpgradePurchaseResult.NotEnoughGold;
            purchasedAmount = Mathf.Min(requestedAmount, freeSpace, affordable);
            if (purchasedAmount <= 0) return UpgradePurchaseResult.InvalidAmount;
            spentGold = purchasedAmount * unitPrice;
            data.gold -= spentGold;
            data.player.arrows += purchasedAmount;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        public UpgradePurchaseResult TryBuyHealingPotion(int price)
        {
            EnsureDataExists();
            if (data.player.healingPotions >= MaxHealingPotions) return UpgradePurchaseResult.InventoryFull;
            if (!TrySpendGoldWithoutEvent(price)) return UpgradePurchaseResult.NotEnoughGold;
            data.player.healingPotions++;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        /// <summary>
        /// A negative price is treated as 0, so the purchase succeeds for free.
        /// </summary>
        private bool TrySpendGoldWithoutEvent(int amount)
        {
            amount = Mathf.Max(0, amount);
            if (data.gold < amount) return false;
            data.gold -= amount;
            return true;
        }

        /// <summary>
        /// Returns null when the index is out of range, which includes the Completed state where
        /// the index equals QuestCount.
        /// </summary>
        public QuestDefinition GetCurrentQuest() => GetQuest(Data.currentQuestIndex);

        public QuestDefinition GetQuest(int index)
        {
            if (questSequence == null || index < 0 || index >= questSequence.Count) return null;
            return questSequence[index];
        }

        /// <summary>
        /// The checks run in order: unfinished hub tutorial, Completed, NotStarted, DeliverPotion;
        /// any other phase is a turn-in. With 4 quests, turning in index 2 plans next index 3,
        /// while turning in index 3 plans the final turn-in. A negative reward becomes 0.
        /// </summary>
        public AlchemistConversationPlan GetAlchemistConversationPlan()
        {
            EnsureDataExists();
            if (!data.hubTutorialCompleted)
            {
                return new AlchemistConversationPlan(AlchemistConversationType.TutorialNotCompleted, data.currentQuestIndex, -1, 0);
            }
            if (data.questPhase == QuestPhase.Completed)
            {
                return new AlchemistConversationPlan(AlchemistConversationType.AllQuestsCompleted, data.currentQuestIndex, -1, 0);
            }
            if (data.questPhase == QuestPhase.NotStarted)
            {
                return new AlchemistConversationPlan(AlchemistConversationType.IssueCurrentQuest, data.currentQuestIndex, -1, 0);
            }
            if (data.questPhase == QuestPhase.DeliverPotion)
            {
                return new AlchemistConversationPlan(AlchemistConversationType.WaitingForDelivery, data.currentQuestIndex, -1, 0);
            }

            QuestDefinition current = GetCurrentQuest();
            int rewardGold = current != null ? Mathf.Max(0, current.rewardGold) : 0;
            int nextQuestIndex = data.currentQuestIndex + 1;
            if (nextQuestIndex < QuestCount)
            {
                return new AlchemistConversationPlan(
                    AlchemistConversationType.TurnInAndIssueNext,
                    data.currentQuestIndex,
                    nextQuestIndex,
                    rewardGold
                );
            }

            return new AlchemistConversationPlan(AlchemistConversationType.TurnInFinalQuest, data.currentQuestIndex, -1, rewardGold);
        }

        // Диалоговый путь не способен начислить награду и сдвинуть квест без явного вызова этого метода.
        public bool CompleteAlchemistConversation(AlchemistConversationPlan plan)
        {
            EnsureDataExists();
            switch (plan.Type)
            {
                case AlchemistConversationType.IssueCurrentQuest:
                    if (data.questPhase != QuestPhase.NotStarted || data.currentQuestIndex != plan.CurrentQuestIndex) return false;
                    StartCurrentQuest();
                    break;
                case AlchemistConversationType.WaitingForDelivery:
                case AlchemistConversationType.AllQuestsCompleted:
                case AlchemistConversationType.TutorialNotCompleted:
                    return true;
                case AlchemistConversationType.TurnInAndIssueNext:
                    if (data.questPhase != QuestPhase.ReturnToAlchemist || data.currentQuestIndex != plan.CurrentQuestIndex) return false;
                    // The reward goes through AddGold, so in play it may still be being counted in
                    // after this returns.
                    CompleteCurrentQuestAndReward();
                    data.currentQuestIndex = plan.NextQuestIndex;
                    // Uses the next index fixed in the plan, then sets the DeliverPotion phase and
                    // gives the player the new quest's potion id.
                    StartCurrentQuest();
                    break;
                case AlchemistConversationType.TurnInFinalQuest:
                    if (data.questPhase != QuestPhase.ReturnToAlchemist || data.currentQuestIndex != plan.CurrentQuestIndex) return false;
                    CompleteCurrentQuestAndReward();
                    data.currentQuestIndex = QuestCount;
                    data.questPhase = QuestPhase.Completed;
                    data.carriedQuestPotionId = string.Empty;
                    break;
                default:
                    return false;
            }
            ProgressChanged?.Invoke();
            QuestChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Plans and commits in one call and maps the plan to a result; an unfinished tutorial is
        /// reported as WaitingForDelivery, and AllQuestsCompleted falls to the default branch.
        /// Turn-in results pass the next index, or -1 after the final quest, before the turned-in
        /// index.
        /// </summary>
        public AlchemistInteractionResult ProcessAlchemistInteraction()
        {
            AlchemistConversationPlan plan = GetAlchemistConversationPlan();
            CompleteAlchemistConversation(plan);
            switch (plan.Type)
            {
                case AlchemistConversationType.IssueCurrentQuest:
                    return new AlchemistInteractionResult(AlchemistInteractionType.QuestIssued, plan.CurrentQuestIndex, -1, 0);
                case AlchemistConversationType.WaitingForDelivery:
                case AlchemistConversationType.TutorialNotCompleted:
                    return new AlchemistInteractionResult(AlchemistInteractionType.WaitingForDelivery, plan.CurrentQuestIndex, -1, 0);
                case AlchemistConversationType.TurnInAndIssueNext:
                    return new AlchemistInteractionResult(AlchemistInteractionType.QuestTurnedInAndNextIssued, plan.NextQuestIndex, plan.CurrentQuestIndex, plan.RewardGold);
                case AlchemistConversationType.TurnInFinalQuest:
                    return new AlchemistInteractionResult(AlchemistInteractionType.FinalQuestTurnedIn, -1, plan.CurrentQuestIndex, plan.RewardGold);
                default:
                    return new AlchemistInteractionResult(AlchemistInteractionType.AllQuestsAlreadyCompleted, -1, -1, 0);
            }
        }

        /// <summary>
        /// All four conditions must hold: hub tutorial done, potion being delivered, matching quest
        /// index, and a potion id carried.
        /// </summary>
        public bool CanStartQuestEncounter(int questIndex)
        {
            EnsureDataExists();
            return data.hubTutorialCompleted
                && data.questPhase == QuestPhase.DeliverPotion
                && data.currentQuestIndex == questIndex
                && HasQuestPotion;
        }

        public bool CanDeliverQuestPotion(int questIndex)
        {
            return CanStartQuestEncounter(questIndex);
        }

        /// <summary>
        /// The checks run in order, so a finished story reports QuestAlreadyCompleted before any
        /// index check. On success the progress is saved at once without capturing the player.
        /// </summary>
        public QuestDeliveryResult TryDeliverQuestPotion(int questIndex)
        {
            EnsureDataExists();
            if (data.questPhase == QuestPhase.Completed) return QuestDeliveryResult.QuestAlreadyCompleted;
            if (data.questPhase != QuestPhase.DeliverPotion || !HasQuestPotion) return QuestDeliveryResult.NoActiveDelivery;
            if (questIndex != data.currentQuestIndex) return QuestDeliveryResult.WrongQuestTarget;
            data.questPhase = QuestPhase.ReturnToAlchemist;
            data.carriedQuestPotionId = string.Empty;
            QuestChanged?.Invoke();
            ProgressChanged?.Invoke();
            SaveGame(false);
            return QuestDeliveryResult.Success;
        }

        /// <summary>
        /// Quest ids enter this list only when the quest is turned in to the alchemist, not on
        /// delivery.
        /// </summary>
        public bool IsQuestCompleted(string questId)
        {
            EnsureDataExists();
            return !string.IsNullOrWhiteSpace(questId) && data.completedQuestIds.Contains(questId);
        }

        // Для UI доставка считается завершённой, когда зелье уже передано или квест пройден.
        public bool IsQuestDeliveryFinished(int questIndex)
        {
            EnsureDataExists();
            if (questIndex < 0 || questIndex >= QuestCount) return false;
            if (data.questPhase == QuestPhase.Completed) return true;
            if (data.currentQuestIndex > questIndex) return true;
            return data.currentQuestIndex == questIndex && data.questPhase == QuestPhase.ReturnToAlchemist;
        }

        /// <summary>
        /// Unlike IsQuestDeliveryFinished, it has no range check and treats the current index as
        /// unfinished even after its potion was delivered.
        /// </summary>
        public bool IsQuestIndexFinished(int questIndex)
        {
            EnsureDataExists();
            return data.questPhase == QuestPhase.Completed || data.currentQuestIndex > questIndex;
        }

        /// <summary>
        /// Does nothing when the index has no quest; otherwise the id is recorded once, the reward
        /// is granted, and the carried potion is cleared.
        /// </summary>
        private void CompleteCurrentQuestAndReward()
        {
            QuestDefinition quest = GetCurrentQuest();
            if (quest == null) return;
            if (!string.IsNullOrWhiteSpace(quest.id) && !data.completedQuestIds.Contains(quest.id)) data.completedQuestIds.Add(quest.id);
            AddGold(quest.rewardGold);
            data.carriedQuestPotionId = string.Empty;
        }

        /// <summary>
        /// An index past the last quest ends the story instead of issuing a quest.
        /// </summary>
        private void StartCurrentQuest()
        {
            QuestDefinition quest = GetCurrentQuest();
            if (quest == null)
            {
                data.questPhase = QuestPhase.Completed;
                data.currentQuestIndex = QuestCount;
                data.carriedQuestPotionId = string.Empty;
                return;
            }

            data.questPhase = QuestPhase.DeliverPotion;
            data.carriedQuestPotionId = quest.id;
        }

        /// <summary>
        /// Replaces every null part with defaults and restores the default quest list if it is
        /// empty, so the methods calling this can use data and its members without null checks.
        /// </summary>
        private void EnsureDataExists()
        {
            if (data == null) data = CreateNewSaveData();
            if (data.player == null) data.player = new PlayerProgressData();
            if (data.upgrades == null) data.upgrades = new UpgradeProgressData();
            if (data.completedQuestIds == null) data.completedQuestIds = new List<string>();
            EnsureDefaultQuestSequence();
        }

        /// <summary>
        /// ProgressChanged always fires before QuestChanged.
        /// </summary>
        private void RaiseAllChanged()
        {
            ProgressChanged?.Invoke();
            QuestChanged?.Invoke();
        }
    }
}
