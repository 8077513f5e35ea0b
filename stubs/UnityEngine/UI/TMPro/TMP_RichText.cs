// Stands in for the Unity engine: the TextMeshPro rich-text reader that turns marked-up text into shown characters.
using System.Collections.Generic;
using System.Text;

namespace TMPro
{
    internal static class TMP_RichText
    {
        private const int MaxTagLength = 128;

        private static readonly HashSet<string> s_TagNames = new HashSet<string>
        {
            "b", "i", "u", "s", "sup", "sub", "mark", "color", "alpha", "size", "font", "font-weight", "material",
            "link", "a", "align", "allcaps", "uppercase", "lowercase", "smallcaps", "cspace", "indent", "line-height",
            "line-indent", "margin", "margin-left", "margin-right", "mspace", "nobr", "noparse", "page", "pos",
            "rotate", "space", "style", "voffset", "width", "gradient", "br", "sprite"
        };

        // The characters the text shows: recognised tags are removed (unknown ones stay as written), <br> becomes a
        // line break, a <sprite> becomes one object character, text inside <noparse> is literal, and the case tags
        // and the case font styles change letter case.
        internal static string Parse(string text, bool richText, FontStyles styles)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            StringBuilder result = new StringBuilder(text.Length);
            int upper = 0;
            int lower = 0;
            bool noParse = false;
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (richText && c == '<' && TryReadTag(text, i, out int end, out string name, out bool closing))
                {
                    if (noParse && !(closing && name == "noparse"))
                    {
                        result.Append(c);
                        i++;
                        continue;
                    }

                    i = end + 1;
                    int step = closing ? -1 : 1;
                    switch (name)
                    {
                        case "noparse":
                            noParse = !closing;
                            break;
                        case "br":
                            result.Append('\n');
                            break;
                        case "sprite":
                            result.Append('\uFFFC');
                            break;
                        case "allcaps":
                        case "uppercase":
                        // Small caps only turn letters uppercase here; TextMeshPro also draws the
                        // letters that were lowercase at a smaller size.
                        case "smallcaps":
                            upper = System.Math.Max(0, upper + step);
                            break;
                        case "lowercase":
                            lower = System.Math.Max(0, lower + step);
                            break;
                    }

                    continue;
                }

                bool toUpper = upper > 0 || (styles & (FontStyles.UpperCase | FontStyles.SmallCaps)) != 0;
                bool toLower = !toUpper && (lower > 0 || (styles & FontStyles.LowerCase) != 0);
                result.Append(toUpper ? char.ToUpperInvariant(c) : toLower ? char.ToLowerInvariant(c) : c);
                i++;
            }

            return result.ToString();
        }

        // Counts characters the way the text shows them: a surrogate pair is one character.
        internal static int CountCharacters(string parsed)
        {
            int count = 0;
            for (int i = 0; i < parsed.Length; i++)
            {
                if (char.IsHighSurrogate(parsed[i]) && i + 1 < parsed.Length && char.IsLowSurrogate(parsed[i + 1]))
                {
                    i++;
                }

                count++;
            }

            return count;
        }

        // The first `count` characters (surrogate pairs kept whole).
        internal static string FirstCharacters(string parsed, int count)
        {
            if (count <= 0)
            {
                return string.Empty;
            }

            int i = 0;
            int taken = 0;
            while (i < parsed.Length && taken < count)
            {
                i += char.IsHighSurrogate(parsed[i]) && i + 1 < parsed.Length && char.IsLowSurrogate(parsed[i + 1]) ? 2 : 1;
                taken++;
            }

            return parsed.Substring(0, i);
        }

        // A tag is <name>, <name=value>, <name attr="v" ...>, </name> or <#hex>, with a known name.
        private static bool TryReadTag(string text, int start, out int end, out string name, out bool closing)
        {
            name = null;
            closing = false;
            end = -1;
            int limit = System.Math.Min(text.Length, start + MaxTagLength);
            for (int j = start + 1; j < limit; j++)
            {
                if (text[j] == '>')
                {
                    end = j;
                    break;
                }

                if (text[j] == '<')
                {
                    return false;
                }
            }

            if (end < 0)
            {
                return false;
            }

            string body = text.Substring(start + 1, end - start - 1);
            if (body.StartsWith("/"))
            {
                closing = true;
                body = body.Substring(1);
            }

            if (body.StartsWith("#"))
            {
                name = "color";
                return !closing && IsHexColor(body.Substring(1));
            }

            int nameEnd = 0;
            while (nameEnd < body.Length && body[nameEnd] != '=' && body[nameEnd] != ' ')
            {
                nameEnd++;
            }

            name = body.Substring(0, nameEnd).ToLowerInvariant();
            if (!s_TagNames.Contains(name))
            {
                return false;
            }

            // A closing tag carries no value.
            return !closing || nameEnd == body.Length;
        }

        private static bool IsHexColor(string digits)
        {
            if (digits.Length != 3 && digits.Length != 4 && digits.Length != 6 && digits.Length != 8)
            {
                return false;
            }

            foreach (char c in digits)
            {
                if (!System.Uri.IsHexDigit(c))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
