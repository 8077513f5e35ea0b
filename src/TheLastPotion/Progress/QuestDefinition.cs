/*
 * Holds the serializable data that the progress system stores and passes around: quest
 * definitions, player stats and upgrade levels, all gathered in ProgressSaveData. The file also
 * defines three read-only structs that carry results out of progress logic. PlayerProgressSnapshot
 * copies the player stats together with gold. AlchemistConversationPlan and
 * AlchemistInteractionResult report what an alchemist exchange should do or did. In the last two,
 * index parameters a caller leaves out default to -1 and reward gold defaults to 0.
 */
using System;
using UnityEngine;

namespace TheLastPotion.Progress
{
    [Serializable]
    public sealed class QuestDefinition
    {
        [Tooltip("Постоянный ID задания. Не меняйте его после создания сохранений.")]
        public string id;
        [Tooltip("Название задания для UI.")]
        public string title;
        [Tooltip("ID героя или точки, которой предназначено зелье.")]
        public string targetId;
        [Tooltip("Награда при возвращении к Зельевару.")]
        [Min(0)]
        public int rewardGold = 50;
    }

    [Serializable]
    public sealed class UpgradeProgressData
    {
        [Tooltip("0 = 4 сек., 1 = 6 сек., 2 = 8 сек.")]
        public int stealthDurationLevel;
        [Tooltip("Восстановление способности ускорено на 30%.")]
        public bool stealthRecoveryUpgraded;
        public bool crossbowDamageUpgraded;
        public bool crossbowReloadUpgraded;
        [Tooltip("0 = 24 стрелы, 1 = 36 стрел, 2 = 48 стрел.")]
        public int quiverLevel;
    }

    /// <summary>
    /// Field initializers give a new save 200 of 200 health, 4 of 4 ability, 24 arrows and 2
    /// healing potions.
    /// </summary>
    [Serializable]
    public sealed class PlayerProgressData
    {
        public int currentHealth = 200;
        public int maxHealth = 200;
        public float currentAbility = 4f;
        public float maxAbility = 4f;
        [Tooltip("Оставшееся время до начала восстановления способности.")]
        public float abilityRecoveryDelayRemaining;
        [Tooltip("UTC-время, когда была записана задержка способности.")]
        public long abilityDelayRecordedUtcTicks;
        public int arrows = 24;
        public int healingPotions = 2;
    }

    [Serializable]
    public sealed class ProgressSaveData
    {
        /// <summary>
        /// New saves start at version 8; the number is stored in each save file.
        /// </summary>
        public int saveVersion = 8;

        public PlayerProgressData player = new PlayerProgressData();
        public UpgradeProgressData upgrades = new UpgradeProgressData();

        public int gold;
        public int currentQuestIndex;
        public QuestPhase questPhase;
        /// <summary>
        /// Starts as an empty string instead of null, so the field always holds a string value
        /// before anything assigns it.
        /// </summary>
        public string carriedQuestPotionId = string.Empty;
        public System.Collections.Generic.List<string> completedQuestIds =
            new System.Collections.Generic.List<string>();

        public bool introCompleted;
        public bool tessaOpeningCompleted;
        public bool hubTutorialCompleted;
        /// <summary>
        /// Starts at -1, unlike the other fields, which start at their type defaults; step 0 is
        /// therefore a real value and not the unset state.
        /// </summary>
        public int tessaTutorialStep = -1;
        public bool blacksmithIntroduced;

        public string lastSceneName = string.Empty;
        public string lastSpawnPointId = string.Empty;
        /// <summary>
        /// A Vector3 cannot be null, so this flag separates a recorded position from the default
        /// zero vector; hasTessaPosition plays the same role for tessaPosition.
        /// </summary>
        public bool hasLastPlayerPosition;
        public Vector3 lastPlayerPosition;
        public bool hasTessaPosition;
        public Vector3 tessaPosition;
    }

    /// <summary>
    /// Read-only copy of the player stats plus gold, so holders of a snapshot cannot write back
    /// into the save data; the recorded UTC ticks are not included.
    /// </summary>
    public readonly struct PlayerProgressSnapshot
    {
        public readonly int CurrentHealth;
        public readonly int MaxHealth;
        public readonly float CurrentAbility;
        public readonly float MaxAbility;
        public readonly float AbilityRecoveryDelayRemaining;
        public readonly int Arrows;
        public readonly int HealingPotions;
        public readonly int Gold;

        public PlayerProgressSnapshot(
            int currentHealth,
            int maxHealth,
            float currentAbility,
            float maxAbility,
            float abilityRecoveryDelayRemaining,
            int arrows,
            int healingPotions,
            int gold)
        {
            CurrentHealth = currentHealth;
            MaxHealth = maxHealth;
            CurrentAbility = currentAbility;
            MaxAbility = maxAbility;
            AbilityRecoveryDelayRemaining = abilityRecoveryDelayRemaining;
            Arrows = arrows;
            HealingPotions = healingPotions;
            Gold = gold;
        }
    }

    public readonly struct AlchemistConversationPlan
    {
        public readonly AlchemistConversationType Type;
        public readonly int CurrentQuestIndex;
        /// <summary>
        /// Defaults to -1 when the caller passes no next quest, which keeps it distinct from quest
        /// index 0.
        /// </summary>
        public readonly int NextQuestIndex;
        public readonly int RewardGold;

        public AlchemistConversationPlan(
            AlchemistConversationType type,
            int currentQuestIndex,
            int nextQuestIndex = -1,
            int rewardGold = 0)
        {
            Type = type;
            CurrentQuestIndex = currentQuestIndex;
            NextQuestIndex = nextQuestIndex;
            RewardGold = rewardGold;
        }
    }

    public readonly struct AlchemistInteractionResult
    {
        public readonly AlchemistInteractionType Type;
        /// <summary>
        /// Either index stays -1 unless the caller supplies it, so an interaction that only issues
        /// a quest leaves TurnedInQuestIndex at -1.
        /// </summary>
        public readonly int IssuedQuestIndex;
        public readonly int TurnedInQuestIndex;
        public readonly int RewardGold;

        public AlchemistInteractionResult(
            AlchemistInteractionType type,
            int issuedQuestIndex = -1,
            int turnedInQuestIndex = -1,
            int rewardGold = 0)
        {
            Type = type;
            IssuedQuestIndex = issuedQuestIndex;
            TurnedInQuestIndex = turnedInQuestIndex;
            RewardGold = rewardGold;
        }
    }
}
