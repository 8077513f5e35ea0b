/*
 * Scene component that, in Awake, forwards its mixer routing and GameAudioData to the persistent
 * audio manager, creating the manager if needed, and logs the resulting levels. Its execution
 * order is earlier than the manager's, so among objects in the same scene its Awake runs first.
 * Configure swaps the data asset at runtime and passes it on.
 */
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Sceneовый конфиг для первого запуска. Аудио-менеджер является DontDestroyOnLoad,
/// поэтому следующие сцены берут громкости уже из PlayerPrefs.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(-11000)]
public sealed class GameAudioSceneBootstrap : MonoBehaviour
{
    [SerializeField] private GameAudioData audioData;
    [SerializeField] private AudioMixer audioMixer;
    [SerializeField] private AudioMixerGroup sfxMixerGroup;
    [SerializeField] private AudioMixerGroup uiMixerGroup;
    [SerializeField] private string masterVolumeParameter = "MasterVolume";
    [SerializeField] private string musicVolumeParameter = "MusicVolume";
    [SerializeField] private string sfxVolumeParameter = "SfxVolume";
    [SerializeField] private string uiVolumeParameter = "UiVolume";
    [SerializeField] private bool logDiagnostics = true;

    public GameAudioData AudioData => audioData;

    private void Awake()
    {
        GameAudioManager manager = GameAudioManager.EnsureInstance();
        if (manager == null)
        {
            return;
        }

        // Routing goes first, so the volume reload inside Configure already writes to the new
        // mixer.
        manager.ConfigureAudioRouting(audioMixer, sfxMixerGroup, uiMixerGroup, masterVolumeParameter, musicVolumeParameter, sfxVolumeParameter, uiVolumeParameter);
        manager.Configure(audioData);
        if (logDiagnostics)
        {
            Debug.Log(audioData != null
                ? "[Audio] Подключён GameAudioData: " + audioData.name + ". " +
                  $"Master={manager.MasterVolume:0.00}, " +
                  $"Music={manager.MusicVolume:0.00}, " +
                  $"SFX={manager.SfxVolume:0.00}, " +
                  $"UI={manager.UiVolume:0.00}."
                : "[Audio] В GameAudioSceneBootstrap не назначен GameAudioData.", this);
        }
    }

    /// <summary>
    /// The field is always stored; the manager is updated only in play mode, and the
    /// null-conditional skips it when no manager can be obtained.
    /// </summary>
    public void Configure(GameAudioData data)
    {
        audioData = data;
        if (Application.isPlaying)
        {
            GameAudioManager.EnsureInstance()?.Configure(audioData);
        }
    }
}
