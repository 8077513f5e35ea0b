// Stands in for the Unity engine: ExecuteEvents, which delivers UI events to handler components, plus the host's Click.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } =
            (handler, data) => handler.OnPointerEnter(ValidateEventData<PointerEventData>(data));

        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } =
            (handler, data) => handler.OnPointerExit(ValidateEventData<PointerEventData>(data));

        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } =
            (handler, data) => handler.OnPointerDown(ValidateEventData<PointerEventData>(data));

        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } =
            (handler, data) => handler.OnPointerUp(ValidateEventData<PointerEventData>(data));

        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } =
            (handler, data) => handler.OnPointerClick(ValidateEventData<PointerEventData>(data));

        public static EventFunction<ISelectHandler> selectHandler { get; } =
            (handler, data) => handler.OnSelect(data);

        public static EventFunction<IDeselectHandler> deselectHandler { get; } =
            (handler, data) => handler.OnDeselect(data);

        public static EventFunction<ISubmitHandler> submitHandler { get; } =
            (handler, data) => handler.OnSubmit(data);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            T typed = data as T;
            if (typed == null)
            {
                throw new ArgumentException("Invalid type: " + (data != null ? data.GetType().Name : "null") + " passed to event expecting " + typeof(T).Name);
            }

            return typed;
        }

        // Calls every live handler of type T on the target (behaviours only when active and enabled).
        // A throwing handler is logged and the rest still run. Returns whether any handler was called.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            List<T> handlers = GetHandlers<T>(target);
            for (int i = 0; i < handlers.Count; i++)
            {
                try
                {
                    functor(handlers[i], eventData);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            return handlers.Count > 0;
        }

        // Sends the event to the first object, from the target up through its parents, that can handle it.
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            GameObject handlerObject = GetEventHandler<T>(root);
            if (handlerObject != null)
            {
                Execute(handlerObject, eventData, callbackFunction);
            }

            return handlerObject;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
        {
            return GetHandlers<T>(go).Count > 0;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            if (root == null)
            {
                return null;
            }

            for (Transform t = root.transform; t != null; t = t.parent)
            {
                if (CanHandleEvent<T>(t.gameObject))
                {
                    return t.gameObject;
                }
            }

            return null;
        }

        // Host helper: a left click on the target as the UI input would make it. The click reaches the target only if
        // it is active in the hierarchy, an enabled EventSystem exists, its canvas has an enabled GraphicRaycaster,
        // it or a child shows an enabled Graphic with raycastTarget on, and no CanvasGroup above blocks raycasts.
        // Then: pointer enter (target and its parents), pointer down (which selects a Selectable, clearing a different
        // selection first), pointer up, pointer click (first click handler up the hierarchy), pointer exit.
        // Returns false, sending nothing, when the click cannot reach the target.
        public static bool Click(GameObject target)
        {
            EventSystem system = EventSystem.current;
            if (target == null || system == null || !target.activeInHierarchy || !RaycastReaches(target))
            {
                return false;
            }

            PointerEventData data = new PointerEventData(system)
            {
                button = PointerEventData.InputButton.Left,
                clickCount = 1,
                position = ScreenPointOf(target)
            };

            List<GameObject> hovered = new List<GameObject>();
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                hovered.Add(t.gameObject);
            }

            data.pointerEnter = target;
            for (int i = 0; i < hovered.Count; i++)
            {
                if (hovered[i] != null)
                {
                    Execute(hovered[i], data, pointerEnterHandler);
                }
            }

            GameObject selectable = GetEventHandler<ISelectHandler>(target);
            if (selectable != system.currentSelectedGameObject)
            {
                system.SetSelectedGameObject(null, data);
            }

            GameObject pressed = ExecuteHierarchy(target, data, pointerDownHandler);
            GameObject clickHandler = GetEventHandler<IPointerClickHandler>(target);
            data.pointerPress = pressed != null ? pressed : clickHandler;

            if (data.pointerPress != null)
            {
                Execute(data.pointerPress, data, pointerUpHandler);
            }

            if (clickHandler != null && (pressed == null || pressed == clickHandler))
            {
                Execute(clickHandler, data, pointerClickHandler);
            }

            data.pointerPress = null;
            data.pointerEnter = null;
            for (int i = 0; i < hovered.Count; i++)
            {
                if (hovered[i] != null)
                {
                    Execute(hovered[i], data, pointerExitHandler);
                }
            }

            return true;
        }

        private static bool RaycastReaches(GameObject target)
        {
            Canvas canvas = target.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return false;
            }

            Canvas rootCanvas = canvas.rootCanvas;
            GraphicRaycaster raycaster = rootCanvas.GetComponent<GraphicRaycaster>();
            if (raycaster == null || !raycaster.isActiveAndEnabled)
            {
                return false;
            }

            if (!CanvasGroup.AllowsRaycasts(target.transform))
            {
                return false;
            }

            Graphic[] graphics = target.GetComponentsInChildren<Graphic>();
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic graphic = graphics[i];
                if (graphic.IsActive() && graphic.raycastTarget && CanvasGroup.AllowsRaycasts(graphic.transform))
                {
                    return true;
                }
            }

            return false;
        }

        private static Vector2 ScreenPointOf(GameObject target)
        {
            RectTransform rect = target.transform as RectTransform;
            return rect != null ? rect.ScreenCenter() : Vector2.zero;
        }

        private static List<T> GetHandlers<T>(GameObject go) where T : IEventSystemHandler
        {
            List<T> handlers = new List<T>();
            if (go == null || !go.activeInHierarchy)
            {
                return handlers;
            }

            Component[] components = go.GetComponents<Component>();
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null || !(component is T))
                {
                    continue;
                }

                Behaviour behaviour = component as Behaviour;
                if (behaviour != null && !behaviour.isActiveAndEnabled)
                {
                    continue;
                }

                handlers.Add((T)(object)component);
            }

            return handlers;
        }
    }
}
