// Stands in for the Unity engine: Texture, the base of images, holding a size and (where readable) its pixels.
namespace UnityEngine
{
    public class Texture : Object
    {
        internal Color[] pixels;
        private int pixelWidth;
        private int pixelHeight;

        protected Texture()
        {
        }

        public virtual int width
        {
            get => pixelWidth;
            set => pixelWidth = value;
        }

        public virtual int height
        {
            get => pixelHeight;
            set => pixelHeight = value;
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        // 8-bit formats keep each channel as a byte, so stored colours come back rounded to 1/255.
        internal virtual bool StoresBytes => true;

        internal void SetSize(int w, int h)
        {
            pixelWidth = w;
            pixelHeight = h;
        }

        internal Color Store(Color color)
        {
            return StoresBytes ? (Color)(Color32)color : color;
        }

        internal Color[] EnsurePixels()
        {
            int count = Mathf.Max(0, pixelWidth) * Mathf.Max(0, pixelHeight);
            if (pixels == null || pixels.Length != count)
            {
                pixels = new Color[count];
            }

            return pixels;
        }

        internal void Fill(Color color)
        {
            Color stored = Store(color);
            Color[] data = EnsurePixels();
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = stored;
            }
        }
    }
}
