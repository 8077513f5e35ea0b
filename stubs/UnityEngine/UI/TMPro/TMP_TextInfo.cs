// Stands in for the Unity engine: TMP_TextInfo, what TextMeshPro learned from laying out its text.
namespace TMPro
{
    public class TMP_TextInfo
    {
        // Characters of the parsed text (rich-text tags removed; spaces and line breaks count).
        public int characterCount { get; internal set; }
    }
}
