// Stands in for the Unity engine: Selectable, the base of UI controls that can be interacted with and selected.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        // Interactable itself and not shut off by a CanvasGroup above it.
        public virtual bool IsInteractable()
        {
            return interactable && CanvasGroup.AllowsInteraction(transform);
        }

        public virtual void Select()
        {
            EventSystem system = EventSystem.current;
            if (system == null || system.alreadySelecting)
            {
                return;
            }

            system.SetSelectedGameObject(gameObject);
        }

        // A left press selects the control, as clicking a control does.
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsInteractable())
            {
                return;
            }

            EventSystem system = EventSystem.current;
            if (system != null)
            {
                system.SetSelectedGameObject(gameObject, eventData);
            }
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
        }
    }
}
