// Stands in for the Unity engine: RenderTexture, a render target whose pixels are kept in memory (only clears write them).
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        private int samples = 1;
        private bool created;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            SetSize(width, height);
            this.depth = depth;
            this.format = format;
            // The stub always takes Default as sRGB, while Unity decides Default by the project's
            // colour space setting.
            sRGB = readWrite == RenderTextureReadWrite.sRGB || readWrite == RenderTextureReadWrite.Default;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; }

        internal override bool StoresBytes => format == RenderTextureFormat.ARGB32 || format == RenderTextureFormat.Default;

        public override int width
        {
            get => base.width;
            set
            {
                if (created)
                {
                    Debug.LogError("Setting width of already created render texture is not supported!", this);
                    return;
                }

                base.width = value;
            }
        }

        public override int height
        {
            get => base.height;
            set
            {
                if (created)
                {
                    Debug.LogError("Setting height of already created render texture is not supported!", this);
                    return;
                }

                base.height = value;
            }
        }

        public int antiAliasing
        {
            get => samples;
            set
            {
                if (value != 1 && value != 2 && value != 4 && value != 8)
                {
                    Debug.LogError("Invalid antiAliasing value (must be 1, 2, 4 or 8)", this);
                    return;
                }

                if (created)
                {
                    Debug.LogError("Setting anti-aliasing of already created render texture is not supported!", this);
                    return;
                }

                samples = value;
            }
        }

        // A new target starts out clear black.
        public bool Create()
        {
            if (!created)
            {
                pixels = null;
                EnsurePixels();
                created = true;
            }

            // In this stub Create never fails and always returns true; Unity's Create can return
            // false when the target cannot be made.
            return true;
        }

        // Releasing drops the contents; using the texture again recreates it blank.
        public void Release()
        {
            created = false;
            pixels = null;
        }

        internal void ClearTo(Color color)
        {
            Create();
            Fill(color);
        }

        internal static void ResetStatics() => active = null;
    }
}
