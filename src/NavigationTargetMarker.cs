/*
 * Marks world points for navigation and keeps a static list of the markers that are currently
 * enabled. Callers fetch that list with GetActiveMarkers and ask each marker whether it Matches
 * the current ProgressManager state. A marker matches only if it passes, in order, the tutorial
 * flag, the quest index list, the quest phase mask and the story potion requirement. Priority, an
 * optional arrival distance and the offset world position are exposed for the caller to use.
 */
using System.Collections.Generic;
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Отмечает точку, к которой навигационная стрелка должна провести игрока.
/// Компонент можно положить на любой GameObject: на дверь, вход в здание, портал, NPC или точку триггера.
/// </summary>
[DisallowMultipleComponent]
public sealed class NavigationTargetMarker : MonoBehaviour
{
    /// <summary>
    /// Shared by every marker. Entries are added in OnEnable and removed in OnDisable or OnDestroy.
    /// </summary>
    private static readonly List<NavigationTargetMarker> ActiveMarkers = new();

    [Header("Целевая точка")]
    [Tooltip("Если не назначено, используется Transform этого объекта.")]
    [SerializeField] private Transform targetPoint;
    [Tooltip("Дополнительное локальное смещение целевой точки.")]
    [SerializeField] private Vector3 localTargetOffset = Vector3.zero;
    [SerializeField] private NavigationPotionRequirement potionRequirement = NavigationPotionRequirement.Any;

    [Header("Для каких заданий")]
    [Tooltip("Пустой список означает любое задание. Индексы: 0, 1, 2, 3.")]
    [SerializeField] private List<int> questIndices = new();
    /// <summary>
    /// Bit flags, so one marker can serve several phases. By default only DeliverPotion is
    /// included.
    /// </summary>
    [SerializeField] private NavigationQuestPhaseMask questPhases = NavigationQuestPhaseMask.DeliverPotion;
    [Tooltip("Цель становится доступна только после завершения стартового диалога Тессы.")]
    [FormerlySerializedAs("requireHubTutorialCompleted")]
    [FormerlySerializedAs("requireTessaOpeningCompleted")]
    [SerializeField] private bool requireHubTutorialCompleted = true;

    [Header("Выбор среди нескольких целей")]
    [Tooltip("Если подходят несколько маркеров, выбирается маркер с большим приоритетом.")]
    [SerializeField] private int priority;
    [SerializeField] private string debugName;

    [Header("Отключение рядом с целью")]
    [Tooltip("Если включено, этот маркер использует собственную дистанцию отключения стрелки. Полезно для больших зданий.")]
    [SerializeField] private bool overrideArrivalDistance;
    [Tooltip("На каком расстоянии от цели стрелка исчезнет.")]
    [SerializeField, Min(0.1f)] private float arrivalDistance = 5f;

    public int Priority => priority;
    public bool OverridesArrivalDistance => overrideArrivalDistance;
    /// <summary>
    /// Floors the value at 0.1 even if a lower number was serialized.
    /// </summary>
    public float ArrivalDistance => Mathf.Max(0.1f, arrivalDistance);

    public string DebugName =>
        string.IsNullOrWhiteSpace(debugName) ? gameObject.name : debugName;

    /// <summary>
    /// The offset is in the target's local space, so it follows the target's rotation and scale.
    /// For example, (0,0,2) on a target rotated 90° about Y lands 2 units along world +X.
    /// </summary>
    public Vector3 WorldPosition => (targetPoint != null ? targetPoint : transform)
        .TransformPoint(localTargetOffset);

    public Vector3 WorldPositionWithoutOffset => (targetPoint != null ? targetPoint : transform).position;

    /// <summary>
    /// Removes destroyed entries, which compare equal to null in Unity. It walks backwards so that
    /// RemoveAt does not shift entries not yet visited. The live list itself is returned, not a
    /// copy.
    /// </summary>
    public static IReadOnlyList<NavigationTargetMarker> GetActiveMarkers()
    {
        for (var i = ActiveMarkers.Count - 1; i >= 0; i--)
        {
            if (ActiveMarkers[i] == null)
                ActiveMarkers.RemoveAt(i);
        }

        return ActiveMarkers;
    }

    private void Reset()
    {
        targetPoint = transform;
    }

    private void OnEnable()
    {
        // The Contains check keeps one entry per marker if OnEnable runs again.
        if (!ActiveMarkers.Contains(this))
            ActiveMarkers.Add(this);
    }

    private void OnDisable()
    {
        ActiveMarkers.Remove(this);
    }

    private void OnDestroy()
    {
        ActiveMarkers.Remove(this);
    }

    public bool Matches(ProgressManager progressManager)
    {
        // Inactive or disabled markers never match, even if they are still in the list.
        if (progressManager == null || !isActiveAndEnabled || !gameObject.activeInHierarchy)
            return false;

        if (requireHubTutorialCompleted && !progressManager.HubTutorialCompleted)
            return false;

        if (!MatchesQuestIndex(progressManager.CurrentQuestIndex))
            return false;

        var phaseMask = ConvertPhase(progressManager.CurrentQuestPhase);
        // Bitwise test. With DeliverPotion|ReturnToAlchemist and a current phase of Completed, the
        // AND is 0, so there is no match. An unknown phase maps to None, which never matches.
        if ((questPhases & phaseMask) == 0)
            return false;

        switch (potionRequirement)
        {
            case NavigationPotionRequirement.MustHaveStoryPotion:
                return progressManager.HasQuestPotion;
            case NavigationPotionRequirement.MustNotHaveStoryPotion:
                return !progressManager.HasQuestPotion;
            default:
                return true;
        }
    }

    private bool MatchesQuestIndex(int currentQuestIndex)
    {
        // A null or empty list accepts any quest index.
        if (questIndices == null || questIndices.Count == 0)
            return true;

        for (var i = 0; i < questIndices.Count; i++)
        {
            if (questIndices[i] == currentQuestIndex)
                return true;
        }

        return false;
    }

    private static NavigationQuestPhaseMask ConvertPhase(QuestPhase phase)
    {
        return phase switch
        {
            QuestPhase.NotStarted => NavigationQuestPhaseMask.NotStarted,
            QuestPhase.DeliverPotion => NavigationQuestPhaseMask.DeliverPotion,
            QuestPhase.ReturnToAlchemist => NavigationQuestPhaseMask.ReturnToAlchemist,
            QuestPhase.Completed => NavigationQuestPhaseMask.Completed,
            _ => NavigationQuestPhaseMask.None
        };
    }
}
