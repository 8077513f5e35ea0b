/*
 * Shows a game-over screen a short real-time delay after the scene's PlayerHealth raises OnDeath.
 * It freezes time, optionally pauses audio, and then drives one of three exits: reload the last
 * save, load the main menu, or quit. A static activeInstance keeps one controller in charge, and a
 * second controller disables itself. IsGameOver is shared static state, and ResetGlobalState and
 * PrepareForSceneChange undo the freeze. Once a load or quit begins, the transitioning flag turns
 * every button handler and death event into a no-op, and loads fade out before handing the target
 * through SceneTransitionData.
 */
using System.Collections;
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Экран смерти игрока. Управляет появлением экрана, финальной паузой, продолжением
/// с последнего сохранения из ProgressManager, возвратом в меню, выходом из игры
/// и переходом через затемнение/LoadingScene.
/// </summary>
[DisallowMultipleComponent]
public sealed class GameOverController : MonoBehaviour
{
    /// <summary>
    /// The controller that owns the static state: Awake uses it to make duplicates step aside, and
    /// OnDestroy uses it so only the owner resets time and audio.
    /// </summary>
    private static GameOverController activeInstance;

    [Header("Показ")]
    [SerializeField, Min(0f)] private float showDelay = 1.2f;
    /// <summary>
    /// Only decides whether ShowGameOver pauses audio; PrepareForSceneChange unpauses it either
    /// way.
    /// </summary>
    [SerializeField] private bool pauseAudioAfterDeath = true;

    [Header("UI")]
    [SerializeField] private GameObject gameOverRoot;
    [SerializeField] private Button continueButton;
    /// <summary>
    /// Selected by SelectFirstButton so keyboard and gamepad navigation has a starting point.
    /// </summary>
    [SerializeField] private GameObject firstSelectedObject;

    [Header("Сцены")]
    [SerializeField] private string mainMenuSceneName = "MainMenu";
    [SerializeField] private bool useLoadingScene = true;
    [SerializeField] private string loadingSceneName = "LoadingScene";
    [SerializeField, Min(0f)] private float fadeOutDuration = 0.25f;
    [SerializeField, Min(0f)] private float fadeInDuration = 0.5f;

    private PlayerHealth playerHealth;
    private Coroutine showRoutine;
    /// <summary>
    /// Set when a load or quit starts and never cleared in this class, so the controller stays
    /// inert until the scene change replaces it.
    /// </summary>
    private bool transitioning;

    public static bool IsGameOver { get; private set; }

    private void Awake()
    {
        // A duplicate disables itself before touching static state; a disabled component gets no
        // Start or Update, so it never subscribes to death.
        if (activeInstance != null && activeInstance != this)
        {
            enabled = false;
            return;
        }

        activeInstance = this;
        // Clears a frozen timeScale or paused audio left over from an earlier game over.
        ResetGlobalState();

        if (gameOverRoot != null)
        {
            // Hidden at load so the screen only appears through ShowGameOver.
            gameOverRoot.SetActive(false);
        }
    }

    private void Start()
    {
        ResolvePlayerHealth();
        Subscribe();
        RefreshContinueButton();
    }

    private void Update()
    {
        // Поддержка порядка выполнения Awake между PlayerHealth и UI при смене сцены.
        if (playerHealth == null)
        {
            // Polling stops once a PlayerHealth is found; if that object is destroyed, the engine
            // null check restarts the search and resubscribes to its replacement.
            ResolvePlayerHealth();
            Subscribe();
        }
    }

    private void OnDisable()
    {
        Unsubscribe();

        if (showRoutine != null)
        {
            // Stopping the pending routine means a death just before disabling never opens the
            // screen.
            StopCoroutine(showRoutine);
            showRoutine = null;
        }
    }

    private void OnDestroy()
    {
        // A disabled duplicate being destroyed must not unfreeze the owner's active game over.
        if (activeInstance != this)
        {
            return;
        }

        activeInstance = null;
        ResetGlobalState();
    }

    private void ResolvePlayerHealth()
    {
        if (playerHealth == null)
        {
            playerHealth = FindFirstObjectByType<PlayerHealth>();
        }
    }

    private void Subscribe()
    {
        if (playerHealth == null)
        {
            return;
        }

        // Removing before adding keeps exactly one subscription, since Subscribe runs from both
        // Start and Update.
        playerHealth.OnDeath -= HandlePlayerDeath;
        playerHealth.OnDeath += HandlePlayerDeath;
    }

    private void Unsubscribe()
    {
        if (playerHealth != null)
        {
            playerHealth.OnDeath -= HandlePlayerDeath;
        }
    }

    private void HandlePlayerDeath()
    {
        // Repeated OnDeath calls are dropped: a pending routine, a shown screen or a running
        // transition each block a second show.
        if (transitioning || IsGameOver || showRoutine != null)
        {
            return;
        }

        showRoutine = StartCoroutine(ShowAfterDelay());
    }

    private IEnumerator ShowAfterDelay()
    {
        float elapsed = 0f;
        // Counts unscaled time, so the delay still runs out when timeScale is already 0; with
        // showDelay 1.2 at 60 fps it waits about 72 frames.
        while (elapsed < showDelay)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        showRoutine = null;
        ShowGameOver();
    }

    public void ShowGameOver()
    {
        if (IsGameOver || transitioning)
        {
            return;
        }

        // Resets the pause menu's static state before this screen takes over time and the cursor.
        PauseMenuController.ForceResetState();

        ProgressManager progress = ProgressManager.EnsureInstance();
        // EnsureInstance may return null, so the request is made only when a ProgressManager
        // exists.
        progress?.RequestFullHealthOnNextPlayerRestore();

        IsGameOver = true;
        // Stops scaled gameplay; the UI and ShowAfterDelay keep working because they do not depend
        // on scaled time.
        Time.timeScale = 0f;

        if (pauseAudioAfterDeath)
        {
            AudioListener.pause = true;
        }

        if (gameOverRoot != null)
        {
            gameOverRoot.SetActive(true);
            // Last sibling is drawn above the other children of the same parent.
            gameOverRoot.transform.SetAsLastSibling();
        }

        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;

        RefreshContinueButton();
        SelectFirstButton();
        GameAudioData audioData = GameAudioManager.Instance != null ? GameAudioManager.Instance.Data : null;
        // When there is no audio manager or no audio data, null is passed as the clip set.
        GameAudioManager.PlayUiRandom(audioData != null ? audioData.gameOver : null, 1f);
    }

    public void ContinueFromLastSave()
    {
        if (transitioning)
        {
            return;
        }

        ProgressManager progress = ProgressManager.EnsureInstance();
        // HasSaveFile is checked before LoadGame, so a missing file is never loaded; any failure
        // disables the button and leaves the screen open.
        if (progress == null || !progress.HasSaveFile || !progress.LoadGame())
        {
            RefreshContinueButton();
            return;
        }

        // The request is applied at once, so the full-health restore is in the loaded progress
        // before the scene changes.
        progress.RequestFullHealthOnNextPlayerRestore();
        progress.ApplyFullHealthRestoreIfRequested();

        string sceneName = progress.LastSceneName;
        string spawnId = progress.LastSpawnPointId;
        // CanStreamedLevelBeLoaded is false for scenes missing from Build Settings; the screen
        // then stays up with time frozen.
        if (string.IsNullOrWhiteSpace(sceneName) || !Application.CanStreamedLevelBeLoaded(sceneName))
        {
            Debug.LogError("GameOverController: сохранённая сцена отсутствует в Build Settings.", this);
            return;
        }

        // A saved position travels with the spawn id and is handed to SceneTransitionData in
        // LoadSceneRoutine.
        bool hasPlayerPosition = progress.TryGetLastPlayerPosition(out Vector3 playerPosition);
        StartCoroutine(LoadSceneRoutine(sceneName, spawnId, true, CursorLockMode.None, hasPlayerPosition, playerPosition));
    }

    public void ReturnToMainMenu()
    {
        if (transitioning)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(mainMenuSceneName) || !Application.CanStreamedLevelBeLoaded(mainMenuSceneName))
        {
            Debug.LogError($"GameOverController: сцена '{mainMenuSceneName}' не найдена.", this);
            return;
        }

        StartCoroutine(LoadSceneRoutine(mainMenuSceneName, string.Empty, true, CursorLockMode.None));
    }

    public void QuitGame()
    {
        if (transitioning)
        {
            return;
        }

        // Set first so clicks during quitting are ignored; in the editor Application.Quit does
        // nothing, so the screen simply hides and time resumes.
        transitioning = true;
        PrepareForSceneChange(true, CursorLockMode.None);
        Application.Quit();
    }

    public void RefreshContinueButton()
    {
        if (continueButton == null)
        {
            return;
        }

        ProgressManager progress = ProgressManager.EnsureInstance();
        // The button is disabled when there is no ProgressManager or no save file.
        continueButton.interactable = progress != null && progress.HasSaveFile;
    }

    private IEnumerator LoadSceneRoutine(
        string sceneName,
        string spawnPointId,
        bool showCursor,
        CursorLockMode cursorLockMode,
        bool hasPlayerPosition = false,
        Vector3 playerPosition = default)
    {
        // Set before the fade yields, so clicks during the fade are ignored while the game-over
        // freeze is kept until the fade ends.
        transitioning = true;

        yield return SceneFadeController.FadeOut(fadeOutDuration);

        PrepareForSceneChange(showCursor, cursorLockMode);
        // The target is stored before either load path; the direct path below clears the target
        // scene again.
        SceneTransitionData.SetTarget(sceneName, spawnPointId);
        if (hasPlayerPosition)
        {
            SceneTransitionData.SetTargetPlayerPosition(playerPosition);
        }

        SceneFadeController.PrepareFadeInOnNextSceneLoad(fadeInDuration);

        // The loading scene is used only when it is enabled, named and in the build; otherwise the
        // target scene is loaded directly.
        if (useLoadingScene && !string.IsNullOrWhiteSpace(loadingSceneName) && Application.CanStreamedLevelBeLoaded(loadingSceneName))
        {
            SceneManager.LoadScene(loadingSceneName);
        }
        else
        {
            SceneTransitionData.ClearTargetScene();
            SceneManager.LoadScene(sceneName);
        }
    }

    private void PrepareForSceneChange(bool showCursor, CursorLockMode cursorLockMode)
    {
        IsGameOver = false;
        Time.timeScale = 1f;
        AudioListener.pause = false;

        if (gameOverRoot != null)
        {
            gameOverRoot.SetActive(false);
        }

        Cursor.visible = showCursor;
        Cursor.lockState = cursorLockMode;

        if (EventSystem.current != null)
        {
            // Drops any focused button so nothing stays selected once the screen hides.
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    private void SelectFirstButton()
    {
        if (EventSystem.current == null)
        {
            return;
        }

        // Clearing first forces a fresh selection even if firstSelectedObject was already
        // selected.
        EventSystem.current.SetSelectedGameObject(null);
        if (firstSelectedObject != null)
        {
            EventSystem.current.SetSelectedGameObject(firstSelectedObject);
        }
    }

    private static void ResetGlobalState()
    {
        IsGameOver = false;
        Time.timeScale = 1f;
        AudioListener.pause = false;
    }

    /// <summary>
    /// Аварийная очистка состояния для меню/новой игры/нового уровня.
    /// </summary>
    public static void ForceResetState()
    {
        // Hides the current owner's UI before dropping it; that instance's OnDestroy then returns
        // early, and the next controller's Awake takes ownership.
        if (activeInstance != null && activeInstance.gameOverRoot != null)
        {
            activeInstance.gameOverRoot.SetActive(false);
        }

        activeInstance = null;
        ResetGlobalState();
    }
}
