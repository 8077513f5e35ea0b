/*
 * Builds what a scene file would hold, in code: GameObjects, overlay UI pieces (canvases, panels,
 * text, images, buttons, sliders) and components. Add follows AddComponent with the most derived
 * declared Reset, as the editor does, and Set and Get reach private serialized fields by
 * reflection, walking up the base classes. Callers add a component first and then set its fields,
 * so their values overwrite the Reset defaults. Prefab creation is handed to EngineHost.
 */
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// What a scene file holds, written in code: objects, components added as the editor adds them (Reset runs),
    /// and [SerializeField] values set by name as the inspector would.
    /// </summary>
    public static class SceneKit
    {
        /// <summary>
        /// NonPublic is needed because [SerializeField] fields are usually private; DeclaredOnly is
        /// added at each call so that each class level is searched on its own.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static GameObject Node(string name, Transform parent = null, Vector3? position = null)
        {
            var node = new GameObject(name);
            if (parent != null)
            {
                node.transform.SetParent(parent, false);
            }

            if (position.HasValue)
            {
                // This is a world position, and it is set after parenting so the parent's
                // transform does not shift it.
                node.transform.position = position.Value;
            }

            return node;
        }

        /// <summary>Adds a component as the editor does: its Reset() runs before any field is set.</summary>
        public static T Add<T>(GameObject target) where T : Component
        {
            T component = target.AddComponent<T>();
            // The walk stops below MonoBehaviour and takes the first class that declares a
            // parameterless Reset, so only the most derived Reset runs. For built-in components
            // such as BoxCollider, no Reset is found and nothing runs.
            for (Type type = typeof(T); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo reset = type.GetMethod("Reset", AnyInstance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (reset != null)
                {
                    reset.Invoke(component, null);
                    break;
                }
            }

            return component;
        }

        /// <summary>Sets a serialized field by name, as the inspector would; a wrong name is an error.</summary>
        public static T Set<T>(T target, string field, object value)
        {
            // The search starts from the runtime type, not from T, so a field declared on a base
            // class is found too. A field of the same name on a subclass is found first.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, AnyInstance | BindingFlags.DeclaredOnly);
                if (info != null)
                {
                    // The value must fit the field's type; reflection throws otherwise.
                    info.SetValue(target, value);
                    return target;
                }
            }

            // A misspelt or renamed field fails here at build time instead of leaving an inspector
            // default in place.
            throw new ArgumentException(target.GetType().Name + " has no field '" + field + "'");
        }

        public static object Get(object target, string field)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, AnyInstance | BindingFlags.DeclaredOnly);
                if (info != null)
                {
                    return info.GetValue(target);
                }
            }

            throw new ArgumentException(target.GetType().Name + " has no field '" + field + "'");
        }

        public static GameObject Prefab(string name) => EngineHost.CreatePrefab(name);

        /// <summary>Missing art: a blank sprite standing for the named picture.</summary>
        public static Sprite BlankSprite(string name)
        {
            var texture = new Texture2D(16, 16) { name = name };
            // The sprite covers the whole 16x16 texture, with its pivot at the centre.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        public static Canvas Canvas(string name, int sortingOrder = 0)
        {
            var node = new GameObject(name, typeof(RectTransform));
            Canvas canvas = node.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Higher orders draw on top; the loading screen, for example, passes 100.
            canvas.sortingOrder = sortingOrder;
            node.AddComponent<CanvasScaler>();
            // Without a raycaster, buttons on this canvas receive no clicks, even with an
            // EventSystem in the scene.
            node.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static RectTransform Panel(Transform parent, string name, bool active = true)
        {
            var node = new GameObject(name, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            node.AddComponent<Image>();
            // The panel is created first and deactivated afterwards, so an inactive panel still
            // exists and can be shown later.
            node.SetActive(active);
            return (RectTransform)node.transform;
        }

        /// <summary>Anchors the rect to fill its parent.</summary>
        public static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            // Anchors at 0 and 1 with zero offsets make the rect exactly the size of its parent.
            rect.offsetMax = Vector2.zero;
        }

        public static TextMeshProUGUI Text(Transform parent, string name, string text = "")
        {
            var node = new GameObject(name, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            TextMeshProUGUI label = node.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        public static Image Image(Transform parent, string name)
        {
            var node = new GameObject(name, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            return node.AddComponent<Image>();
        }

        public static Button Button(Transform parent, string name, string label = null)
        {
            var node = new GameObject(name, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            Image background = node.AddComponent<Image>();
            Button button = node.AddComponent<Button>();
            // The button tints this background on hover and press.
            button.targetGraphic = background;
            if (label != null)
            {
                Text(node.transform, "Label", label);
            }

            return button;
        }

        public static Slider Slider(Transform parent, string name, float min, float max, float value)
        {
            var node = new GameObject(name, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            Slider slider = node.AddComponent<Slider>();
            slider.minValue = min;
            slider.maxValue = max;
            // The range is set first so the value is not clamped by the default 0..1 range: a
            // value of 50 with a max of 100 would become 1 if set earlier. SetValueWithoutNotify
            // keeps onValueChanged listeners from firing during setup.
            slider.SetValueWithoutNotify(value);
            return slider;
        }
    }
}
