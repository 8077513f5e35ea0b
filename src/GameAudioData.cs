/*
 * Asset holding every clip pool the game's sounds draw from, grouped by player, NPCs, each enemy
 * kind, bosses, the final boss and the interface. It also stores default volumes, 3D playback
 * settings and dialogue typing settings. The private settings are read through properties that
 * clamp them again at runtime, so values that never passed through the Inspector still land in
 * range. GetRandomClip picks one usable clip from a pool, while emitters such as
 * CharacterAudioEmitter choose which pool to use.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "The Last Potion/Audio/Game Audio Data", fileName = "GameAudioData")]
public sealed class GameAudioData : ScriptableObject
{
    [Header("Громкость по умолчанию")]
    [SerializeField, Range(0f, 1f)] private float defaultMasterVolume = 0.2f;
    [SerializeField, Range(0f, 1f)] private float defaultSfxVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float defaultUiVolume = 1f;

    [Header("3D-звук")]
    [SerializeField, Range(0f, 1f)] private float spatialBlend = 1f;
    /// <summary>
    /// Kept at 0.1 or more by both OnValidate and the MinDistance property.
    /// </summary>
    [SerializeField, Min(0.1f)] private float minDistance = 10f;
    [SerializeField, Min(1f)] private float maxDistance = 35f;
    [SerializeField] private AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;

    [Header("Игрок")]
    public AudioClip[] playerFootsteps;
    public AudioClip[] playerCrossbowShots;
    public AudioClip[] playerArrowImpacts;
    public AudioClip[] playerHits;
    public AudioClip[] playerDeath;
    public AudioClip[] healingPotionUse;
    public AudioClip[] stealthStart;
    public AudioClip[] stealthEnd;

    [Header("Мирные NPC")]
    public AudioClip[] humanoidFootsteps;

    [Header("Скелеты")]
    public AudioClip[] skeletonFootsteps;
    [Tooltip("Удары мечом и другие атаки ближнего боя.")]
    public AudioClip[] skeletonAttacks;
    [Tooltip("Выстрелы скелетов из арбалета.")]
    public AudioClip[] skeletonCrossbowShots;
    public AudioClip[] skeletonHits;
    public AudioClip[] skeletonDeath;

    [Header("Слайм / Swarm")]
    public AudioClip[] slimeFootsteps;
    public AudioClip[] slimeAttacks;
    public AudioClip[] slimeHits;
    public AudioClip[] slimeDeath;

    [Header("Обычные враги")]
    public AudioClip[] enemyFootsteps;
    public AudioClip[] enemyMeleeAttacks;
    public AudioClip[] enemyRangedAttacks;
    public AudioClip[] enemyHits;
    public AudioClip[] enemyDeath;

    [Header("Магия и Beholder")]
    public AudioClip[] magicShots;
    public AudioClip[] magicImpacts;
    public AudioClip[] chargedExplosions;

    [Header("Боссы")]
    public AudioClip[] bossAttacks;
    public AudioClip[] bossHits;
    public AudioClip[] bossDeath;

    [Header("Финальный босс — Тень")]
    public AudioClip[] finalShadowFootsteps;
    [Tooltip("Обычные выстрелы Тени стрелами.")]
    public AudioClip[] finalShadowArrowShots;
    [Tooltip("Заряженные магические выстрелы / файрболы Тени.")]
    public AudioClip[] finalShadowChargedShots;
    public AudioClip[] finalShadowArrowImpacts;
    public AudioClip[] finalShadowChargedImpacts;
    public AudioClip[] finalShadowHits;
    public AudioClip[] finalShadowDeath;

    [Header("Интерфейс")]
    public AudioClip[] uiHover;
    public AudioClip[] uiClick;
    public AudioClip[] uiBack;
    public AudioClip[] dialogueOpen;
    public AudioClip[] dialogueAdvance;
    public AudioClip[] dialogueClose;
    public AudioClip[] dialogueTyping;
    [Header("Настройка звука печати диалога")]
    [SerializeField, Range(0f, 1f)] private float dialogueTypingVolume = 0.05f;
    [Tooltip("Минимальная пауза между звуками букв. Не даёт им накладываться десятками.")]
    [SerializeField, Min(0.02f)] private float dialogueTypingMinInterval = 0.14f;
    public AudioClip[] gameSaved;
    public AudioClip[] gameOver;

    /// <summary>
    /// Each getter clamps the stored value again with the same limits OnValidate applies.
    /// </summary>
    public float DefaultMasterVolume => Mathf.Clamp01(defaultMasterVolume);
    public float DefaultSfxVolume => Mathf.Clamp01(defaultSfxVolume);
    public float DefaultUiVolume => Mathf.Clamp01(defaultUiVolume);
    public float SpatialBlend => Mathf.Clamp01(spatialBlend);
    public float MinDistance => Mathf.Max(0.1f, minDistance);
    /// <summary>
    /// Always at least 0.1 above MinDistance: minDistance 10 with maxDistance 5 reads back as 10.1.
    /// </summary>
    public float MaxDistance => Mathf.Max(MinDistance + 0.1f, maxDistance);
    public AudioRolloffMode RolloffMode => rolloffMode;
    public float DialogueTypingVolume => Mathf.Clamp01(dialogueTypingVolume);
    public float DialogueTypingMinInterval => Mathf.Max(0.02f, dialogueTypingMinInterval);

    /// <summary>
    /// Runs only in the editor, so this limits Inspector values; the clamped properties above
    /// enforce the same limits at runtime.
    /// </summary>
    private void OnValidate()
    {
        defaultMasterVolume = Mathf.Clamp01(defaultMasterVolume);
        defaultSfxVolume = Mathf.Clamp01(defaultSfxVolume);
        defaultUiVolume = Mathf.Clamp01(defaultUiVolume);
        spatialBlend = Mathf.Clamp01(spatialBlend);
        dialogueTypingVolume = Mathf.Clamp01(dialogueTypingVolume);
        dialogueTypingMinInterval = Mathf.Max(0.02f, dialogueTypingMinInterval);
        minDistance = Mathf.Max(0.1f, minDistance);
        // Runs after minDistance is clamped, so the 0.1 gap is measured from the corrected
        // minimum.
        maxDistance = Mathf.Max(minDistance + 0.1f, maxDistance);
    }

    public static AudioClip GetRandomClip(AudioClip[] clips)
    {
        // A null or empty pool gives null.
        if (clips == null || clips.Length == 0) return null;

        // Всегда случайный индекс: вариации одного звука не чередуются по кругу,
        // поэтому слух не успевает выделить предсказуемый повтор.
        int start = UnityEngine.Random.Range(0, clips.Length);
        // Scans from the random start and wraps around, so null entries are skipped: with three
        // entries, start 2 and entry 2 null, index (2 + 1) % 3 = 0 is tried next.
        for (int offset = 0; offset < clips.Length; offset++)
        {
            int index = (start + offset) % clips.Length;
            AudioClip clip = clips[index];
            if (clip != null) return clip;
        }

        // Reached only when every entry in the pool is null.
        return null;
    }
}
