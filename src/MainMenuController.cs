/*
 * Menu buttons call the three public methods. Starting or continuing stores the target scene,
 * spawn point and, when one was saved, the player position in SceneTransitionData, then fades out
 * into the loading scene. Once the coroutine sets the transitioning flag, further start or
 * continue presses do nothing, and nothing here clears the flag again.
 */
using System.Collections;
using TheLastPotion.Progress;
using UnityEngine;

/// <summary>
/// Главное меню: новая игра, продолжение с сохранения из ProgressManager и выход из игры
/// с переходом через затемнение/LoadingScene.
/// </summary>
[DisallowMultipleComponent]
public sealed class MainMenuController : MonoBehaviour
{
    [Header("Сцены")]
    [SerializeField] private string newGameSceneName = "Hub";
    [SerializeField] private string loadingSceneName = "LoadingScene";
    [SerializeField, Min(0f)] private float fadeOutDuration = 0.25f;
    [SerializeField, Min(0f)] private float fadeInDuration = 0.5f;

    private bool transitioning;

    public void StartNewGame()
    {
        if (transitioning)
        {
            return;
        }

        // ProgressManager sets up the new game before the load starts; the load gets an empty
        // spawn id and no player position.
        ProgressManager.EnsureInstance().StartNewGame(newGameSceneName);
        StartCoroutine(LoadSceneRoutine(newGameSceneName, string.Empty, false, default));
    }

    public void ContinueFromSave()
    {
        if (transitioning)
        {
            return;
        }

        ProgressManager progress = ProgressManager.EnsureInstance();
        // Without a save or a saved scene the menu stays open.
        if (!progress.LoadGame() || string.IsNullOrWhiteSpace(progress.LastSceneName))
        {
            Debug.LogWarning("MainMenuController: нет сохранённой сцены для продолжения.", this);
            return;
        }

        // When no position was saved, playerPosition is ignored because the flag passed with it is
        // false.
        bool hasPlayerPosition = progress.TryGetLastPlayerPosition(out Vector3 playerPosition);
        StartCoroutine(LoadSceneRoutine(progress.LastSceneName, progress.LastSpawnPointId, hasPlayerPosition, playerPosition));
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    private IEnumerator LoadSceneRoutine(string sceneName, string spawnPointId, bool hasPlayerPosition, Vector3 playerPosition)
    {
        transitioning = true;
        // The target is stored first, and the fade then loads loadingSceneName rather than
        // sceneName itself.
        SceneTransitionData.SetTarget(sceneName, spawnPointId);
        if (hasPlayerPosition)
        {
            SceneTransitionData.SetTargetPlayerPosition(playerPosition);
        }

        yield return SceneFadeController.FadeOutAndLoadScene(loadingSceneName, fadeOutDuration, fadeInDuration);
    }
}
