using UnityEngine;

namespace Torvatra.LPW
{
    /// <summary>
    /// Simple component that holds multi-line text content.
    /// </summary>
    public class TextArea : MonoBehaviour
    {
        /// <summary>
        /// Multi-line text content displayed in the inspector using a TextArea field.
        /// </summary>
        [UnityEngine.TextArea]
        public string textContent = "";
    }
}
