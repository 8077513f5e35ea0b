// Declared for the build; its issue gives it its behaviour.
using UnityEngine;

public class EnemySummoner : MonoBehaviour
{
    public bool RequestProfile(string profileId)
    {
        return false;
    }

    public void ClearSummons(bool destroySummoned)
    {
    }
}
