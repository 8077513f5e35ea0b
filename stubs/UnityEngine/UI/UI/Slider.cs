// Stands in for the Unity engine: Slider, a Selectable holding a value between minValue and maxValue.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Here the value changes only through code. Unlike Unity's Slider, this one has no dragging,
    /// no jump to a pressed point on the track and no arrow-key moves, so a left press only selects
    /// it.
    /// </summary>
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float m_MinValue;
        private float m_MaxValue = 1f;
        private bool m_WholeNumbers;
        private float m_Value;
        private RectTransform m_FillRect;
        private RectTransform m_HandleRect;
        private SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue
        {
            get { return m_MinValue; }
            set
            {
                m_MinValue = value;
                Set(m_Value, true);
                UpdateVisuals();
            }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set
            {
                m_MaxValue = value;
                Set(m_Value, true);
                UpdateVisuals();
            }
        }

        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set
            {
                m_WholeNumbers = value;
                Set(m_Value, true);
                UpdateVisuals();
            }
        }

        // Always within minValue..maxValue, and a whole number when wholeNumbers is set.
        public virtual float value
        {
            get { return m_WholeNumbers ? (float)Math.Round(m_Value) : m_Value; }
            set { Set(value, true); }
        }

        public float normalizedValue
        {
            get
            {
                if (Mathf.Approximately(m_MinValue, m_MaxValue))
                {
                    return 0f;
                }

                return Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            }
            set { this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value); }
        }

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        // Driven by the value along the horizontal: its anchors span 0..value, or its Image's fillAmount
        // is set when that Image is Filled.
        public RectTransform fillRect
        {
            get { return m_FillRect; }
            set
            {
                m_FillRect = value;
                UpdateVisuals();
            }
        }

        // Anchored at the value along the horizontal.
        public RectTransform handleRect
        {
            get { return m_HandleRect; }
            set
            {
                m_HandleRect = value;
                UpdateVisuals();
            }
        }

        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        protected virtual void Set(float input, bool sendCallback)
        {
            float clamped = Clamp(input);
            if (m_Value == clamped)
            {
                return;
            }

            m_Value = clamped;
            UpdateVisuals();
            if (sendCallback && m_OnValueChanged != null)
            {
                m_OnValueChanged.Invoke(clamped);
            }
        }

        private float Clamp(float input)
        {
            float result = input;
            if (result < m_MinValue)
            {
                result = m_MinValue;
            }
            else if (result > m_MaxValue)
            {
                result = m_MaxValue;
            }

            return m_WholeNumbers ? (float)Math.Round(result) : result;
        }

        /// <summary>
        /// Always lays the value out left to right along the horizontal. Unity's Slider follows its
        /// direction setting, which can also run right to left, bottom to top or top to bottom.
        /// </summary>
        private void UpdateVisuals()
        {
            float normalized = normalizedValue;
            if (m_FillRect != null)
            {
                Image fillImage = m_FillRect.GetComponent<Image>();
                if (fillImage != null && fillImage.type == Image.Type.Filled)
                {
                    fillImage.fillAmount = normalized;
                    SetAnchors(m_FillRect, new Vector2(0f, 0f), new Vector2(1f, 1f));
                }
                else
                {
                    SetAnchors(m_FillRect, new Vector2(0f, 0f), new Vector2(normalized, 1f));
                }
            }

            if (m_HandleRect != null)
            {
                SetAnchors(m_HandleRect, new Vector2(normalized, 0f), new Vector2(normalized, 1f));
            }
        }

        private static void SetAnchors(RectTransform target, Vector2 min, Vector2 max)
        {
            if (target.anchorMin.x != min.x || target.anchorMin.y != min.y)
            {
                target.anchorMin = min;
            }

            if (target.anchorMax.x != max.x || target.anchorMax.y != max.y)
            {
                target.anchorMax = max;
            }
        }
    }
}
