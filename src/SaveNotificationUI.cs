/*
 * Shows a short "saved" notice that slides up from below its authored position while fading in,
 * holds, then slides back down while fading out. The authored anchored position is captured once,
 * in Awake or the first ShowSaved, as the visible spot, and the hidden spot lies hiddenOffsetY
 * lower. All timing uses unscaled time. A new ShowSaved stops any running animation and plays it
 * again from the hidden state.
 */
using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// Короткое уведомление снизу экрана об успешном автосохранении.
/// </summary>
[DisallowMultipleComponent]
public sealed class SaveNotificationUI : MonoBehaviour
{
    [Header("Ссылки")]
    [SerializeField] private RectTransform panel;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private TMP_Text messageText;
    [SerializeField] private string savedMessage = "Игра сохранена";

    [Header("Анимация снизу")]
    [SerializeField, Min(0f)] private float hiddenOffsetY = 120f;
    [SerializeField, Min(0.01f)] private float showDuration = 0.18f;
    [SerializeField, Min(0f)] private float visibleDuration = 0.62f;
    [SerializeField, Min(0.01f)] private float hideDuration = 0.2f;

    private Coroutine animationRoutine;
    private Vector2 visiblePosition;
    private Vector2 hiddenPosition;
    private bool initialized;

    private void Reset()
    {
        panel = transform as RectTransform;
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        messageText = GetComponentInChildren<TMP_Text>(true);
    }

    private void Awake()
    {
        // Must run before anything moves the panel, because the current anchored position becomes
        // the visible position.
        Initialize();
        SetHiddenImmediate();
    }

    public void ShowSaved()
    {
        // An inactive object cannot run coroutines, so it is activated first; if Awake has not yet
        // run, it runs now and hides the panel.
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }

        Initialize();

        if (messageText != null)
        {
            messageText.text = savedMessage;
        }

        if (animationRoutine != null)
        {
            // Stopping the previous run keeps two coroutines from writing to the panel at once.
            StopCoroutine(animationRoutine);
        }

        animationRoutine = StartCoroutine(PlayRoutine());
    }

    private void Initialize()
    {
        if (initialized)
        {
            return;
        }

        if (panel == null)
        {
            panel = transform as RectTransform;
        }

        if (canvasGroup == null)
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }

        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        visiblePosition = panel != null ? panel.anchoredPosition : Vector2.zero;
        // With the default offset of 120, a panel authored at y = 40 hides at y = -80.
        hiddenPosition = visiblePosition + Vector2.down * hiddenOffsetY;
        initialized = true;
    }

    private IEnumerator PlayRoutine()
    {
        // The notice never blocks clicks or takes input, even while it is visible.
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;

        yield return Animate(hiddenPosition, visiblePosition, 0f, 1f, showDuration);

        if (visibleDuration > 0f)
        {
            // A realtime wait, so the hold still lasts while Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(visibleDuration);
        }

        yield return Animate(visiblePosition, hiddenPosition, 1f, 0f, hideDuration);

        SetHiddenImmediate();
        animationRoutine = null;
    }

    private IEnumerator Animate(
        Vector2 fromPosition,
        Vector2 toPosition,
        float fromAlpha,
        float toAlpha,
        float duration)
    {
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / duration);
            // Smoothstep easing 3t² − 2t³: t = 0.25 gives about 0.156, and t = 0.5 gives 0.5.
            float smoothed = normalized * normalized * (3f - 2f * normalized);

            if (panel != null)
            {
                panel.anchoredPosition = Vector2.LerpUnclamped(
                    fromPosition,
                    toPosition,
                    smoothed);
            }

            canvasGroup.alpha = Mathf.LerpUnclamped(fromAlpha, toAlpha, smoothed);
            yield return null;
        }

        // Sets the end values directly as well, which also covers a duration of zero or less, when
        // the loop does not run.
        if (panel != null)
        {
            panel.anchoredPosition = toPosition;
        }

        canvasGroup.alpha = toAlpha;
    }

    private void SetHiddenImmediate()
    {
        // Initialize runs only once, so calling it here lets this method be used on its own.
        Initialize();

        if (panel != null)
        {
            panel.anchoredPosition = hiddenPosition;
        }

        canvasGroup.alpha = 0f;
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;
    }
}
