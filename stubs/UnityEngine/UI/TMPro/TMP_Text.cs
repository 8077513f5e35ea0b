// Stands in for the Unity engine: TMP_Text, the TextMeshPro text Graphic (text is parsed, never drawn).
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_Text = string.Empty;
        private bool m_RichText = true;
        private FontStyles m_FontStyle = FontStyles.Normal;
        private string m_ParsedText = string.Empty;
        private readonly TMP_TextInfo m_TextInfo = new TMP_TextInfo();

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                m_Text = value ?? string.Empty;
                Reparse();
            }
        }

        // How many parsed characters are shown, counted from the start.
        public int maxVisibleCharacters { get; set; } = 99999;

        // Refreshed whenever the text or its parsing settings change, and by ForceMeshUpdate.
        public TMP_TextInfo textInfo
        {
            get { return m_TextInfo; }
        }

        public bool richText
        {
            get { return m_RichText; }
            set
            {
                m_RichText = value;
                Reparse();
            }
        }

        public FontStyles fontStyle
        {
            get { return m_FontStyle; }
            set
            {
                m_FontStyle = value;
                Reparse();
            }
        }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public TMP_FontAsset font { get; set; }

        // Host-facing: what a reader would see now, the parsed text cut to maxVisibleCharacters.
        public string VisibleText
        {
            get
            {
                int limit = maxVisibleCharacters;
                return limit >= m_TextInfo.characterCount ? m_ParsedText : TMP_RichText.FirstCharacters(m_ParsedText, limit);
            }
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            Reparse();
        }

        private void Reparse()
        {
            m_ParsedText = TMP_RichText.Parse(m_Text, m_RichText, m_FontStyle);
            m_TextInfo.characterCount = TMP_RichText.CountCharacters(m_ParsedText);
        }
    }
}
