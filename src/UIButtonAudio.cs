/*
 * Plays UI sounds for one button through the audio manager: pointer enter and selection play a
 * hover clip, while click and submit play a click clip. When enabled, names containing back,
 * close, exit, quit, menu or the Cyrillic fragments listed below switch a click to the back clip
 * set. A keyboard or gamepad user hears the same sounds as a mouse user.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Проигрывает общий UI-звук кнопки без дополнительных отдельных компонентов на каждой кнопке сцены.
/// GameAudioManager добавляет этот компонент автоматически к найденным Button.
/// </summary>
[DisallowMultipleComponent]
public sealed class UIButtonAudio : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler, ISelectHandler, ISubmitHandler
{
    [SerializeField] private bool useBackSoundForCloseButtons = true;
    [SerializeField, Range(0f, 1f)] private float volume = 1f;

    public void OnPointerEnter(PointerEventData eventData)
    {
        PlayHover();
    }

    public void OnSelect(BaseEventData eventData)
    {
        PlayHover();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        PlayClick();
    }

    public void OnSubmit(BaseEventData eventData)
    {
        PlayClick();
    }

    private void PlayHover()
    {
        GameAudioData data = GetData();
        // Without data, a null clip array is passed on, so whether anything plays depends on
        // GameAudioData.GetRandomClip.
        GameAudioManager.PlayUiRandom(data != null ? data.uiHover : null, volume);
    }

    private void PlayClick()
    {
        GameAudioData data = GetData();
        if (data == null)
        {
            return;
        }

        AudioClip[] clips = useBackSoundForCloseButtons && IsBackOrCloseButton()
            ? data.uiBack
            : data.uiClick;
        GameAudioManager.PlayUiRandom(clips, volume);
    }

    private bool IsBackOrCloseButton()
    {
        // The match is on lowercase substrings of the GameObject name, so any name containing
        // "menu" counts as a back button.
        string buttonName = gameObject.name.ToLowerInvariant();
        return buttonName.Contains("back")
            || buttonName.Contains("close")
            || buttonName.Contains("exit")
            || buttonName.Contains("quit")
            || buttonName.Contains("menu")
            || buttonName.Contains("назад")
            || buttonName.Contains("закры")
            || buttonName.Contains("выход");
    }

    private static GameAudioData GetData()
    {
        GameAudioManager manager = GameAudioManager.Instance;
        return manager != null ? manager.Data : null;
    }
}
