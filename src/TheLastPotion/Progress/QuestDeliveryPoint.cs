/*
 * Lets a scene object act as the delivery target for one quest index. Both of its methods pass
 * that index to the ProgressManager returned by EnsureInstance. TryDeliver turns the returned
 * QuestDeliveryResult into one of four inspector events, so scene reactions are wired without
 * extra code.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TheLastPotion.Progress
{
    [DisallowMultipleComponent]
    public sealed class QuestDeliveryPoint : MonoBehaviour
    {
        [Tooltip("0 — сэр Эдрик, 1 — Элиара, 2 — Роуэн, 3 — последнее зелье.")]
        [SerializeField]
        [Min(0)]
        private int questIndex;

        [Header("Результат взаимодействия")]
        [SerializeField] private UnityEvent onPotionDelivered;
        [SerializeField] private UnityEvent onWrongQuestTarget;
        [SerializeField] private UnityEvent onNoActiveDelivery;
        [SerializeField] private UnityEvent onQuestAlreadyCompleted;

        public int QuestIndex => questIndex;

        public bool CanDeliverHere()
        {
            return ProgressManager.EnsureInstance().CanDeliverQuestPotion(questIndex);
        }

        public void TryDeliver()
        {
            QuestDeliveryResult result = ProgressManager.EnsureInstance().TryDeliverQuestPotion(questIndex);
            // Any result value without a case here raises no event; unassigned events are skipped
            // through the null-conditional call.
            switch (result)
            {
                case QuestDeliveryResult.Success:
                    onPotionDelivered?.Invoke();
                    break;
                case QuestDeliveryResult.WrongQuestTarget:
                    onWrongQuestTarget?.Invoke();
                    break;
                case QuestDeliveryResult.NoActiveDelivery:
                    onNoActiveDelivery?.Invoke();
                    break;
                case QuestDeliveryResult.QuestAlreadyCompleted:
                    onQuestAlreadyCompleted?.Invoke();
                    break;
            }
        }
    }
}
