// Stands in for the Unity engine: the TextMeshPro style, alignment and wrapping enums.
using System;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512
    }

    // Horizontal part in the low bits (1 left, 2 centre, 4 right), vertical part above (256 top, 512 middle, 1024 bottom).
    public enum TextAlignmentOptions
    {
        TopLeft = 1 | 256,
        Top = 2 | 256,
        TopRight = 4 | 256,
        Left = 1 | 512,
        Center = 2 | 512,
        Right = 4 | 512,
        BottomLeft = 1 | 1024,
        Bottom = 2 | 1024,
        BottomRight = 4 | 1024
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
        PreserveWhitespaceNoWrap = 3
    }
}
