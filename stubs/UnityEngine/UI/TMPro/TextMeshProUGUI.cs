// Stands in for the Unity engine: TextMeshProUGUI, the TextMeshPro text element of a UI canvas.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
