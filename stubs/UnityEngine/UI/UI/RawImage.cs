// Stands in for the Unity engine: RawImage, a Graphic showing a Texture.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }

    }
}
