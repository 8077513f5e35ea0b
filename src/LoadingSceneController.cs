/*
 * Runs the loading scene. It reads and clears the target scene from SceneTransitionData, then
 * loads it asynchronously with activation held back. The slider fills until the load reaches
 * Unity's 0.9 ready point and the minimum time has passed. It then fades out through
 * SceneFadeController, arms the fade-in for the next scene, and lets the scene activate. A dot
 * animation cycles on the loading text every frame, independent of the load.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LoadingSceneController : MonoBehaviour
{
    [SerializeField]
    private float minimumLoadingTime = 2.5f;

    [SerializeField]
    private float fadeOutDuration = 0.5f;

    [SerializeField]
    private float nextSceneFadeInDuration = 0.5f;

    [SerializeField]
    private Slider progressSlider;

    [Header("Loading Text")]
    [SerializeField]
    private TMP_Text loadingText;

    [SerializeField]
    private string loadingTextBase = "Loading";

    [SerializeField]
    private float dotsInterval = 0.35f;

    [SerializeField]
    private int maxDots = 3;

    private float dotsTimer;
    private int dotsCount;

    private void Awake()
    {
        // Shows the base text with zero dots before the first Update runs.
        RefreshLoadingText();
    }

    private void Update()
    {
        AnimateLoadingDots();
    }

    private IEnumerator Start()
    {
        if (!SceneTransitionData.HasTargetScene)
        {
            Debug.LogWarning("LoadingSceneController: No target scene was set before opening the loading scene.", this);
            yield break;
        }

        string targetSceneName = SceneTransitionData.TargetSceneName;
        // The target is cleared before loading starts. A later visit to the loading scene with no
        // new target then stops at the warning above instead of loading this scene again.
        SceneTransitionData.ClearTargetScene();

        AsyncOperation loadOperation = SceneManager.LoadSceneAsync(targetSceneName);
        if (loadOperation == null)
        {
            Debug.LogWarning("LoadingSceneController: Failed to start loading scene '" + targetSceneName + "'.", this);
            yield break;
        }

        // While activation is held, progress stops at 0.9. That is why the loop and the ratio
        // below treat 0.9 as full.
        loadOperation.allowSceneActivation = false;

        float elapsedTime = 0.0f;

        while (loadOperation.progress < 0.9f || elapsedTime < minimumLoadingTime)
        {
            elapsedTime += Time.deltaTime;

            float operationProgress = Mathf.Clamp01(loadOperation.progress / 0.9f);
            float minimumTimeProgress = minimumLoadingTime > 0.0f
                ? Mathf.Clamp01(elapsedTime / minimumLoadingTime)
                : 1.0f;

            // The slider shows the slower of the two values. For example, if the load has reached
            // 0.9 (1.0 normalized) after 1 s of a 2.5 s minimum, the slider shows 0.4.
            SetProgress(Mathf.Min(operationProgress, minimumTimeProgress));
            yield return null;
        }

        SetProgress(1.0f);
        yield return SceneFadeController.FadeOut(fadeOutDuration);
        // Armed after the fade-out and before activation, so the new scene opens black and then
        // fades in.
        SceneFadeController.PrepareFadeInOnNextSceneLoad(nextSceneFadeInDuration);
        loadOperation.allowSceneActivation = true;
    }

    private void SetProgress(float value)
    {
        if (progressSlider != null)
        {
            progressSlider.value = Mathf.Clamp01(value);
        }
    }

    private void AnimateLoadingDots()
    {
        if (loadingText == null || dotsInterval <= 0.0f)
        {
            return;
        }

        dotsTimer += Time.deltaTime;

        // A loop rather than an if, so a long frame can advance several steps. With maxDots 3, the
        // count runs 0, 1, 2, 3, 0.
        while (dotsTimer >= dotsInterval)
        {
            dotsTimer -= dotsInterval;
            dotsCount++;

            if (dotsCount > maxDots)
            {
                dotsCount = 0;
            }

            RefreshLoadingText();
        }
    }

    private void RefreshLoadingText()
    {
        if (loadingText == null)
        {
            return;
        }

        // The clamp keeps a negative maxDots from producing a negative string length.
        int visibleDots = Mathf.Clamp(dotsCount, 0, Mathf.Max(0, maxDots));
        loadingText.text = loadingTextBase + new string('.', visibleDots);
    }
}
