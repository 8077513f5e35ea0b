using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Пауза по Escape: показывает панель паузы, останавливает время и звук.
/// </summary>
[DisallowMultipleComponent]
public sealed class PauseMenuController : MonoBehaviour
{
    [Header("Ссылки")]
    [SerializeField] private GameObject pausePanel;

    /// <summary>
    /// The controller that paused the game, so ForceResetState can hide its panel.
    /// </summary>
    private static PauseMenuController pausedController;

    private float timeScaleBeforePause = 1f;
    private bool audioPauseBeforePause;

    public static bool IsPaused { get; private set; }

    private void Awake()
    {
        // The panel is hidden at startup, whatever the scene had active.
        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }
    }

    private void Update()
    {
        if (Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            return;
        }

        // The Escape that closes the upgrade window, and any Escape on the game-over screen, is
        // not a pause request.
        if (UpgradeWindowController.BlocksPauseThisFrame || GameOverController.IsGameOver)
        {
            return;
        }

        if (IsPaused)
        {
            Resume();
        }
        else
        {
            Pause();
        }
    }

    private void OnDestroy()
    {
        // A scene unloaded while paused must not leave the next scene frozen.
        if (pausedController == this)
        {
            Resume();
        }
    }

    /// <summary>
    /// Clears the pause and hides the panel without touching time or audio; the caller (the
    /// game-over screen) sets those itself.
    /// </summary>
    public static void ForceResetState()
    {
        if (pausedController != null && pausedController.pausePanel != null)
        {
            pausedController.pausePanel.SetActive(false);
        }

        pausedController = null;
        IsPaused = false;
    }

    private void Pause()
    {
        timeScaleBeforePause = Time.timeScale;
        audioPauseBeforePause = AudioListener.pause;
        IsPaused = true;
        pausedController = this;
        Time.timeScale = 0f;
        AudioListener.pause = true;

        if (pausePanel != null)
        {
            pausePanel.SetActive(true);
            pausePanel.transform.SetAsLastSibling();
        }

        Debug.Log("PauseMenuController: paused", this);
    }

    private void Resume()
    {
        IsPaused = false;
        pausedController = null;
        Time.timeScale = timeScaleBeforePause;
        AudioListener.pause = audioPauseBeforePause;

        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }

        Debug.Log("PauseMenuController: resumed", this);
    }
}
