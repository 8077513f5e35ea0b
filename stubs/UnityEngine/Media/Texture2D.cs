// Stands in for the Unity engine: Texture2D, a readable image in memory (row 0 is the bottom row).
namespace UnityEngine
{
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The stub ignores mipChain and keeps only the top level, unlike Unity, which builds a mip
        /// chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            SetSize(Mathf.Max(1, width), Mathf.Max(1, height));
            format = textureFormat;
            EnsurePixels();
        }

        public TextureFormat format { get; }

        internal override bool StoresBytes => format != TextureFormat.RGBAFloat;

        public override int width
        {
            get => base.width;
            set => throw new UnityException("Can't set width of a Texture2D; use Reinitialize.");
        }

        public override int height
        {
            get => base.height;
            set => throw new UnityException("Can't set height of a Texture2D; use Reinitialize.");
        }

        public void SetPixel(int x, int y, Color color)
        {
            EnsurePixels()[Index(x, y)] = Store(color);
        }

        public Color32[] GetPixels32()
        {
            Color[] data = EnsurePixels();
            var result = new Color32[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = data[i];
            }

            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            Color[] data = EnsurePixels();
            if (colors == null || colors.Length != data.Length)
            {
                Debug.LogError("Texture2D.SetPixels32: size of data to be filled was larger than the size of data held internally", this);
                return;
            }

            for (int i = 0; i < data.Length; i++)
            {
                data[i] = colors[i];
            }
        }

        // Uploading to the GPU has nothing to do here; the pixels are already where reads find them.
        public void Apply()
        {
        }

        /// <summary>
        /// The stub ignores makeNoLongerReadable, so the pixels stay readable; in Unity, after
        /// Apply with true, later pixel reads from script fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
        }

        // Copies a block from RenderTexture.active (or from the screen, which is never drawn and reads as clear black).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            int sourceWidth = from ? from.width : Screen.width;
            int sourceHeight = from ? from.height : Screen.height;
            Color[] sourcePixels = from ? from.EnsurePixels() : null;
            int x0 = Mathf.RoundToInt(source.x);
            int y0 = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width);
            int h = Mathf.RoundToInt(source.height);
            if (x0 < 0 || y0 < 0 || x0 + w > sourceWidth || y0 + h > sourceHeight)
            {
                Debug.LogError("Trying to read pixel out of bounds", this);
            }

            Color[] data = EnsurePixels();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x;
                    int sy = y0 + y;
                    int dx = destX + x;
                    int dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= sourceWidth || sy >= sourceHeight || dx < 0 || dy < 0 || dx >= width || dy >= height)
                    {
                        continue;
                    }

                    data[dy * width + dx] = Store(sourcePixels != null ? sourcePixels[sy * sourceWidth + sx] : Color.clear);
                }
            }
        }

        private int Index(int x, int y)
        {
            return Wrap(y, height) * width + Wrap(x, width);
        }

        // Out-of-range coordinates repeat or clamp by the wrap mode, as Unity does.
        private int Wrap(int value, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                int m = value % size;
                return m < 0 ? m + size : m;
            }

            return Mathf.Clamp(value, 0, size - 1);
        }
    }
}
