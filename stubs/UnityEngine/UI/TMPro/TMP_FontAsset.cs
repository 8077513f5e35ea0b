// Stands in for the Unity engine: TMP_FontAsset, a TextMeshPro font (no glyph data here).
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
    }
}
