/*
 * Keeps one persistent full-screen overlay that fades the view to black and back, with
 * scene-transition audio set to one minus the overlay alpha. A bootstrap that runs before the
 * first scene load creates the instance, starts it black and silent, and schedules a fade-in for
 * that scene. Callers fade out through the static coroutines. PrepareFadeInOnNextSceneLoad then
 * sets black plus a pending flag, which sceneLoaded or Update turns into a fade-in. Only one fade
 * runs at a time: a new fade stops the running one and continues from the current alpha.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SceneFadeController : MonoBehaviour
{
    /// <summary>
    /// This is the highest value a canvas sorting order can take, so the overlay draws above other
    /// overlay canvases.
    /// </summary>
    private const int FadeSortingOrder = 32767;

    [SerializeField]
    private float awakeFadeInDuration = 0.5f;

    [SerializeField]
    private bool fadeInOnAwake;

    private static SceneFadeController instance;
    /// <summary>
    /// These are static so a pending request survives the scene change. fadeInRequestedFromScene
    /// records the scene that made the request, which lets Update detect when a different scene has
    /// become active.
    /// </summary>
    private static bool fadeInOnNextSceneLoad;
    private static bool fadeInOnInitialSceneLoad;
    private static float nextSceneFadeInDuration = 0.5f;
    private static string fadeInRequestedFromScene;

    private Image fadeImage;
    private Coroutine fadeRoutine;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        SceneFadeController controller = EnsureInstance();
        controller.SetAlpha(1.0f);
        SetSceneAudioMultiplier(0.0f);
        fadeInOnInitialSceneLoad = true;
        // The first scene's fade-in uses this component's serialized default, clamped at zero.
        nextSceneFadeInDuration = Mathf.Max(0.0f, controller.awakeFadeInDuration);
    }

    public static IEnumerator FadeOut(float duration)
    {
        SceneFadeController controller = EnsureInstance();
        yield return controller.FadeTo(1.0f, duration);
    }

    public static IEnumerator FadeIn(float duration)
    {
        SceneFadeController controller = EnsureInstance();
        yield return controller.FadeTo(0.0f, duration);
    }

    public static IEnumerator FadeOutAndLoadScene(string sceneName, float fadeOutDuration, float fadeInDuration)
    {
        yield return FadeOut(fadeOutDuration);

        PrepareFadeInOnNextSceneLoad(fadeInDuration);
        SceneManager.LoadScene(sceneName);
    }

    public static void PrepareFadeInOnNextSceneLoad(float fadeInDuration)
    {
        // Setting black here keeps the screen covered even when no fade-out ran beforehand.
        EnsureInstance().SetAlpha(1.0f);
        SetSceneAudioMultiplier(0.0f);
        fadeInOnNextSceneLoad = true;
        nextSceneFadeInDuration = Mathf.Max(0.0f, fadeInDuration);
        fadeInRequestedFromScene = SceneManager.GetActiveScene().name;
    }

    private static SceneFadeController EnsureInstance()
    {
        if (instance != null)
        {
            return instance;
        }

        GameObject fadeObject = new GameObject("Scene Fade Controller");
        // AddComponent runs Awake immediately, and Awake assigns instance, so the return below
        // yields the new component.
        fadeObject.AddComponent<SceneFadeController>();
        DontDestroyOnLoad(fadeObject);

        return instance;
    }

    private void Awake()
    {
        // A second controller, for example one placed in a scene, destroys itself and the existing
        // one is kept.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);

        if (fadeImage == null)
        {
            CreateFadeCanvas();
        }

        if (fadeInOnAwake)
        {
            SetAlpha(1.0f);
            StartCoroutine(FadeIn(awakeFadeInDuration));
        }
    }

    private void OnEnable()
    {
        SceneManager.sceneLoaded += HandleSceneLoaded;
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= HandleSceneLoaded;
    }

    private void Update()
    {
        if (!fadeInOnNextSceneLoad)
        {
            return;
        }

        // While the scene that made the request is still active, the pending fade-in waits. It
        // starts once the active scene name differs, which covers loads where sceneLoaded has not
        // started the fade.
        if (SceneManager.GetActiveScene().name == fadeInRequestedFromScene)
        {
            return;
        }

        StartPreparedFadeIn();
    }

    private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (fadeInOnNextSceneLoad)
        {
            StartPreparedFadeIn();
            return;
        }

        // This path runs once, for the first scene after Bootstrap.
        if (fadeInOnInitialSceneLoad)
        {
            fadeInOnInitialSceneLoad = false;
            StartCoroutine(FadeIn(nextSceneFadeInDuration));
        }
    }

    private void StartPreparedFadeIn()
    {
        // The flag is cleared first so Update and sceneLoaded cannot both start the fade.
        fadeInOnNextSceneLoad = false;
        StartCoroutine(FadeIn(nextSceneFadeInDuration));
    }

    private void CreateFadeCanvas()
    {
        Canvas canvas = gameObject.GetComponent<Canvas>();
        if (canvas == null)
        {
            canvas = gameObject.AddComponent<Canvas>();
        }

        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = FadeSortingOrder;

        // The raycaster lets the overlay block clicks. SetAlpha enables raycastTarget only when
        // alpha is above 0.01, so input passes through a clear overlay.
        if (gameObject.GetComponent<GraphicRaycaster>() == null)
        {
            gameObject.AddComponent<GraphicRaycaster>();
        }

        GameObject imageObject = new GameObject("Fade Overlay");
        imageObject.transform.SetParent(transform, false);

        // Anchors from 0 to 1 with zero offsets stretch the image over the whole screen.
        RectTransform rectTransform = imageObject.AddComponent<RectTransform>();
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.offsetMin = Vector2.zero;
        rectTransform.offsetMax = Vector2.zero;

        fadeImage = imageObject.AddComponent<Image>();
        fadeImage.color = Color.clear;
        fadeImage.raycastTarget = false;
    }

    private IEnumerator FadeTo(float targetAlpha, float duration)
    {
        // Stopping the running fade leaves its alpha where it was, and the new fade starts from
        // that value.
        if (fadeRoutine != null)
        {
            StopCoroutine(fadeRoutine);
        }

        fadeRoutine = StartCoroutine(FadeRoutine(targetAlpha, duration));
        yield return fadeRoutine;
    }

    private IEnumerator FadeRoutine(float targetAlpha, float duration)
    {
        // Because the fade starts from the current alpha, a fade interrupted halfway only covers
        // the remaining distance.
        float startAlpha = fadeImage.color.a;
        float elapsedTime = 0.0f;
        duration = Mathf.Max(0.0f, duration);

        // A duration of zero or less snaps both alpha and audio to the target immediately.
        if (duration <= 0.0f)
        {
            SetAlpha(targetAlpha);
            SetSceneAudioMultiplier(GetAudioMultiplierForAlpha(targetAlpha));
            fadeRoutine = null;
            yield break;
        }

        float startAudioMultiplier = GetSceneAudioMultiplier();
        float targetAudioMultiplier = GetAudioMultiplierForAlpha(targetAlpha);

        while (elapsedTime < duration)
        {
            // Unscaled time keeps fades running when Time.timeScale is zero.
            elapsedTime += Time.unscaledDeltaTime;

            // For example, with a duration of 0.5 fading alpha from 1 to 0, after 0.25 s the alpha
            // is 0.5 and the audio has moved halfway from its start toward 1.
            float lerpAmount = Mathf.Clamp01(elapsedTime / duration);
            SetAlpha(Mathf.Lerp(startAlpha, targetAlpha, lerpAmount));
            SetSceneAudioMultiplier(Mathf.Lerp(startAudioMultiplier, targetAudioMultiplier, lerpAmount));
            yield return null;
        }

        SetAlpha(targetAlpha);
        SetSceneAudioMultiplier(targetAudioMultiplier);
        fadeRoutine = null;
    }

    private void SetAlpha(float alpha)
    {
        if (fadeImage == null)
        {
            return;
        }

        Color color = fadeImage.color;
        color.a = Mathf.Clamp01(alpha);
        fadeImage.color = color;
        fadeImage.raycastTarget = color.a > 0.01f;
    }

    private static float GetAudioMultiplierForAlpha(float alpha)
    {
        return 1.0f - Mathf.Clamp01(alpha);
    }

    private static float GetSceneAudioMultiplier()
    {
        GameAudioManager audioManager = GameAudioManager.Instance;
        // Without a GameAudioManager, the starting value is taken as full volume.
        return audioManager != null ? audioManager.SceneTransitionVolumeMultiplier : 1.0f;
    }

    private static void SetSceneAudioMultiplier(float multiplier)
    {
        GameAudioManager audioManager = GameAudioManager.Instance;
        if (audioManager != null)
        {
            audioManager.SetSceneTransitionVolumeMultiplier(multiplier);
            return;
        }

        // The fallback scales the global AudioListener volume directly.
        AudioListener.volume = Mathf.Clamp01(multiplier);
    }
}
