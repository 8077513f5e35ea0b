// Declared for the build; its issue gives it its behaviour.
using UnityEngine;

public class DialogueUI : MonoBehaviour
{
    public bool IsTyping { get; private set; }

    public void ShowDialogue(DialogueData dialogue)
    {
    }

    public void ShowSummary(DialogueData dialogue)
    {
    }

    public void ShowLine(DialogueLine line)
    {
    }

    public void CompleteCurrentLine()
    {
    }

    public void HideDialogue()
    {
    }
}
